/*
 * Tests of the user-account layer that build users through the factory against the prepared host
 * state and check what the account reports: logon results, expiry, password setting, locking,
 * lookup by name or email, creation and listing. User and Logon build a new user object on each
 * call, so each assertion reads the account as earlier steps in the same test left it. Tests that
 * change shared static settings through reflection set them before building users, and one of them
 * restores its value afterwards.
 */
using System;
using System.Linq;
using System.Reflection;
using QuataTra.Common;
using QuataTra.Common.Encryption;
using Xunit;

namespace QuataTra.Tests
{
    public class WindowsUserTests
    {
        private const string Domain = "example.local";

        public WindowsUserTests()
        {
            // xUnit makes a new instance of the class for each test, so every test starts from the
            // host state prepared here.
            TestHost.Prepare();
        }

        private static IPelrevioUser User(string name, string password)
        {
            return PelrevioUserFactory.GetPelrevioUser(name, Secure.GetSecureString(password), Domain);
        }

        /// <summary>
        /// The error text is discarded; only the status returned for the account as it stands now
        /// is compared.
        /// </summary>
        private static LogonAttemptStatus Logon(string name, string password)
        {
            string error = null;
            return User(name, password).GetLogonResult(ref error);
        }

        [Fact]
        public void LogonResultFollowsTheAccount()
        {
            Assert.Equal(LogonAttemptStatus.Success, Logon("jdoe", "Winter-2024"));
            // The domain prefix and the bare name must lead to the same account.
            Assert.Equal(LogonAttemptStatus.Success, Logon(@"EXAMPLE\jdoe", "Winter-2024"));
            Assert.Equal(LogonAttemptStatus.PasswordMismatch, Logon("jdoe", "wrong"));
            Assert.Equal(LogonAttemptStatus.AccountLocked, Logon("asmith", "Locked-2024"));
            Assert.Equal(LogonAttemptStatus.AccountDisabled, Logon("bjones", "Disabled-2024"));
            Assert.Equal(LogonAttemptStatus.UserNotExist, Logon("nobody", "x"));
        }

        [Fact]
        public void ExpiryDates()
        {
            var jdoe = User("jdoe", "Winter-2024");
            Assert.True(jdoe.PasswordExpires);
            // Only the date parts are compared, so the check does not depend on the time of day
            // the test runs.
            Assert.Equal(DateTime.UtcNow.Date.AddDays(32), jdoe.PasswordExpirationDate.Value.Date);
            Assert.False(jdoe.UserChangePasswordNextLogin);
            // svcbackup's password has no expiration date, so the value is null.
            Assert.Null(User("svcbackup", "x").PasswordExpirationDate);
            Assert.True(User("cwhite", "x").AccountExpirationDate < DateTime.Now);
            Assert.True(User("dnew", "x").UserChangePasswordNextLogin);
        }

        [Fact]
        public void SetPasswordsChangeWhatTheNextLogonAccepts()
        {
            string error = null;
            // The steps depend on their order: each password set here is the one the following
            // logons are checked against.
            Assert.True(User("jdoe", "Winter-2024").SetNewPassword(Secure.GetSecureString("Spring-2025"), ref error));
            Assert.Equal(LogonAttemptStatus.PasswordMismatch, Logon("jdoe", "Winter-2024"));
            Assert.Equal(LogonAttemptStatus.Success, Logon("jdoe", "Spring-2025"));

            // SetCurrentPassword writes the password the user object was built with, here
            // Vault-Pass-1.
            Assert.True(User("jdoe", "Vault-Pass-1").SetCurrentPassword(ref error));
            Assert.Equal(LogonAttemptStatus.Success, Logon("jdoe", "Vault-Pass-1"));

            var temporary = User("jdoe", "Vault-Pass-1");
            // A temporary password sets change-at-next-logon, as a user built with that password
            // then reports.
            Assert.True(temporary.SetTemporaryPassword(Secure.GetSecureString("Temp-Pass-1"), ref error));
            Assert.True(User("jdoe", "Temp-Pass-1").UserChangePasswordNextLogin);

            // A password that never expires is made to expire too.
            Assert.True(User("svcbackup", "x").SetTemporaryPassword(Secure.GetSecureString("Temp-Pass-3"), ref error));
            Assert.True(User("svcbackup", "Temp-Pass-3").UserChangePasswordNextLogin);

            // Below the domain's minimum length the directory refuses the password.
            Assert.False(User("jdoe", "x").SetCurrentPassword(ref error));
            // A refused password leaves a message in error.
            Assert.NotEmpty(error);
        }

