/*
 * Exercises the shared client helpers against the host state that TestHost.Prepare sets up:
 * directory lookups, account creation and group changes through AuthenticationServices and
 * LogOnHelper, the OU tree, listing network computers, and resetting machine accounts. It also
 * covers command-line parsing, the registry values for agent role and installer version, deleting
 * the API key files, and the client-side encryptor. Within one authentication test the calls
 * change that state in sequence, so later assertions rely on earlier ones. CmdArgs and the
 * primary-agent setting are read in a separate csharp process, so the values come from that
 * process's command line and not from the test runner's.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using QuataTra.Client.Common;
using QuataTra.Common;
using QuataTra.Common.Encryption;
using Xunit;

namespace QuataTra.Tests
{
    public class AuthenticationServicesTests
    {
        /// <summary>
        /// Every lookup and change in this class passes this domain name.
        /// </summary>
        private const string Domain = "example.local";

        /// <summary>
        /// xUnit builds a new instance for each test, so Prepare runs before every test here and
        /// each one starts from the same prepared host state.
        /// </summary>
        public AuthenticationServicesTests()
        {
            TestHost.Prepare();
        }

        [Fact]
        public void FindsAndCreatesUsers()
        {
            Assert.True(AuthenticationServices.UserExists(Domain, "jdoe"));
            Assert.False(AuthenticationServices.UserExists(Domain, "nobody"));
            Assert.Null(AuthenticationServices.FindUser(Domain, "nobody"));
            Assert.Equal("jdoe", AuthenticationServices.FindUser(Domain, "jdoe").SamAccountName);

            var admin = AuthenticationServices.GetADUserByName("admin", Domain);
            Assert.Contains("Domain Admins", admin.Groups);
            Assert.Null(AuthenticationServices.GetADUserByName("nobody", Domain));

            // CreateUserAccount reports failure through the ref error argument as well as its
            // return value.
            string error = null;
            Assert.True(AuthenticationServices.CreateUserAccount(Domain, "svcagent", Secure.GetSecureString("Agent-Pass-1"), ref error));
            // The new account can log on straight away with the password it was created with.
            Assert.True(LogOnHelper.LogOn("svcagent", Secure.GetSecureString("Agent-Pass-1"), Domain));
            // A one-character password is refused, and the error text names the account that
            // failed.
            Assert.False(AuthenticationServices.CreateUserAccount(Domain, "svcshort", Secure.GetSecureString("x"), ref error));
            Assert.Contains("svcshort", error);

            // With false, the list holds the account just created but leaves out the other
            // ordinary user of the prepared domain.
            var users = AuthenticationServices.GetAllUsersForDomain(Domain, false).Select(u => u.SAMAccountName).ToList();
            Assert.Contains("svcagent", users);
            Assert.DoesNotContain("bjones", users);
        }

        [Fact]
        public void AdminChecksAndAdds()
        {
            Assert.True(AuthenticationServices.IsDomainAdmin(Domain, "admin"));
            Assert.False(AuthenticationServices.IsDomainAdmin(Domain, "jdoe"));
            Assert.True(AuthenticationServices.IsDomainGroupNameStandard(Domain));
            Assert.True(AuthenticationServices.IsAdminGroupNameStandard());

            var userType = new System.Collections.Generic.List<UserType>();
            // LogOn adds to the ref list the roles it finds; an ordinary user with the right
            // password gets NotAdmin as the only entry.
            LogOnHelper.LogOn("jdoe", Secure.GetSecureString("Winter-2024"), Domain, ref userType);
            Assert.Equal(new[] { UserType.NotAdmin }, userType.ToArray());

            string error = null;
            Assert.True(AuthenticationServices.AddUserToDomainAdmins("jdoe", Domain, ref error));
            Assert.True(AuthenticationServices.IsDomainAdmin(Domain, "jdoe"));
            Assert.True(AuthenticationServices.AddUserToLocalAdmins("bjones", Domain, ref error));

            // The list is cleared between calls so each assertion sees the entries of one logon
            // only.
            userType.Clear();
            // A wrong password yields NotExist as the single entry, the same as for an unknown
            // account.
            LogOnHelper.LogOn("jdoe", Secure.GetSecureString("wrong"), Domain, ref userType);
            Assert.Equal(new[] { UserType.NotExist }, userType.ToArray());
            userType.Clear();
            LogOnHelper.LogOn("jdoe", Secure.GetSecureString("Winter-2024"), Domain, ref userType);
            // Assert.Equal compares the arrays in order, so after the promotion the roles must
            // come as NotAdmin, then DomainAdmin, then RemoteAndLocalAdmin.
            Assert.Equal(new[] { UserType.NotAdmin, UserType.DomainAdmin, UserType.RemoteAndLocalAdmin }, userType.ToArray());
        }

        [Fact]
        public void OrganizationUnitTree()
        {
            // The root node holds the domain name; its children are the top-level OUs in a fixed
            // order, and GetNodeMatchingItem finds a nested node such as Staff by its item.
            var root = AuthenticationServices.GetAllOrganizationUnits();
            Assert.Equal(Domain, root.Item);
            Assert.Equal(new[] { "Domain Controllers", "Staff", "Service Accounts" }, root.Children.Select(c => c.Item));
            Assert.Equal(new[] { "Sales", "IT" }, root.GetNodeMatchingItem("Staff").Children.Select(c => c.Item));
        }

        [Fact]
        public void NetworkComputersAndMachineAccountReset()
        {
            // The result maps each computer name to its distinguished name and also lists the
            // machine running the test.
            var computers = new NetworkBrowser().GetNetworkComputersDN();
            Assert.Equal("CN=WS01,CN=Computers,DC=example,DC=local", computers["WS01"]);
            Assert.Contains(Environment.MachineName, computers.Keys);

            // After the reset, the host state is read back: DC1 keeps its stored machine password
            // while WS01 and WS02 get new ones.
            new DCHelper().ResetAllComputerMachineAccounts();
            var passwords = WindowsHost.HostState.Read().Domain.Computers.ToDictionary(c => c.Name, c => c.Password);
            Assert.Equal("dc1-machine-secret", passwords["DC1"]);
            Assert.NotEqual("ws01-machine-secret", passwords["WS01"]);
            Assert.NotEqual("ws02-machine-secret", passwords["WS02"]);
        }
    }

    public class CommonHelpersTests
    {
        /// <summary>What the expression gives in a program started with these command-line arguments.</summary>
        private static string Evaluate(string expression, string arguments)
        {
            // The child process references the assembly that holds CmdArgs, so the expression can
            // call into it directly.
            string common = typeof(CmdArgs).Assembly.Location;
            // -e evaluates the print statement, and everything after -- becomes the child
            // program's command-line arguments.
            var start = new ProcessStartInfo("csharp")
            {
                Arguments = $"-r:\"{common}\" -e \"print({expression});\" -- {arguments}",
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, which keeps the child
                // from blocking on a full output pipe.
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void CmdArgsFromTheCommandLine()
        {
            // With PASSPHRASE=phrase and an empty ORGKEY=, ORGKEY comes back as phrase;
            // EXTRACTFILEPATH=backups gets DEFAULT_FILENAME joined on; DOMAIN is not given, so it
            // is null and prints as none. The inner quotes are escaped twice, once for this C#
            // literal and once for the child's command line.
            Assert.Equal("phrase|" + Path.Combine("backups", CmdArgs.DEFAULT_FILENAME) + "|none",
                Evaluate("string.Join(\\\"|\\\", QuataTra.Common.CmdArgs.GetArgument(QuataTra.Common.CmdArgs.ArgKey.ORGKEY), QuataTra.Common.CmdArgs.GetArgument(QuataTra.Common.CmdArgs.ArgKey.EXTRACTFILEPATH), QuataTra.Common.CmdArgs.GetArgument(QuataTra.Common.CmdArgs.ArgKey.DOMAIN) ?? \\\"none\\\")",
                    "PASSPHRASE=phrase ORGKEY= EXTRACTFILEPATH=backups"));
        }

        [Fact]
        public void AnInstallIsSecondaryByItsArgumentUntilTheRegistrySays()
        {
            using (new PelrevioRegistry())
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Pelrevio"))
                {
                    // The value is removed (false means no error if it is absent) and flushed so
                    // the child process sees the key without it. ISPRIMARY=False then decides the
                    // result.
                    key.DeleteValue("IsPrimaryAgent", false);
                    key.Flush();
                }

                Assert.Equal("False", Evaluate("InterAgent.NetworkService.ServiceSettings.IsPrimaryAgent", "ISPRIMARY=False"));
            }
        }

        [Fact]
        public void DisplayVersionRoundTrip()
        {
            // The uninstall key path loses its HKEY_LOCAL_MACHINE prefix so it can be opened and
            // deleted relative to Registry.LocalMachine.
            string keyPath = (RegHelper.UNINSTALL_KEYPATH + "\\" + RegHelper.PELREVIO_PRODUCTCODE).Replace(Registry.LocalMachine + "\\", "");
            string before = RegHelper.GetDisplayVersion();
            try
            {
                RegHelper.UpdateInstallerDisplayVersion(new Version(9, 8, 7));
                Assert.Equal("9.8.7", RegHelper.GetDisplayVersion());
            }
            finally
            {
                // If no version existed before, the whole key is deleted; otherwise the earlier
                // value is written back, which requires it to parse as a Version.
                if (string.IsNullOrEmpty(before))
                    Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);
                else
                    RegHelper.UpdateInstallerDisplayVersion(new Version(before));
            }
        }

        [Fact]
        public void ResetAPIFilesDeletesTheKeyFiles()
        {
            // All three key files are created first, so the assertions show that ResetAPIFiles
            // removed each of them.
            foreach (var file in new[] { QuataTraServices.QuataTraAPIBaseFile, QuataTraServices.QuataTraAPIClientFile, QuataTraServices.QuataTraAPIOrgFile })
                File.WriteAllText(file, "keys");

            QuataTraServices.ResetAPIFiles();
            Assert.False(File.Exists(QuataTraServices.QuataTraAPIBaseFile));
            Assert.False(File.Exists(QuataTraServices.QuataTraAPIClientFile));
            Assert.False(File.Exists(QuataTraServices.QuataTraAPIOrgFile));
        }

        [Fact]
        public void ClientEncryptorRoundTrip()
        {
            var encryptor = new AESClientEncryptor();
            string encrypted = encryptor.Encrypt("s3cret value");
            Assert.NotEqual("s3cret value", encrypted);
            Assert.True(encryptor.IsEncrypted(encrypted));
            Assert.False(encryptor.IsEncrypted("s3cret value"));
            // Trailing NUL characters are trimmed before the comparison, since the decrypted text
            // may end with them.
            Assert.Equal("s3cret value", encryptor.Decrypt(encrypted).TrimEnd('\0'));
        }
    }
}
