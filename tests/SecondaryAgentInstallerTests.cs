/*
 * Runs SecondaryAgentInstaller's install, update and argument building for the domain's second
 * controller. Installs are recorded in the host state and read back through InstalledProducts. The
 * constructor sets up what the installer reads: a trailing separator on the base directory, a
 * fresh host state, an MSI file found through the MSILocation registry value, API keys and domain
 * in APIKeyDatastore, a Logs folder, and the tests' folder on PATH. Dispose restores the registry
 * and deletes the MSI folder. One test starts a whole agent service and waits for it to install
 * and later update on its own.
 */
using GarbeVio;
using InterAgent.NetworkService;
using Microsoft.Win32;
using Newtonsoft.Json;
using QuataTra.Client;
using QuataTra.Common.Client;
using System;
using System.IO;
using System.Linq;
using WindowsHost;
using Xunit;

namespace QuataTra.Tests
{
    /// <summary>
    /// SecondaryAgentInstaller on the stand-ins: the sample domain's second controller
    /// (dc2.example.local, 127.0.0.2 by the host script), the cmd stand-in beside the tests on PATH and
    /// AgentNetworkInstaller.exe beside the agent, both keeping the installs in the host state.
    /// </summary>
    public class SecondaryAgentInstallerTests : IDisposable
    {
        /// <summary>
        /// The tests' output folder: it goes on PATH and holds the Logs folder the installer log is
        /// read from.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly PelrevioRegistry registry = new PelrevioRegistry();
        /// <summary>
        /// A new name per instance, so repeated or parallel runs do not share an MSI folder.
        /// </summary>
        private readonly string msiDir = Path.Combine(Path.GetTempPath(), "msi-" + Guid.NewGuid().ToString("N"));

        public SecondaryAgentInstallerTests()
        {
            // Runs first, before anything builds a path by appending a file name to the base
            // directory.
            TestHost.ProgramBase();
            TestHost.Prepare();
            Directory.CreateDirectory(msiDir);
            File.WriteAllText(Path.Combine(msiDir, "Pelreviox64.msi"), "msi");
            // The installer finds Pelreviox64.msi through this value;
            // GetArgsReportsEachMissingValue points it at an empty location instead.
            Registry.SetValue(PelrevioRegistry.Pelrevio, "MSILocation", msiDir + Path.DirectorySeparatorChar);
            // Only key, secret, passphrase and domain are stored; the install record's ORGKEY is
            // later expected to equal this passphrase.
            APIKeyDatastore.FromString(JsonConvert.SerializeObject(new { Keys = new APIKeys { Key = TestHost.Key, Secret = TestHost.Secret, Passphrase = TestHost.OrgKey }, DomainName = "example.local" }));
            Directory.CreateDirectory(Path.Combine(Bin, "Logs"));
            string path = Environment.GetEnvironmentVariable("PATH");
            // Bin is added only once, so building an instance for every test does not keep
            // lengthening PATH for the process.
            if (!path.Split(Path.PathSeparator).Contains(Bin))
                Environment.SetEnvironmentVariable("PATH", Bin + Path.PathSeparator + path);
        }

        public void Dispose()
        {
            registry.Dispose();
            Directory.Delete(msiDir, true);
        }

        [Fact]
        public void InstallThenUpdateRecordTheAgentOnTheSecondController()
        {
            SecondaryAgentInstaller.InstallSecondaryAgents();

            // Assert.Single both checks that there is exactly one install and returns it.
            InstalledProduct installed = Assert.Single(InstalledProducts.Read());
            Assert.Equal(new[] { "127.0.0.2", "DC2.example.local", TestHost.OrgKey, "example.local", ServiceSettings.GetSecondaryAgentSharedKey("DC2.example.local") },
                new[] { installed.Node, installed.Properties["SECONDARYID"], installed.Properties["ORGKEY"], installed.Properties["DOMAIN"], installed.Properties["SHAREDKEY"] });

            SecondaryAgentInstaller.UpdateCurrentSecondaryAgents();

            InstalledProduct updated = Assert.Single(InstalledProducts.Read());
            Assert.Equal("127.0.0.2", updated.Node);
            // An update replaces the record: there is still one install on the same node, but with
            // a new IdentifyingNumber.
            Assert.NotEqual(installed.IdentifyingNumber, updated.IdentifyingNumber);
        }

