/*
 * Drives the agent service through the IAgentService that AgentServiceFactory returns: OnStart
 * with the twelve install arguments, with none (stored keys) or with one shared key, then
 * OnCustomCommand and OnStop. Results are checked in three places: the update flags the agent
 * reports on vault credentials, log4net messages caught by a MemoryAppender, and host state such
 * as service map files, directory logons and the registry. Fields are set in the order written, so
 * the registry is snapshotted and the host folder prepared before the vault and the agent exist.
 * The agent works on its own threads, so tests poll with WaitFor for something that must happen
 * and sleep a second when checking that something does not. Dispose stops the agent and the
 * updater service before the vault and the registry are put away.
 */
using GarbeVio;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuataTra.Client;
using QuataTra.Client.Common;
using QuataTra.Client.Database.Controllers;
using QuataTra.Client.Database.Entities;
using QuataTra.Common;
using QuataTra.Common.Client;
using QuataTra.Common.Constants;
using QuataTra.Common.Encryption;
using QuataTra.Services.Base;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using WindowsHost;
using Xunit;
using static QuataTra.Tests.TestHost;

namespace QuataTra.Tests
{
    /// <summary>
    /// The agent from its start (AgentServiceFactory, as Service1 joins it) on the stand-ins: a fresh
    /// host folder with the sample directory, and the vault stand-in on a free loopback port holding
    /// the credentials each test names (client 101 of the seed).
    /// </summary>
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// The test output folder, where the agent keeps its Logs and Updater folders.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        private readonly PelrevioRegistry registry = new PelrevioRegistry();
        /// <summary>
        /// Prepare gives a fresh host folder with the sample directory; its path is kept for files
        /// that test services write there.
        /// </summary>
        private readonly string hostDir = Prepare();
        private readonly TestVault vault = new TestVault();
        private readonly MemoryAppender log = new MemoryAppender();
        private readonly IAgentService agent = AgentServiceFactory.GetInstance();

        public AgentTests()
        {
            ProgramBase();
            // The agent's log4net makes its Logs folder, where SecondaryAgentInstaller logs too.
            Directory.CreateDirectory(Path.Combine(Bin, "Logs"));
            // Settings gives every named setting the first value; these four options are off
            // unless a test turns them on again.
            Settings("false", "AlwaysDisableUserAccounts", "AlwaysUnlockAccounts", "CreateMissingUsersWithPasswordUpdate", "SyncNetworkServiceLogons");
            Settings("true", "IsDevelopment");

            QuataTra.Common.Logger.Current.Info("Agent test");
            // The MemoryAppender on the root logger collects every message, which Logged() reads
            // back.
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            hierarchy.Root.AddAppender(log);
            hierarchy.Configured = true;
        }

        public void Dispose()
        {
            // The agent is stopped first so that it no longer calls the vault or the registry
            // while they are disposed; the Updater folder that some tests fill is removed last.
            agent.OnStop();
            ServiceHelper.StopService("PelrevioUpdater");
            ((Hierarchy)LogManager.GetRepository()).Root.RemoveAppender(log);
            vault.Dispose();
            registry.Dispose();
            if (Directory.Exists(Path.Combine(Bin, "Updater")))
                Directory.Delete(Path.Combine(Bin, "Updater"), true);
        }

        private static JObject Cred(long id, string user, string password, string ad, string state = "1")
        {
            // One vault credential for client 101; ad "2" is what ADSyncFlag.UpdateAD stores, as
            // APIProviderTests shows, and the update-cycle tests use it while the report tests use
            // "1" and "3".
            return new JObject { ["id"] = id, ["client_id"] = 101, ["credential_id"] = 2, ["credential_name"] = "Windows User", ["username"] = user, ["password"] = password, ["state_id"] = state, ["ad"] = ad };
        }

