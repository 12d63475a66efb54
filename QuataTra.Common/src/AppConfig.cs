using System;
using System.Configuration;

namespace QuataTra.Common
{
    /// <summary>
    /// The program's settings, read from the appSettings of its App.config. A missing flag reads
    /// as false.
    /// </summary>
    public static class AppConfig
    {
        public static bool IsDevelopment => GetFlag("IsDevelopment");

        public static bool IsLocalDebug => GetFlag("IsLocalDebug");

        public static bool IsDetailedLogs => GetFlag("IsDetailedLogs");

        public static bool AlwaysDisableUserAccounts => GetFlag("AlwaysDisableUserAccounts");

        public static bool AlwaysUnlockAccounts => GetFlag("AlwaysUnlockAccounts");

        public static bool CreateMissingUsersWithPasswordUpdate => GetFlag("CreateMissingUsersWithPasswordUpdate");

        public static bool SyncNetworkServiceLogons => GetFlag("SyncNetworkServiceLogons");

        public static string LandingFolder => ConfigurationManager.AppSettings["LandingFolder"];

        private static bool GetFlag(string key)
        {
            return bool.Parse(ConfigurationManager.AppSettings[key] ?? "false");
        }

        /// <summary>
        /// Writes a setting to this program's own config file.
        /// </summary>
        public static void UpdateAppSetting(string key, string value)
        {
            string error = null;
            UpdateAppSetting(null, key, value, ref error);
        }

        /// <summary>
        /// Writes a setting to the config file of the given executable (this program's when null).
        /// </summary>
        public static bool UpdateAppSetting(string exePath, string key, string value, ref string error)
        {
            try
            {
                Configuration config = exePath == null
                    ? ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None)
                    : ConfigurationManager.OpenExeConfiguration(exePath);

                if (config.AppSettings.Settings[key] == null)
                    config.AppSettings.Settings.Add(key, value);
                else
                    config.AppSettings.Settings[key].Value = value;

                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
                return true;
            }
            catch (Exception ex)
            {
                error = string.Format("Unable to update setting {0}. {1}", key, ex.Message);
                Logger.Current.Error(error);
                return false;
            }
        }
    }
}
