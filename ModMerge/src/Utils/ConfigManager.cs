/*
 * Declares configuration types that hold the game, expansion and mod folder paths as optional
 * string attributes. It also opens the machine-wide configuration when the class is first used.
 * The section type exposes one TQPathConfig element, and each path defaults to null when it is
 * absent.
 */
using System.Configuration;
namespace ModMerge.Utils
{
    public static class ConfigManager
    {
        /// <summary>
        /// This field is set in the static initializer, so the first use of ConfigManager reads the
        /// machine configuration. Any failure there shows up as a TypeInitializationException.
        /// </summary>
        private static Configuration _machineConfig = ConfigurationManager.OpenMachineConfiguration();
        private class TQPathConfigElement : ConfigurationElement
        {
            [ConfigurationProperty("TQPath", DefaultValue = null, IsRequired = false)]
            public string TQPath
            {
                get { return (string)this["TQPath"]; }
                set { this["TQPath"] = value; }
            }
            [ConfigurationProperty("ITPath", DefaultValue = null, IsRequired = false)]
            public string ITPath
            {
                get { return (string)this["ITPath"]; }
                set { this["ITPath"] = value; }
            }
            [ConfigurationProperty("ModPath", DefaultValue = null, IsRequired = false)]
            public string ModPath
            {
                get { return (string)this["ModPath"]; }
                set { this["ModPath"] = value; }
            }
        }
        private class TQDalrarenConfig : ConfigurationSection
        {
            [ConfigurationProperty("TQPathConfig")]
            public TQPathConfigElement TQPathConfig
            {
                get { return (TQPathConfigElement)this["TQPathConfig"]; }
                set { this["TQPathConfig"] = value; }
            }
        }
    }
}