        private void Credentials(params JObject[] credentials)
        {
            // The whole credentials array is replaced, so seed credentials the test does not name
            // are gone.
            vault.Change(s => s["credentials"] = new JArray(credentials));
        }

        /// <summary>The flag the agent sent for a credential; null until it reports it.</summary>
        private int? Flag(long id)
        {
            // The cast gives null while the credential has no updateflag.
            return (int?)vault.Credential(id)["updateflag"];
        }

        private static void WaitFor(Func<bool> done)
        {
            // Polls every 200 ms for up to 120 seconds; an exception from the check (a file not
            // yet written, no last log message) counts as not done, and the assertion fails the
            // test once the deadline has passed.
            for (DateTime until = DateTime.UtcNow.AddSeconds(120); ; Thread.Sleep(200))
            {
                try
                {
                    if (done())
                        return;
                }
                catch (Exception) { }
                Assert.True(DateTime.UtcNow < until, "The agent did not get there in time.");
            }
        }

        private string[] Logged()
        {
            return log.GetEvents().Select(e => e.RenderedMessage).ToArray();
        }

        private static LogonAttemptStatus Logon(string user, string password)
        {
            string error = null;
            // Tries a logon in example.local against the sample directory and gives its status,
            // used to check what a cycle did to an account.
            return PelrevioUserFactory.GetPelrevioUser(user, Secure.GetSecureString(password), "example.local").GetLogonResult(ref error);
        }

        private static APIKeys WrongKeys()
        {
            // Right key and passphrases, but a wrong secret and stale tokens that expired an hour
            // ago, so any use needs a new authorization, which the vault refuses.
            return new APIKeys { Key = Key, Secret = "wrong-secret", Passphrase = OrgKey, EncryptedPassphrase = Phrase, ClientToken = "stale", AccessToken = "stale", RefreshToken = "stale", TokenExpires = DateTime.UtcNow.AddHours(-1) };
        }

        /// <summary>The twelve arguments in the order the configuration utility (ServiceControl) starts the agent with.</summary>
        private string[] InstallArgs(APIKeys k)
        {
            // TokenExpires.Value throws when the keys have no expiry, so the keys must always
            // carry one; the datacenter is this test's vault.
            return new[] { "101", "Example Client", k.EncryptedPassphrase, k.Key, k.Secret, k.Passphrase, vault.Datacenter, "example.local", k.ClientToken, k.AccessToken, k.RefreshToken, k.TokenExpires.Value.ToString() };
        }

        [Fact]
        public void StartWithInstallArgumentsStoresTheKeysAuthorizesAndRunsTheFirstCycle()
        {
            Credentials(Cred(1001, "jdoe", "Winter-2024", "1"));
            // As the configuration utility does: authorize the install key, then start the service.
            APIKeyDatastore.FromString(JsonConvert.SerializeObject(new { Datacenter = vault.Datacenter }));
            // Authorizing the install key needs the datacenter, so it is stored first and cleared
            // again with "{}" before the start, leaving the install arguments as the only source
            // of the keys.
            string error = null;
            APIKeys keys = new APIProvider(null).AuthorizeKeys(Key, Secret, OrgKey, 101, ref error);
            APIKeyDatastore.FromString("{}");

            agent.OnStart(InstallArgs(keys));

            // A PASSWORD_MATCH flag on 1001 shows the first cycle ran with the keys from the
            // arguments.
            WaitFor(() => Flag(1001) == (int)StatusFlag.PASSWORD_MATCH);
            Assert.Contains(Logged(), l => l.StartsWith("Agent authorized"));
            // What the updater reads: the registry copy.
            JObject stored = JObject.Parse(new AESClientEncryptor().Decrypt((string)Registry.GetValue(PelrevioRegistry.Pelrevio, "APIKeys", null)).TrimEnd('\0'));
            // The registry value is decrypted and trailing NUL characters are trimmed before
            // parsing; all seven stored fields must equal the install values.
            Assert.Equal(new[] { Key, Secret, OrgKey, Phrase, vault.Datacenter, "example.local", "101" },
                new[] { stored["Keys"]["Key"], stored["Keys"]["Secret"], stored["Keys"]["Passphrase"], stored["Keys"]["EncryptedPassphrase"], stored["Datacenter"], stored["DomainName"], stored["ClientId"] }.Select(x => (string)x));
        }