        [Fact]
        public void APrimaryAgentInstallsTheSecondControllerAfterItsInstallAndUpdatesItWhenTheUpdateIsComplete()
        {
            // A one-second check interval lets the agent act within the 60-unit waits below; the
            // finally block puts 120 back.
            TestHost.Settings("1", "SecondaryAgentCheckSeconds");
            TestHost.Settings("true", "IsDevelopment");
            IAgentService agent = AgentServiceFactory.GetInstance();
            try
            {
                using (var vault = new TestVault())
                {
                    // Arguments are positional; the keys come from TestHost and the datacenter is
                    // the vault's loopback address, so the agent can reach the vault.
                    agent.OnStart(new[] { "101", "Example Client", TestHost.Phrase, TestHost.Key, TestHost.Secret, TestHost.OrgKey, vault.Datacenter, "example.local", "", "", "", "2000-01-01 00:00:00" });
                    // Waits for the agent's background check to record the install before
                    // asserting on it.
                    PelrevioInstall.WaitUntil(() => InstalledProducts.Read().Count == 1, 60);
                    InstalledProduct installed = Assert.Single(InstalledProducts.Read());
                    Assert.Equal(new[] { "127.0.0.2", TestHost.OrgKey }, new[] { installed.Node, installed.Properties["ORGKEY"] });

                    // AgentUpdateComplete is expected to start the update of the existing
                    // secondary agent, which shows up as a changed IdentifyingNumber.
                    agent.OnCustomCommand((int)QuataTra.Common.QuataTraServices.ServiceCommands.AgentUpdateComplete);

                    PelrevioInstall.WaitUntil(() => InstalledProducts.Read().Any(p => p.IdentifyingNumber != installed.IdentifyingNumber), 60);
                    Assert.NotEqual(installed.IdentifyingNumber, Assert.Single(InstalledProducts.Read()).IdentifyingNumber);
                }
            }
            finally
            {
                // OnStop runs even when an assert fails, so the agent's background checks do not
                // outlive the test.
                agent.OnStop();
                TestHost.Settings("120", "SecondaryAgentCheckSeconds");
            }
        }

        [Fact]
        public void GetArgsReportsEachMissingValue()
        {
            // An empty datastore and an MSI location with no file make every value missing at
            // once.
            APIKeyDatastore.FromString("{}");
            Registry.SetValue(PelrevioRegistry.Pelrevio, "MSILocation", Path.Combine(msiDir, "none") + Path.DirectorySeparatorChar);
            string logFile = Path.Combine(Bin, "Logs", "SecondaryAgentInstaller.log");
            // Only log text written after this point is checked, so entries from earlier runs in
            // the shared log cannot satisfy the asserts.
            int before = File.Exists(logFile) ? File.ReadAllText(logFile).Length : 0;

            Assert.False(SecondaryAgentInstaller.GetArgs("127.0.0.2", null, null, false).SuccessfullyRetrievedArgs);

            string logged = File.ReadAllText(logFile).Substring(before);
            // One phrase for each missing value must appear in the new log text, matched exactly
            // as written here.
            foreach (string missing in new[] { "shared key is empty", "secondary agent id is empty", "unable to find MSI", "retrieve client key", "retrieve client secrect", "Organization Key is empty", "Domain Name is empty" })
                Assert.Contains(missing, logged);
        }

        [Fact]
        public void InstallCommandLinesForNetworkAndManualInstallHideTheSecretsWhenRedacted()
        {
            var args = new SecondaryAgentInstaller.CommandLineArgs
            {
                InstallType = "ListenerOnly", TargetIP = "127.0.0.2", MSILocation = "Pelreviox64.msi", TargetDir = @"C:\Pelrevio", PelrevioOrgKey = "org-secret", Domain = "example.local",
                PrimaryIP = "127.0.0.1", PrimaryPort = "8080", SharedKey = "shared-secret", SecondaryID = "DC2", APIKeys = "keys-secret",
            };

            // Network form: every value as NAME="value" in a fixed order, separated by spaces.
            Assert.Equal("INSTALLTYPE=\"ListenerOnly\" TARGETIP=\"127.0.0.2\" MSILOCATION=\"Pelreviox64.msi\" TARGETDIR=\"C:\\Pelrevio\" ORGKEY=\"org-secret\" DOMAIN=\"example.local\" PRIMARYIP=\"127.0.0.1\" PRIMARYPORT=\"8080\" SHAREDKEY=\"shared-secret\" SECONDARYID=\"DC2\" APIKEYS=\"keys-secret\"",
                SecondaryAgentInstaller.GetCommandInstallArguements(args, networkInstall: true));
            // The redacted network form must leave out all three secret values.
            Assert.DoesNotContain("secret", SecondaryAgentInstaller.GetCommandInstallArguements(args, networkInstall: true, redactSensitiveInfo: true));
            // Manual form: it starts with ISPRIMARY=False and drops INSTALLTYPE, TARGETIP and
            // MSILOCATION. Only TARGETDIR and APIKEYS are quoted, with the quotes escaped by a
            // backslash.
            Assert.Equal("ISPRIMARY=False TARGETDIR=\\\"C:\\Pelrevio\\\" ORGKEY=org-secret DOMAIN=example.local PRIMARYIP=127.0.0.1 PRIMARYPORT=8080 SHAREDKEY=shared-secret SECONDARYID=DC2 APIKEYS=\\\"keys-secret\\\"",
                SecondaryAgentInstaller.GetCommandInstallArguements(args, networkInstall: false));
            // The manual form leaves the shared key visible.
            string manualRedacted = SecondaryAgentInstaller.GetCommandInstallArguements(args, networkInstall: false, redactSensitiveInfo: true);
            // The booleans follow the order of the three probes: the org key and API keys must be
            // gone from the redacted manual form.
            Assert.Equal(new[] { false, false, true }, new[] { "org-secret", "keys-secret", "SHAREDKEY=shared-secret" }.Select(manualRedacted.Contains));
        }
    }
}
