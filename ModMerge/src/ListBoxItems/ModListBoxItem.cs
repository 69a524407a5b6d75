/*
 * A list entry that pairs a mod with its own check box and name. Unlike the map entries, any
 * number of mods can be ticked at once.
 */
using System.Windows.Controls;
using System.Windows;
using ModMerge.FrontendState;

namespace ModMerge.ListBoxItems
{
    internal class ModListBoxItem : ListBoxItem
    {
        /// <summary>
        /// Keeps the mod so that a ticked Check can be traced back to the mod it belongs to.
        /// </summary>
        public ModInfo Mod { get; private set; }
        public CheckBox Check { get; set; }
        public ModListBoxItem(ModInfo mod)
        {
            Mod = mod;
            Check = new CheckBox()
            {
                VerticalAlignment = VerticalAlignment.Center
            };
           Content = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    Check,
                    new TextBlock()
                    {
                        Text = Mod.Name,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
        }
    }
}