        [Fact]
        public void StartWithWrongKeysLogsTheServersMessageAndRunsNoCycle()
        {
            Credentials(Cred(1001, "jdoe", "Winter-2024", "1"));

            agent.OnStart(InstallArgs(WrongKeys()));

            // Nothing is expected to happen, so a fixed second is waited instead of polling.
            Thread.Sleep(1000);
            Assert.Contains(Logged(), l => l.StartsWith("Agent could not authenticate") && l.Contains("Invalid key or secret"));
            Assert.Null(Flag(1001));

            // A first install has no tokens yet: the failed authorization alone must stop the cycle.
            agent.OnStop();
            var noTokens = WrongKeys();
            noTokens.ClientToken = noTokens.AccessToken = noTokens.RefreshToken = "";
            agent.OnStart(InstallArgs(noTokens));
            Thread.Sleep(1000);
            // Two failure messages, one for each start, and still no flag, so even without any
            // tokens the failed authorization stops the cycle.
            Assert.Equal(2, Logged().Count(l => l.StartsWith("Agent could not authenticate")));
            Assert.Null(Flag(1001));
        }

        [Fact]
        public void StartWithASharedKeyKeepsItAsASecondaryAgentAndRunsNoCycle()
        {
            Credentials(Cred(1001, "jdoe", "Winter-2024", "1"));
            vault.StoreKeys("example.local");

            // A single argument is taken as a shared key; the agent keeps it for the secondary
            // agent role and never flags 1001.
            agent.OnStart(new[] { "shared-key-of-dc2" });

            Thread.Sleep(1000);
            Assert.Equal("shared-key-of-dc2", InterAgent.NetworkService.ServiceSettings.SharedKey);
            Assert.Null(Flag(1001));
        }

        [Fact]
        public void ReportCycleFlagsEachCredentialAsTheDirectorySaysInBatchesOf100()
        {
            var report = new[]
            {
                Cred(1001, "jdoe", "Winter-2024", "1"), Cred(1002, "admin", "Old-Adm1n-Pass", "1"), Cred(1003, "asmith", "Locked-2024", "1"), Cred(1004, "bjones", "Disabled-2024", "3"),
                Cred(1005, "ghost", "Ghost-2024", "1"), Cred(1006, "cwhite", "Expired-2024", "1"), Cred(1007, "dnew", "Welcome-2024", "1"),
            };
            // The 100 "gone" credentials and bjones are the 101 with ad "3", which is also what
            // the wait below watches; split by 100, they make a second batch holding 1 record.
            Credentials(report.Concat(Enumerable.Range(1, 100).Select(i => Cred(2000 + i, "gone" + i, "Gone-2024", "3"))).ToArray());
            vault.StoreKeys("example.local");

            // Without arguments the agent uses the stored keys.
            agent.OnStart(new string[0]);

            // Waits on the 101 ad "3" credentials, whose flags are the batched ones checked below.
            WaitFor(() => Enumerable.Range(2001, 100).All(id => Flag(id) != null) && Flag(1004) != null);
            agent.OnStop();
            var expected = new[] { StatusFlag.PASSWORD_MATCH, StatusFlag.PASSWORD_MISMATCH, StatusFlag.USER_ACCOUNT_LOCKED, StatusFlag.USER_ACCOUNT_DISABLED,
                StatusFlag.DIRECTORY_ENTRY_MISSING, StatusFlag.ACCOUNT_EXPIRED, StatusFlag.USER_SHOULD_RESET_PASSWORD_NEXT_LOGIN };
            // The expected flags are listed in id order from 1001 to 1007, one for each sample
            // account's state.
            Assert.Equal(expected.Select(f => (int?)f), Enumerable.Range(1001, 7).Select(id => Flag(id)));
            Assert.All(Enumerable.Range(2001, 100), id => Assert.Equal((int)StatusFlag.DIRECTORY_ENTRY_MISSING, Flag(id)));
            Assert.Contains(Logged(), l => l.StartsWith("Sent credential batch 2 of 2. Records=1,"));
        }

