/*
 * A list entry that pairs a mod with a radio button in the shared group "mapRadio", with the mod's
 * name beside it. Checking one entry's radio clears the others in that group, so only one mod's
 * map is chosen at a time.
 */
using System.Windows.Controls;
using System.Windows;
using ModMerge.FrontendState;

namespace ModMerge.ListBoxItems
{
    internal class MapListBoxItem : ListBoxItem
    {
        /// <summary>
        /// Keeps the mod so that a checked radio can be traced back to the entry's mod.
        /// </summary>
        public ModInfo Mod { get; private set; }
        public RadioButton Radio { get; set; }
        public MapListBoxItem(ModInfo mod)
        {
            Mod = mod;
            Radio = new RadioButton()
            {
                GroupName = "mapRadio",
                VerticalAlignment = VerticalAlignment.Center
            };
            Content = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    Radio,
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
