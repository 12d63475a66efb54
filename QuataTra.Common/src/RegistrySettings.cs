using Microsoft.Win32;
using QuataTra.Client.Common;
using QuataTra.Common;
using System;
using System.Linq;
using System.Web.Script.Serialization;

namespace ADPasswordChangeService
{
    /// <summary>
    /// The agent's settings kept in the registry under HKLM\SOFTWARE\Pelrevio.
    /// </summary>
    public static class RegistrySettings
    {
        private const string REGKEY_PELREVIO = AuthenticationServices.SYRENIA_KEYPATH;
        private const string SUBKEY_PELREVIO = @"SOFTWARE\Pelrevio";

        /// <summary>
        /// Set after a revert to the previous agent; while set, the updater applies no new version.
        /// </summary>
        public static bool RevertToPreviousAgent
        {
            get { return bool.Parse((Registry.GetValue(REGKEY_PELREVIO, "RevertToPreviousAgent", null) ?? "false").ToString()); }
            set { Registry.SetValue(REGKEY_PELREVIO, "RevertToPreviousAgent", value.ToString()); }
        }

        /// <summary>
        /// The address the AD password listener was installed with (loopback until a secondary agent exists).
        /// </summary>
        public static string OriginalADListenerAddress
        {
            get { return (Registry.GetValue(REGKEY_PELREVIO, "OriginalADListenerAddress", null) ?? "127.0.0.1").ToString(); }
            set { Registry.SetValue(REGKEY_PELREVIO, "OriginalADListenerAddress", value); }
        }

        /// <summary>
        /// Keeps the v2 API tokens (encrypted) and their expiry.
        /// </summary>
        public static void SaveAPIV2Settings(string accessToken, string refreshToken, DateTime expiryTime)
        {
            var cltEncryptor = new AESClientEncryptor();
            Registry.SetValue(REGKEY_PELREVIO, "AccessToken", cltEncryptor.Encrypt(accessToken));
            Registry.SetValue(REGKEY_PELREVIO, "RefreshToken", cltEncryptor.Encrypt(refreshToken));
            Registry.SetValue(REGKEY_PELREVIO, "TokenExpiry", expiryTime.ToString("o"));
        }

        /// <summary>
        /// Reads the Pelrevio values from the registry of another computer into serializedResults (JSON),
        /// so they can be kept before the agent there is reinstalled; when that fails it says why.
        /// </summary>
        public static bool BackupRemoteRegistryValues(string hostName, out string serializedResults)
        {
            try
            {
                using (var remote = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, hostName))
                using (var key = remote.OpenSubKey(SUBKEY_PELREVIO))
                {
                    if (key == null)
                    {
                        serializedResults = string.Format("No Pelrevio registry values on {0}.", hostName);
                        return false;
                    }

                    serializedResults = new JavaScriptSerializer().Serialize(key.GetValueNames().ToDictionary(name => name, name => Convert.ToString(key.GetValue(name))));
                    return true;
                }
            }
            catch (Exception ex)
            {
                serializedResults = string.Format("Unable to read the registry of {0}: {1}", hostName, ex.Message);
                Logger.Current.Error(serializedResults);
                return false;
            }
        }
    }
}