        [Fact]
        public void ReportCycleFlagsTheControllerUnreachableWhenItCannotBeBound()
        {
            Credentials(Cred(1001, "jdoe", "Winter-2024", "1"), Cred(1002, "admin", "Adm1n-Pass", "3"));
            // The keys are stored for offline.example, whose controller cannot be bound, so both
            // credentials get DOMAIN_CONTROLLER_UNREACHABLE whatever their ad value.
            vault.StoreKeys("offline.example");

            agent.OnStart(new string[0]);

            WaitFor(() => Flag(1002) != null);
            agent.OnStop();
            Assert.Equal(new int?[] { (int)StatusFlag.DOMAIN_CONTROLLER_UNREACHABLE, (int)StatusFlag.DOMAIN_CONTROLLER_UNREACHABLE }, new[] { Flag(1001), Flag(1002) });
        }

        [Fact]
        public void ACredentialTheServerNoLongerReturnsLeavesTheCheckList()
        {
            Credentials(Cred(1001, "jdoe", "Winter-2024", "1"), Cred(1002, "admin", "Adm1n-Pass", "1"));
            vault.StoreKeys("example.local");
            agent.OnStart(new string[0]);
            WaitFor(() => Flag(1002) != null);
            agent.OnStop();
            // After the first cycle, 1002 is in the check list, keyed by its id as a string.
            Assert.True(CredentialCheck.GlobalCheckList.ContainsKey("1002"));

            Credentials(Cred(1001, "jdoe", "Winter-2024", "1"));
            // Run is called directly on the test thread; with 1002 gone from the vault's answer,
            // it must also leave GlobalCheckList.
            CredentialCheck.Run(PasswordIntegration.REPORT_MISMATCHES);

            Assert.Equal(new[] { true, false }, new[] { "1001", "1002" }.Select(CredentialCheck.GlobalCheckList.ContainsKey));
        }

        [Fact]
        public void UpdateCycleSetsTheVaultPasswordCreatesMissingUsersDisablesRetiredOnesAndEnsuresUnlocked()
        {
            Settings("true", "AlwaysDisableUserAccounts", "AlwaysUnlockAccounts", "CreateMissingUsersWithPasswordUpdate");
            // 1003 and 1005 are to be updated, and 1001 has state "0", the credential that the
            // cycle ends with a disabled account.
            Credentials(Cred(1003, "svcbackup", "Backup-Service-2", "2"), Cred(1005, "mnew", "Created-2025", "2"), Cred(1001, "jdoe", "Winter-2024", "2", state: "0"));
            vault.StoreKeys("example.local");

            agent.OnStart(new string[0]);

            // The wait covers all three flags, since the cycle reports each credential separately.
            WaitFor(() => Flag(1003) != null && Flag(1005) != null && Flag(1001) != null);
            agent.OnStop();
            Assert.Equal(new[] { LogonAttemptStatus.Success, LogonAttemptStatus.Success, LogonAttemptStatus.AccountDisabled },
                new[] { Logon("svcbackup", "Backup-Service-2"), Logon("mnew", "Created-2025"), Logon("jdoe", "Winter-2024") });
            Assert.Equal(new int?[] { (int)StatusFlag.CREATE_USER_WITH_CURRENT_PASSWORD, (int)StatusFlag.USER_ACCOUNT_DISABLED }, new[] { Flag(1005), Flag(1001) });
            // svcbackup gets no flag checked, only the log line showing the unlock step ran for
            // it.
            Assert.Contains(Logged(), l => l.StartsWith("Ensuring user: svcbackup is not locked."));
        }

