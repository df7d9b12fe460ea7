/*
 * Reads settings from environment variables or the executable's appSettings, and writes settings
 * back to appSettings.
 */
using System;
using System.Configuration;
using System.Linq;

namespace DradaLio.Shared.Prism
{
    public class AppConfiguration : IAppConfiguration
    {
        /// <summary>
        /// A key "env:NAME" reads environment variable NAME. If that conversion throws, the lookup
        /// falls back to appSettings. Any other key uses its last ':' segment, so "a:b" reads
        /// appSettings["b"].
        /// </summary>
        public T GetSetting<T>(string key)
        {
            var keys = key.Split(':');
            try
            {
                if (keys.Length > 1 && keys[0].ToLower() == "env") 
                {
                    return (T) Convert.ChangeType(Environment.GetEnvironmentVariable(keys.Last()), typeof(T));
                }
            }
            catch 
            {
                // ignored
            }

            return (T)Convert.ChangeType(ConfigurationManager.AppSettings[keys.Last()], typeof(T));
        }

        /// <summary>
        /// Stores value.ToString() under the full key. Refreshing the section lets later reads see
        /// the new value. All errors are swallowed.
        /// </summary>
        public void SaveSetting<T>(string key, T value)
        {
            try
            {
                var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (configFile.AppSettings.Settings.AllKeys.Contains(key))
                    configFile.AppSettings.Settings[key].Value = value.ToString();
                else
                {
                    configFile.AppSettings.Settings.Add(key, value.ToString());
                }

                configFile.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);
            }
            catch
            {
                //ignored
            }
        }
    }
}
