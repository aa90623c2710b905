// Stand-in for the static NewLife.Configuration.Config of older NewLife.Core releases, which
// NewLife.Core 12 no longer has and no registry serves. It reads and writes the appSettings of
// the running program's .config file; a key such as "HttpConfig:HttpIP" is a plain key.
using System;
using System.ComponentModel;
using System.Configuration;

namespace NewLife.Configuration
{
    public static class Config
    {
        public static T GetConfig<T>(string name)
        {
            return GetConfig(name, default(T));
        }

        public static T GetConfig<T>(string name, T defaultValue)
        {
            var setting = Open().AppSettings.Settings[name];
            if (setting == null) return defaultValue;
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(setting.Value);
        }

        /// <summary>Stores the value and saves the .config file, so the next read sees it.</summary>
        public static void SetConfig(string name, object value)
        {
            var config = Open();
            var settings = config.AppSettings.Settings;
            settings.Remove(name);
            settings.Add(name, Convert.ToString(value));
            config.Save(ConfigurationSaveMode.Modified);
        }

        // Read from the file each time: Mono keeps serving appSettings read before a save.
        private static System.Configuration.Configuration Open()
        {
            var map = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }
    }
}