        [Fact]
        public void UpdateCycleOnTheAgentsOwnLockedAccountUnlocksItSetsThePasswordAndHandsItOnToServicesAndTheUpdater()
        {
            Settings("true", "SyncNetworkServiceLogons");
            // The agent runs as asmith (locked in the sample directory), and so does a service on WS01.
            HostState.WriteJson(ServiceMap.FileOf(HostState.ServicesFolder, "Pelrevio"), new ServiceRecord { Name = "Pelrevio", StartName = @"EXAMPLE\asmith" });
            // A folder in the services map for WS01 holds that computer's services, and Web there
            // runs as asmith with the old password.
            string ws01 = Path.Combine(HostState.ServicesFolder, "WS01");
            Directory.CreateDirectory(ws01);
            HostState.WriteJson(ServiceMap.FileOf(ws01, "Web"), new ServiceRecord { Name = "Web", StartName = @"EXAMPLE\asmith", StartPassword = "Locked-2024" });
            Credentials(Cred(1003, "asmith", "Vault-Pass-2025", "2"));
            vault.StoreKeys("example.local");
            // The first line of this file in the Updater folder holds the encrypted user name
            // whose password is passed on to the updater.
            string creds = Path.Combine(Bin, "Updater", QuataTraServices.QuataTraMsgFile);

            agent.OnStart(new string[0]);

            // WaitFor swallows the errors thrown while the file does not exist yet.
            WaitFor(() => new AESClientEncryptor().Decrypt(File.ReadAllLines(creds)[0]).TrimEnd('\0') == "asmith");
            agent.OnStop();
            Assert.Equal(LogonAttemptStatus.Success, Logon("asmith", "Vault-Pass-2025"));
            // The new vault password reaches the service on WS01 that runs as asmith.
            Assert.Equal("Vault-Pass-2025", ServiceMap.Read(ws01, "Web").StartPassword);
        }

        [Fact]
        public void UpdateCycleFlagsAMissingUserWhenCreatingIsOff()
        {
            Credentials(Cred(1005, "mnew", "Created-2025", "2"));
            vault.StoreKeys("example.local");

            agent.OnStart(new string[0]);

            WaitFor(() => Flag(1005) != null);
            agent.OnStop();
            // With CreateMissingUsersWithPasswordUpdate off, the missing user is flagged as
            // aborted and is not created, as the failed logon shows.
            Assert.Equal((int)StatusFlag.MISSING_USER_AUTO_CREATE_ABORTED, Flag(1005));
            Assert.Equal(LogonAttemptStatus.UserNotExist, Logon("mnew", "Created-2025"));
        }

        [Fact]
        public void CycleSavesAFailedCredentialFetchToTheLocalLog()
        {
            // Clearing the local log first means GetLastMessage can only return this test's
            // message.
            ControllersFactory.Log.DeleteAll();
            // A wrong EncryptedPassphrase makes the credential fetch fail; the error is saved
            // locally with the integration mode, MIRROR_AD, in its text.
            vault.StoreKeys("example.local", new APIKeys { Key = Key, Secret = Secret, Passphrase = OrgKey, EncryptedPassphrase = "not-the-phrase" });

            agent.OnStart(new string[0]);

            WaitFor(() => ControllersFactory.Log.GetLastMessage().Text.Contains(PasswordIntegration.MIRROR_AD.ToString()));
            Assert.Equal(MessageType.Error, ControllersFactory.Log.GetLastMessage().Type);
        }

