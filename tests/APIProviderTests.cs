using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using QuataTra.Client;
using QuataTra.Common;
using QuataTra.Common.Client;
using QuataTra.Common.Constants;
using QuataTra.Common.Encryption;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace QuataTra.Tests
{
    /// <summary>
    /// APIProvider against the vault stand-in, started on a free loopback port with a fresh state
    /// (its seed: client 101 of organization 1). The keys it uses live in HKLM\SOFTWARE\Pelrevio
    /// (APIKeyDatastore, RegistrySettings); each test puts back what was there.
    /// </summary>
    public class APIProviderTests : IDisposable
    {
        /// <summary>
        /// Disposed last, after the vault, so the values under HKLM\SOFTWARE\Pelrevio are put back
        /// only once nothing in the test still uses them.
        /// </summary>
        private readonly PelrevioRegistry registry = new PelrevioRegistry();
        private readonly TestVault vault = new TestVault();
        private readonly APIProvider api;

        public APIProviderTests()
        {
            TestHost.Settings("true", "IsDevelopment");
            TestHost.ProgramBase();
            vault.StoreKeys();
            // One provider per test; the tests change APIKeyDatastore.Keys in place, and the
            // failures that follow show that this provider reads those shared keys on each call.
            api = new APIProvider(null);
        }

        public void Dispose()
        {
            vault.Dispose();
            registry.Dispose();
        }

        private void Authorize()
        {
            string errorMsg = null;
            // errorMsg is passed as the assertion's message, so a failed authorization reports the
            // server's own text.
            Assert.True(api.Authorize(ref errorMsg).Success, errorMsg);
        }

        [Fact]
        public void AuthorizeThenAuthenticateRefreshesOrReauthorizesExpiredTokens()
        {
            string errorMsg = null;
            Assert.True(api.Authorize(ref errorMsg).Success);
            Assert.Equal("Example Client", APIKeyDatastore.ClientName);
            Assert.Equal("1", APIKeyDatastore.OrganizationId);
            // The client token stored locally must equal the legacy_token of the vault's first
            // client, so Authorize copies it from the server's answer.
            Assert.Equal(vault.State()["clients"][0]["legacy_token"].ToString(), APIKeyDatastore.Keys.ClientToken);
            Assert.True(api.Authenticate(ref errorMsg), errorMsg);

            // The access token has expired on both sides: it is refreshed with the refresh token.
            string accessToken = APIKeyDatastore.Keys.AccessToken, refreshToken = APIKeyDatastore.Keys.RefreshToken;
            // Together with the next line, this moves the expiry into the past both in the vault's
            // first token row and in the local TokenExpires before the provider is asked again.
            vault.Change(s => s["tokens"][0]["access_expires"] = "2020-01-01 00:00:00");
            APIKeyDatastore.Keys.TokenExpires = DateTime.UtcNow.AddMinutes(-1);
            Assert.True(api.Authenticate(ref errorMsg), errorMsg);
            Assert.NotEqual(accessToken, APIKeyDatastore.Keys.AccessToken);
            Assert.Equal(refreshToken, APIKeyDatastore.Keys.RefreshToken);
            // The vault's first token row now holds the new access token, so the refresh updated
            // that row instead of adding one.
            Assert.Equal(APIKeyDatastore.Keys.AccessToken, vault.State()["tokens"][0]["access_token"].ToString());
            Assert.True(APIKeyDatastore.Keys.TokenExpires > DateTime.UtcNow);

            // The refresh token has expired too: the client is authorized anew.
            vault.Change(s => s["tokens"][0]["refresh_expires"] = "2020-01-01 00:00:00");
            APIKeyDatastore.Keys.TokenExpires = DateTime.UtcNow.AddMinutes(-1);
            Assert.True(api.Authenticate(ref errorMsg), errorMsg);
            Assert.NotEqual(refreshToken, APIKeyDatastore.Keys.RefreshToken);
            // Reauthorizing adds a second token row instead of changing the first; the count of 2
            // is what tells this apart from another refresh.
            Assert.Equal(2, vault.State()["tokens"].Count());
        }

        [Fact]
        public void WrongSecretGivesTheServersMessage()
        {
            // The secret is changed only in the in-memory keys, yet the server's refusal text
            // reaches errorMsg word for word and no access token is stored.
            APIKeyDatastore.Keys.Secret = "WRONG";
            string errorMsg = null;

            Assert.False(api.Authorize(ref errorMsg).Success);
            Assert.Equal("Invalid key or secret", errorMsg);
            Assert.Null(APIKeyDatastore.Keys.AccessToken);

            // As the configuration utility authorizes an install key.
            errorMsg = null;
            // AuthorizeKeys gives null on a refusal and fills errorMsg the same way; 101 is the
            // client id the install key is tried for.
            Assert.Null(api.AuthorizeKeys(TestHost.Key, "WRONG", TestHost.OrgKey, 101, ref errorMsg));
            Assert.Equal("Invalid key or secret", errorMsg);
        }

        [Fact]
        public void PasswordListComesWholeAcrossPagesAndByFilter()
        {
            Authorize();
            vault.Change(s =>
            {
                var credentials = (JArray)s["credentials"];
                // Adds 300 credentials for client 101 with ids 5001 to 5300; the count of 303
                // below is these plus three seed credentials that pass the same arguments, so
                // every page must be joined into the one dictionary.
                for (int i = 1; i <= 300; i++)
                    credentials.Add(new JObject { ["id"] = 5000 + i, ["client_id"] = 101, ["username"] = "user" + i, ["password"] = "Pass-" + i, ["state_id"] = "1", ["ad"] = "1" });
            });

            APICredentialList list = api.GetListOfPasswords(null, true, null, PasswordIntegration.REPORT_MISMATCHES);
            Assert.Equal(303, list.Results.Count);
            // Results is keyed by the credential id as a string, and every entry carries the
            // client token that the list was fetched with.
            Assert.All(list.Results.Values, x => Assert.Equal(APIKeyDatastore.Keys.ClientToken, x.Token));
            Assert.Equal("Example Client", list.Results["1001"].Client_name);

            Assert.Equal(new[] { "bjones" }, api.GetListOfPasswords(false, null, PasswordIntegration.MIRROR_AD).Results.Values.Select(x => x.Username));
            vault.Change(s => s["credentials"].First(x => (long)x["id"] == 1006)["state_id"] = "2");
            // The first argument filters by state_id: once credential 1006 is set to "2", asking
            // for "2" gives only bjones.
            Assert.Equal(new[] { "bjones" }, api.GetListOfPasswords("2", false, null, null).Results.Values.Select(x => x.Username));

            APIKeyDatastore.Keys.ClientToken = "WRONG";
            // A wrong client token makes GetListOfCredentials return null instead of throwing.
            Assert.Null(api.GetListOfCredentials(true));
        }

        [Fact]
        public void UpdateCredentialListStoresTheFlags()
        {
            Authorize();
            // The dictionary fetched here is changed in place and sent back whole, so its keys
            // stay the credential ids.
            Dictionary<string, APICredential> list = api.GetListOfPasswords(null, true, null, PasswordIntegration.REPORT_MISMATCHES).Results;
            list["1001"].UpdateFlag = StatusFlag.PASSWORD_MATCH;
            list["1002"].UpdateFlag = StatusFlag.PASSWORD_MISMATCH;
            list["1002"].FlagNote = "Differs from example.local";
            list["1002"].Date_ad_check = "1736154000";
            // A credential without a username goes along as well.
            list["1001"].Username = null;
            // Every credential is disposed before the update is sent; the update still succeeds,
            // and the vault keeps 1002's old password, so only the flags, note and check date go
            // up.
            foreach (APICredential credential in list.Values)
                credential.Dispose();
            string errorMsg = null;

            Assert.True(api.UpdateCredentialList(list, ref errorMsg), errorMsg);
            Assert.Equal((int)StatusFlag.PASSWORD_MATCH, (int)vault.Credential(1001)["updateflag"]);
            Assert.Equal((int)StatusFlag.PASSWORD_MISMATCH, (int)vault.Credential(1002)["updateflag"]);
            Assert.Equal("Differs from example.local", (string)vault.Credential(1002)["flagnote"]);
            // The check date is stored as the same string that was sent, with no conversion.
            Assert.Equal("1736154000", (string)vault.Credential(1002)["date_ad_check"]);
            Assert.Equal("Old-Adm1n-Pass", (string)vault.Credential(1002)["password"]);

            list["1001"].Id = 999999;
            // An id the vault does not know makes the whole call fail, with the server's "Unknown
            // credential" text in errorMsg.
            Assert.False(api.UpdateCredentialList(new Dictionary<string, APICredential> { ["999999"] = list["1001"] }, ref errorMsg));
            Assert.Contains("Unknown credential 999999", errorMsg);
        }

        [Fact]
        public async Task SavePasswordV2CreatesThenPatchesAndReauthorizesOnAnInvalidToken()
        {
            Authorize();
            // No Id is set, so the first save creates a credential and returns it with the id the
            // vault assigned.
            var credential = new APICredential() { Username = "svcsql", Description = "SQL service", Credential_name = "Windows User", Client_id = 101 };

            var created = api.SavePassword_v2(credential, Secure.GetSecureString("Sql-Pass-1"), APIKeyDatastore.Keys.EncryptedPassphrase, ADSyncFlag.UpdateAD);
            Assert.True(created.Success, created.Message);
            Assert.Equal("Sql-Pass-1", (string)vault.Credential(created.Credential.Id)["password"]);
            // ADSyncFlag.UpdateAD is stored in the vault as ad "2".
            Assert.Equal("2", (string)vault.Credential(created.Credential.Id)["ad"]);

            credential.Id = created.Credential.Id;
            // With a stale access token the patch below still succeeds, and the token count rises
            // to 2, so the provider authorized again and retried once.
            APIKeyDatastore.Keys.AccessToken = "STALE";
            var patched = api.SavePassword_v2(credential, Secure.GetSecureString("Sql-Pass-2"), APIKeyDatastore.Keys.EncryptedPassphrase, ADSyncFlag.UpdateAD);
            Assert.True(patched.Success, patched.Message);
            Assert.Equal(created.Credential.Id, patched.Credential.Id);
            Assert.Equal("Sql-Pass-2", (string)vault.Credential(created.Credential.Id)["password"]);
            // Nine rows means the second save updated the created row instead of adding another
            // one.
            Assert.Equal(9, vault.State()["credentials"].Count());
            Assert.Equal(2, vault.State()["tokens"].Count());

            // Keys handed in keep their stale token: one re-authorization, then the refusal comes back.
            var save = Task.Run(() => api.SavePassword_v2(credential, Secure.GetSecureString("Sql-Pass-3"), APIKeyDatastore.Keys.EncryptedPassphrase, ADSyncFlag.UpdateAD, null, new APIKeys() { AccessToken = "STALE" }));
            // The call runs on a task raced against a 10 second delay, so a provider that kept
            // retrying would fail the test instead of hanging it.
            Assert.Same(save, await Task.WhenAny(save, Task.Delay(TimeSpan.FromSeconds(10))));
            // The refusal's code, 1007, comes back; a third token row means exactly one more
            // authorization was made, and the password stays at Sql-Pass-2.
            Assert.Equal(1007, (await save).Code);
            Assert.Equal(3, vault.State()["tokens"].Count());
            Assert.Equal("Sql-Pass-2", (string)vault.Credential(created.Credential.Id)["password"]);
        }

        [Fact]
        public void SavePasswordV1SavesWithTheClientTokenAndPassphrase()
        {
            Authorize();
            var credential = new APICredential() { Id = null, Username = "admin@example.com", Description = "AzureAD/Office365 Admin", Credential_name = "AzureAD/Office365 Admin", Client_id = 101 };

            // The v1 save takes the passphrase and the ADSync flag as well, and answers with
            // Status, Error and a results list instead of v2's Success and Credential.
            APICredentialReturn saved = api.SavePassword_v1(credential, Secure.GetSecureString("Cloud-Pass-1"), APIKeyDatastore.Keys.EncryptedPassphrase, ADSyncFlag.ReportMismatch);

            Assert.True(saved.Status, saved.Error);
            // The vault marks this credential as an Azure admin, going by the name the credential
            // was saved with.
            Assert.True(saved.results[0].Is_Azure_Admin);
            Assert.Equal("Cloud-Pass-1", (string)vault.Credential(saved.results[0].Id.Value)["password"]);

            APIKeyDatastore.Keys.Passphrase = "WRONG";
            // Only the in-memory Passphrase is wrong, and the save now fails, so v1 sends that
            // passphrase to the server.
            Assert.False(api.SavePassword_v1(credential, Secure.GetSecureString("x"), APIKeyDatastore.Keys.EncryptedPassphrase, ADSyncFlag.ReportMismatch).Status);
        }

        [Fact]
        public void AgentJobsConfigCommandsLogsAndErrors()
        {
            Authorize();
            APICredential jdoe = api.GetListOfCredentials(true).Results["1001"];
            APILogReturn log = api.SaveLogs(jdoe, new APILogDetail() { Machine_Name = "WS01", Service_Name = "Spooler", Time = DateTime.Now, Message = "Logon updated", Status = "Success" });
            Assert.True(log.Status);
            // The log for jdoe's credential lands as the first entry of the vault's logs, with its
            // service name unchanged.
            Assert.Equal("Spooler", (string)vault.State()["logs"][0]["service_name"]);

            // No agent id yet: the error goes with agent id 0, its text whole.
            api.SendErrorToPelrevio("disk 80% full & rising", "Test");
            JToken sent = vault.State()["errors"][0];
            // The message and the payload's Error must both keep the "%" and "&" exactly as sent.
            Assert.Equal(new[] { "disk 80% full & rising", "disk 80% full & rising", "0" }, new[] { (string)sent["message"], (string)sent["payload"]["Error"], (string)sent["payload"]["AgentId"] });

            Assert.Equal("true", api.GetAgentConfig().Results["AlwaysUnlockAccounts"]);
            APIAgentJob jobs = api.GetAgentJobs();
            Assert.Equal(3, jobs.results.Count);
            // GetAgentJobs is what sets api.AgentID, to the id of the vault's first agent; errors
            // sent after this call carry that id instead of 0.
            Assert.Equal((long)vault.State()["agents"][0]["id"], api.AgentID);

            api.SendErrorToPelrevio("After the agent is known", "Test");
            Assert.Equal(api.AgentID, (long)vault.State()["errors"][1]["payload"]["AgentId"]);

            APIAgentCommand command = api.GetNextAgentCommand();
            Assert.Equal("UploadLogs", command.Results.Command);
            // The command queue gives its one command, then null once it is empty.
            Assert.Null(api.GetNextAgentCommand());

            string errorMsg = null;
            Assert.True(api.SendAgentCommandLogs(new List<APIAgentCommandLog> { new APIAgentCommandLog() { Command_Id = command.Results.Id, Agent_Id = api.AgentID.Value, Success = true, Message = "Uploaded" } }, ref errorMsg));
            // Sending the command's log marks that command as done in the vault.
            Assert.Equal("done", (string)vault.State()["agent_commands"][0]["state"]);
            Assert.True(api.SendAgentConfigUpdateLogs(new List<APIAgentConfigUpdateLog> { new APIAgentConfigUpdateLog() { Agent_Id = api.AgentID.Value, Setting = "AgentMuted", Value = "false", Success = true } }, ref errorMsg));
            Assert.Equal("AgentMuted", (string)vault.State()["agent_config_logs"][0]["Setting"]);
        }

        [Fact]
        public void RotationsResetsAndTemporaryPasswords()
        {
            Authorize();
            // Only credential 1003 of the seed is due for rotation.
            Assert.Equal(new long[] { 1003 }, api.GetPasswordRotations().Results.Select(x => x.Id));

            List<APIResetPassword> resets = api.GetPasswordResetList();
            Assert.Equal("asmith", resets.Single().Username);
            resets[0].Password = "Temp-Pass-42";
            string errorMsg = null;

            Assert.True(api.SendTemporaryPasswords(resets, ref errorMsg), errorMsg);
            // Sending the temporary passwords empties the reset list and writes the password onto
            // credential 1004.
            Assert.Empty(api.GetPasswordResetList());
            Assert.Equal("Temp-Pass-42", (string)vault.Credential(1004)["password"]);
        }

        [Fact]
        public void DirectoryUsersAndOrganizationalUnitsAreSent()
        {
            TestHost.Prepare();
            Authorize();
            string errorMsg = null;

            List<WindowsUser> users = AuthenticationServices.GetAllUsersForDomain(AuthenticationServices.CurrentDomain, true);
            Assert.True(api.PopulateWindowsUserForClient("1", "101", false, users, ref errorMsg), errorMsg);
            // Every user sent is stored under client 101, and user names are stored with a domain
            // prefix, as the "\\jdoe" match shows.
            Assert.Equal(users.Count, vault.State()["windows_users"]["101"].Count());
            Assert.Contains(vault.State()["windows_users"]["101"], x => ((string)x["user_name"]).EndsWith("\\jdoe"));

            List<WindowsUser> locked = AuthenticationServices.GetUsersForDomain(AuthenticationServices.CurrentDomain, true, true);
            Assert.True(api.PopulateWindowsUserForClient("1", "101", true, locked, ref errorMsg), errorMsg);
            // With the locked flag true, the list goes to a separate locked_windows_users entry
            // instead of windows_users.
            Assert.Contains("asmith", vault.State()["locked_windows_users"]["101"].Select(x => ((string)x["user_name"]).Split('\\').Last()));

            Assert.True(api.SendOUStructure("101", ref errorMsg), errorMsg);
            // The OU structure is checked only for containing "Sales" somewhere in its JSON.
            Assert.Contains("Sales", vault.State()["ou_structures"]["101"].ToString());
        }

        [Fact]
        public void AgentLogsAreUploadedAsAZip()
        {
            Authorize();
            string logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            Directory.CreateDirectory(logs);
            // AppendAllText creates the log file if it is missing, so the folder always has one
            // entry to zip.
            File.AppendAllText(Path.Combine(logs, "garbevio.log"), "agent log line\n");

            Assert.True(api.UploadAgentFiles(101, false));

            byte[] zip = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(vault.StatePath), (string)vault.State()["uploads"][0]["file"]));
            // A zip file starts with the bytes "PK", and zip headers keep entry names
            // uncompressed, so the raw bytes can be searched for the name.
            Assert.StartsWith("PK", Encoding.ASCII.GetString(zip));
            // The log is stored in the archive under the name garbevio.log.current.log instead of
            // its own name.
            Assert.Contains("garbevio.log.current.log", Encoding.ASCII.GetString(zip));

            // The whole folder leaves out the keys file.
            Assert.True(APIDatastore.PersistNewAPIKeys(new APIKeys() { Client_Id = 101, Key = TestHost.Key, Secret = TestHost.Secret }));
            try
            {
                // The true flag uploads the whole program folder; the keys file written just above
                // must still be left out.
                Assert.True(api.UploadAgentFiles(101, true));
            }
            finally
            {
                APIDatastore.DeleteAPIKeyFile();
            }
            // uploads[1] is the second upload, the whole-folder one.
            using (var folder = new ZipFile(Path.Combine(Path.GetDirectoryName(vault.StatePath), (string)vault.State()["uploads"][1]["file"])))
            {
                string[] names = folder.Cast<ZipEntry>().Select(e => e.Name).ToArray();
                Assert.Contains("QuataTra.Client.dll", names);
                Assert.DoesNotContain("Api.nfo", names);
            }
        }

        [Fact]
        public void GetDataCentersListsTheVaultsDatacenters()
        {
            // The development host is this machine (stubs/start-host.sh); a vault is started there
            // unless the host's vault stand-in already answers on it.
            TestVault development = null;
            try
            {
                // Starting a vault on the development address throws when one already answers
                // there; the exception is swallowed and the running one is used.
                development = new TestVault("devserver.example:81");
            }
            catch (Exception) { }
            try
            {
                // GetDataCenters is static and needs no authorization; it must list exactly one
                // datacenter.
                Assert.Equal(new[] { "Local vault 127.0.0.1:8081" }, APIProvider.GetDataCenters().Select(d => d.Title + " " + d.Domain));
            }
            finally
            {
                development?.Dispose();
            }
        }

        [Fact]
        public void CheckAgentUpdateGivesTheZipOfANewerVersionOnly()
        {
            Authorize();

            Assert.EndsWith("/downloads/agent-9.1.0.0.zip", api.CheckAgentUpdate("1.2.0.0", false).URL);
            Assert.Null(api.CheckAgentUpdate("9.1.0.0", false).URL);
            // The second argument set to true makes the same version still give a URL.
            Assert.NotNull(api.CheckAgentUpdate("9.1.0.0", true).URL);
        }
    }
}
