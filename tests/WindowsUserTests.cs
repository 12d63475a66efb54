using System;
using System.Linq;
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
            TestHost.Prepare();
        }

        private static IPelrevioUser User(string name, string password)
        {
            return PelrevioUserFactory.GetPelrevioUser(name, Secure.GetSecureString(password), Domain);
        }

        private static LogonAttemptStatus Logon(string name, string password)
        {
            string error = null;
            return User(name, password).GetLogonResult(ref error);
        }

        [Fact]
        public void LogonResultFollowsTheAccount()
        {
            Assert.Equal(LogonAttemptStatus.Success, Logon("jdoe", "Winter-2024"));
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
            Assert.Equal(DateTime.UtcNow.Date.AddDays(32), jdoe.PasswordExpirationDate.Value.Date);
            Assert.False(jdoe.UserChangePasswordNextLogin);
            Assert.Null(User("svcbackup", "x").PasswordExpirationDate);
            Assert.True(User("cwhite", "x").AccountExpirationDate < DateTime.Now);
            Assert.True(User("dnew", "x").UserChangePasswordNextLogin);
        }

        [Fact]
        public void SetPasswordsChangeWhatTheNextLogonAccepts()
        {
            string error = null;
            Assert.True(User("jdoe", "Winter-2024").SetNewPassword(Secure.GetSecureString("Spring-2025"), ref error));
            Assert.Equal(LogonAttemptStatus.PasswordMismatch, Logon("jdoe", "Winter-2024"));
            Assert.Equal(LogonAttemptStatus.Success, Logon("jdoe", "Spring-2025"));

            Assert.True(User("jdoe", "Vault-Pass-1").SetCurrentPassword(ref error));
            Assert.Equal(LogonAttemptStatus.Success, Logon("jdoe", "Vault-Pass-1"));

            var temporary = User("jdoe", "Vault-Pass-1");
            Assert.True(temporary.SetTemporaryPassword(Secure.GetSecureString("Temp-Pass-1"), ref error));
            Assert.True(User("jdoe", "Temp-Pass-1").UserChangePasswordNextLogin);

            // Below the domain's minimum length the directory refuses the password.
            Assert.False(User("jdoe", "x").SetCurrentPassword(ref error));
            Assert.NotEmpty(error);
        }

        [Fact]
        public void LockAndUnlock()
        {
            var jdoe = User("jdoe", "Winter-2024");
            Assert.True(jdoe.LockOrUnlockAccount(false));
            Assert.Equal(LogonAttemptStatus.AccountDisabled, Logon("jdoe", "Winter-2024"));
            Assert.True(jdoe.IsUserLockedOrDisabled);
            Assert.True(jdoe.LockOrUnlockAccount(true));
            Assert.Equal(LogonAttemptStatus.Success, Logon("jdoe", "Winter-2024"));

            string error = null;
            User("asmith", "Locked-2024").UnlockAccount(ref error);
            Assert.Equal(LogonAttemptStatus.Success, Logon("asmith", "Locked-2024"));
        }

        [Fact]
        public void CreateUserAccount()
        {
            string error = null;
            var user = User("newhire", "Fresh-Pass-1");
            Assert.Equal(LogonAttemptStatus.UserNotExist, user.GetLogonResult(ref error));
            Assert.True(user.CreateUserAccount(ref error));
            Assert.Equal(LogonAttemptStatus.Success, Logon("newhire", "Fresh-Pass-1"));
        }

        [Fact]
        public void GetUsersListsAllOrLockedOnly()
        {
            string error = null;
            var user = User("jdoe", "Winter-2024");
            var enabled = user.GetAllUsers(Domain, ref error, false).Select(u => u.SAMAccountName).ToList();
            Assert.Contains("jdoe", enabled);
            Assert.DoesNotContain("bjones", enabled);
            Assert.Contains("bjones", user.GetAllUsers(Domain, ref error, true).Select(u => u.SAMAccountName));

            var jdoe = user.GetAllUsers(Domain, ref error, false).Single(u => u.SAMAccountName == "jdoe");
            Assert.Equal(new[] { "Sales", "Staff" }, jdoe.OrganizationalUnits);
            Assert.Equal("jdoe@example.local", jdoe.Email);

            Assert.Equal(new[] { "asmith" }, user.GetUsers(Domain, true, ref error, false).Select(u => u.SAMAccountName));
        }

        [Fact]
        public void AnEscapedCommaStaysInTheOUName()
        {
            WindowsHost.HostState.Change(d => d.Domain.Users.Single(u => u.Sam == "jdoe").OU = @"OU=R\,D,OU=Staff,DC=example,DC=local");
            string error = null;

            var jdoe = User("jdoe", "Winter-2024").GetAllUsers(Domain, ref error, false).Single(u => u.SAMAccountName == "jdoe");

            Assert.Equal(new[] { "R,D", "Staff" }, jdoe.OrganizationalUnits);
        }
    }
}