        [Fact]
        public void CommandsFromTheUpdaterApplyItsFilesRecheckAccessAndLogTheUpdate()
        {
            // The updater: a recording service, with its own new files left in Updater/Temp/Updater.
            string updater = Path.Combine(Bin, "Updater"), received = Path.Combine(hostDir, "PelrevioUpdater.txt");
            Directory.CreateDirectory(Path.Combine(updater, "Temp", "Updater"));
            File.WriteAllText(Path.Combine(updater, "Temp", "Updater", "updater.txt"), "new");
            // The updater service runs TestService.exe, which writes every command it gets to
            // PelrevioUpdater.txt in the host folder.
            HostState.WriteJson(ServiceMap.FileOf(HostState.ServicesFolder, "PelrevioUpdater"), new ServiceRecord { Name = "PelrevioUpdater", PathName = Path.Combine(Bin, "TestService.exe") });
            Assert.True(ServiceHelper.StartService("PelrevioUpdater"));
            // The agent starts without access: a wrong secret and stale tokens.
            Credentials(Cred(1001, "jdoe", "Winter-2024", "1"));
            // The agent's stored keys are WrongKeys, so it starts without access.
            vault.StoreKeys("example.local", WrongKeys());
            agent.OnStart(new string[0]);

            agent.OnCustomCommand((int)QuataTraServices.ServiceCommands.FileUpdate);
            // Three lines are expected: the first start, then the stop and start around applying
            // the files.
            WaitFor(() => File.ReadAllLines(received).Length == 3);
            // The new file from Temp/Updater has replaced the one in the Updater folder.
            Assert.Equal("new", File.ReadAllText(Path.Combine(updater, "updater.txt")));
            Assert.Equal(new[] { "start", "stop", "start" }, File.ReadAllLines(received).Select(l => l.Trim()));

            // Only the in-memory secret is fixed; RecheckAccess has to authorize again for the
            // cycle to flag 1001.
            APIKeyDatastore.Keys.Secret = Secret;
            agent.OnCustomCommand((int)QuataTraServices.ServiceCommands.RecheckAccess);
            WaitFor(() => Flag(1001) == (int)StatusFlag.PASSWORD_MATCH);

            agent.OnCustomCommand((int)QuataTraServices.ServiceCommands.AgentUpdateComplete);
            // No wait is needed here, so the log line is written before OnCustomCommand returns.
            Assert.Contains(Logged(), l => l.StartsWith("Agent update complete"));
        }

        [Fact]
        public void ServicesCheckPutsTheNewPasswordOnServicesRunningUnderTheAccount()
        {
            string ws01 = Path.Combine(HostState.ServicesFolder, "WS01");
            Directory.CreateDirectory(ws01);
            HostState.WriteJson(ServiceMap.FileOf(ws01, "Backup"), new ServiceRecord { Name = "Backup", StartName = @"EXAMPLE\svcbackup", StartPassword = "Backup-Service-1" });
            HostState.WriteJson(ServiceMap.FileOf(ws01, "Sales"), new ServiceRecord { Name = "Sales", StartName = @"EXAMPLE\jdoe", StartPassword = "Winter-2024" });
            var check = new ServicesCheck();

            // Only services running as svcbackup take the new password; the Sales service under
            // jdoe keeps its own.
            check.UpdateNetworkServices("example.local", "svcbackup", Secure.GetSecureString("Backup-Service-2"));

            Assert.Equal(new[] { "Backup-Service-2", "Winter-2024" }, new[] { ServiceMap.Read(ws01, "Backup").StartPassword, ServiceMap.Read(ws01, "Sales").StartPassword });
            // One log entry, for the one service changed, names the computer, the service and the
            // result.
            APILogDetail updated = Assert.Single(check.ServiceUpdateLogs);
            Assert.Equal(new[] { "WS01", "Backup", "Success" }, new[] { updated.Machine_Name, updated.Service_Name, updated.Status });
            // Task Scheduler is not reachable here; that is logged.
            Assert.Contains(Logged(), l => l.StartsWith("Unable to search the scheduled tasks of WS01."));
        }
    }
}