        [Fact]
        public void LockAndUnlock()
        {
            var jdoe = User("jdoe", "Winter-2024");
            // Passing false makes the next logon report a disabled account; passing true restores
            // normal logon.
            Assert.True(jdoe.LockOrUnlockAccount(false));
            Assert.Equal(LogonAttemptStatus.AccountDisabled, Logon("jdoe", "Winter-2024"));
            Assert.True(jdoe.IsUserLockedOrDisabled);
            Assert.True(jdoe.LockOrUnlockAccount(true));
            Assert.Equal(LogonAttemptStatus.Success, Logon("jdoe", "Winter-2024"));

            string error = null;
            // UnlockAccount's result is not checked; the following successful logon is the check.
            User("asmith", "Locked-2024").UnlockAccount(ref error);
            Assert.Equal(LogonAttemptStatus.Success, Logon("asmith", "Locked-2024"));
            // For an account that does not exist, the call only has to return without throwing.
            User("nobody", "x").UnlockAccount(ref error);
        }

        [Fact]
        public void ADomainInTheNameIsWhereTheUserIsFound()
        {
            // The fallback domain is taken from the first user, as the agent's first check sets it.
            typeof(PelrevioUserWindows).GetProperty("_AltDomain", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Building this first user after the reset sets the fallback domain.
            User("jdoe", "Winter-2024");
            string error = null;

            // The domain argument differs, but the EXAMPLE prefix decides where the user is found,
            // so the new password lands on jdoe, as the bare-name logon shows.
            var user = PelrevioUserFactory.GetPelrevioUser(@"EXAMPLE\jdoe", Secure.GetSecureString("Spring-2025"), "other.example");

            Assert.True(user.SetCurrentPassword(ref error), error);
            Assert.Equal(LogonAttemptStatus.Success, Logon("jdoe", "Spring-2025"));
        }

        [Fact]
        public void AnEmailOutsideADomainIsTheLocalAccountNamedByItsFirstFiveCharacters()
        {
            WindowsHost.HostState.Change(d =>
            {
                d.Machine.Users.Add(new WindowsHost.HostUser { Sam = "johnsonk", Password = "Local-User-2" });
                d.Machine.Users.Add(new WindowsHost.HostUser { Sam = "johns", Password = "Local-User-3" });
                d.Machine.Users.Add(new WindowsHost.HostUser { Sam = "ann", Password = "Local-User-4" });
            });
            // Forcing isADMember to false sends the lookups below down the local-account path; the
            // saved value is put back in finally.
            FieldInfo isADMember = typeof(AuthenticationServices).GetField("isADMember", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = isADMember.GetValue(null);
            isADMember.SetValue(null, false);
            try
            {
                // The local part johnsmith cut to five characters gives johns, which matches johns
                // rather than johnsonk.
                Assert.Equal("johns", User("johnsmith@outlook.com", "x").WindowsUsername);
                // The local part ann is shorter than five characters and is used whole.
                Assert.Equal("ann", User("ann@outlook.com", "x").WindowsUsername);
                Assert.Equal("ann", PelrevioUserFactory.GetPelrevioUser("ann", Secure.GetSecureString("x"), Domain, false, true).WindowsUsername);
            }
            finally
            {
                isADMember.SetValue(null, saved);
            }
        }

        [Fact]
        public void CreateUserAccount()
        {
            string error = null;
            var user = User("newhire", "Fresh-Pass-1");
            // Before creation the same credentials give UserNotExist; after CreateUserAccount they
            // succeed.
            Assert.Equal(LogonAttemptStatus.UserNotExist, user.GetLogonResult(ref error));
            Assert.True(user.CreateUserAccount(ref error));
            Assert.Equal(LogonAttemptStatus.Success, Logon("newhire", "Fresh-Pass-1"));
        }

        [Fact]
        public void GetUsersListsAllOrLockedOnly()
        {
            string error = null;
            var user = User("jdoe", "Winter-2024");
            // With false, the disabled account bjones is left out; with true it is listed.
            var enabled = user.GetAllUsers(Domain, ref error, false).Select(u => u.SAMAccountName).ToList();
            Assert.Contains("jdoe", enabled);
            Assert.DoesNotContain("bjones", enabled);
            Assert.Contains("bjones", user.GetAllUsers(Domain, ref error, true).Select(u => u.SAMAccountName));

            var jdoe = user.GetAllUsers(Domain, ref error, false).Single(u => u.SAMAccountName == "jdoe");
            // The organizational units come back in the order Sales, Staff.
            Assert.Equal(new[] { "Sales", "Staff" }, jdoe.OrganizationalUnits);
            Assert.Equal("jdoe@example.local", jdoe.Email);

            // GetUsers with true returns only asmith, the locked account.
            Assert.Equal(new[] { "asmith" }, user.GetUsers(Domain, true, ref error, false).Select(u => u.SAMAccountName));
        }

        [Fact]
        public void AnEscapedCommaStaysInTheOUName()
        {
            // The escaped comma in R\,D belongs to the name, so the unit must come back as R,D and
            // not as two units.
            WindowsHost.HostState.Change(d => d.Domain.Users.Single(u => u.Sam == "jdoe").OU = @"OU=R\,D,OU=Staff,DC=example,DC=local");
            string error = null;

            var jdoe = User("jdoe", "Winter-2024").GetAllUsers(Domain, ref error, false).Single(u => u.SAMAccountName == "jdoe");

            Assert.Equal(new[] { "R,D", "Staff" }, jdoe.OrganizationalUnits);
        }
    }
}
