using ADPasswordChangeService;
using InterAgent.NetworkService;
using Microsoft.Win32;
using System;
using Xunit;

namespace QuataTra.Tests
{
    /// <summary>
    /// RegistrySettings and ServiceSettings in HKLM\SOFTWARE\Pelrevio; each test removes what it wrote.
    /// </summary>
    public class RegistrySettingsTests
    {
        private const string Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Pelrevio";

        private static void Restore(string subKey, string name, object value)
        {
            if (value != null)
                Registry.SetValue(Key + subKey, name, value);
            else
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Pelrevio" + subKey, true))
                    key?.DeleteValue(name, false);
        }

        [Fact]
        public void SharedKeyOfAControllerIsAddedThenFound()
        {
            string controller = "TESTDC" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            try
            {
                Assert.Null(ServiceSettings.GetSecondaryAgentSharedKey(controller));
                string sharedKey = SharedKeyProtection.GenerateSharedKey();

                Assert.True(ServiceSettings.AddSecondaryAgentSharedKey(controller, sharedKey));

                Assert.Equal(sharedKey, ServiceSettings.GetSecondaryAgentSharedKey(controller.ToLowerInvariant()));
                Assert.NotEqual(sharedKey, Registry.GetValue(Key + @"\SharedKeys", controller, null));
            }
            finally
            {
                Restore(@"\SharedKeys", controller, null);
            }
        }

        [Fact]
        public void RevertFlagAndListenerAddressRoundTrip()
        {
            object revert = Registry.GetValue(Key, "RevertToPreviousAgent", null);
            object listener = Registry.GetValue(Key, "OriginalADListenerAddress", null);
            try
            {
                RegistrySettings.RevertToPreviousAgent = true;
                RegistrySettings.OriginalADListenerAddress = "10.0.0.5";

                Assert.True(RegistrySettings.RevertToPreviousAgent);
                Assert.Equal("10.0.0.5", RegistrySettings.OriginalADListenerAddress);
            }
            finally
            {
                Restore("", "RevertToPreviousAgent", revert);
                Restore("", "OriginalADListenerAddress", listener);
            }
        }

        [Fact]
        public void RemoteBackupSaysWhyItFailed()
        {
            string results;

            Assert.False(RegistrySettings.BackupRemoteRegistryValues("dc2.example.local", out results));

            Assert.StartsWith("Unable to read the registry of dc2.example.local: ", results);
        }
    }
}
