/*
 * Round-trips ServiceSettings and RegistrySettings values under HKLM\SOFTWARE\Pelrevio on the
 * machine's real registry. The PelrevioRegistry field snapshots the key when xUnit creates the
 * instance for a test. Dispose then puts the saved values back and deletes any shared keys added
 * since.
 */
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
    public class RegistrySettingsTests : IDisposable
    {
        private readonly PelrevioRegistry registry = new PelrevioRegistry();

        public void Dispose()
        {
            registry.Dispose();
        }

        [Fact]
        public void SharedKeyOfAControllerIsAddedThenFound()
        {
            // A random suffix makes each run's controller name unique, so the first lookup finds
            // nothing and leftovers from earlier runs cannot match.
            string controller = "TESTDC" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            Assert.Null(ServiceSettings.GetSecondaryAgentSharedKey(controller));
            string sharedKey = SharedKeyProtection.GenerateSharedKey();

            Assert.True(ServiceSettings.AddSecondaryAgentSharedKey(controller, sharedKey));

            // The lookup by the lower-case name still finds the key, so controller names compare
            // without case. The raw registry value differs from the key, so the key is not stored
            // as given.
            Assert.Equal(sharedKey, ServiceSettings.GetSecondaryAgentSharedKey(controller.ToLowerInvariant()));
            Assert.NotEqual(sharedKey, Registry.GetValue(PelrevioRegistry.Pelrevio + @"\SharedKeys", controller, null));
        }

        [Fact]
        public void RevertFlagAndListenerAddressRoundTrip()
        {
            RegistrySettings.RevertToPreviousAgent = true;
            RegistrySettings.OriginalADListenerAddress = "10.0.0.5";

            Assert.True(RegistrySettings.RevertToPreviousAgent);
            Assert.Equal("10.0.0.5", RegistrySettings.OriginalADListenerAddress);
        }

        [Fact]
        public void RemoteBackupSaysWhyItFailed()
        {
            string results;

            // dc2.example.local cannot be read from here, so the call returns false and puts the
            // reason in results after a fixed prefix naming the host.
            Assert.False(RegistrySettings.BackupRemoteRegistryValues("dc2.example.local", out results));

            Assert.StartsWith("Unable to read the registry of dc2.example.local: ", results);
        }
    }
}
