/*
 * Drives cloud user operations built by PelrevioUserFactory against the sample tenant kept in the
 * host state, which every test reseeds through TestHost.Prepare. The constructor also builds the
 * admin with its correct password. The last test builds one with a wrong password and expects
 * later changes to fail, so the most recent Admin call decides which admin credential user changes
 * go through. Outcomes are read back through Logon's sign-in status and through HostState.Read for
 * tenant fields such as MustChangePassword.
 */
using System;
using System.Linq;
using QuataTra.Common;
using QuataTra.Common.Encryption;
using WindowsHost;
using Xunit;

namespace QuataTra.Tests
{
    /// <summary>Azure AD users through the MSOnline cmdlets, on the sample tenant.</summary>
    public class PelrevioUserMSOLTests : IDisposable
    {
        private readonly PelrevioRegistry registry = new PelrevioRegistry();

        public PelrevioUserMSOLTests()
        {
            TestHost.Prepare();
            // Built only for its effect: later user changes go through the admin credential given
            // here.
            Admin("Cloud-Adm1n");
        }

        public void Dispose()
        {
            registry.Dispose();
        }

        /// <summary>
        /// Differs from User only in passing true as the fourth factory argument.
        /// </summary>
        private static IPelrevioUser Admin(string password)
        {
            return PelrevioUserFactory.GetPelrevioUser("admin@example.onmicrosoft.com", Secure.GetSecureString(password), null, true, true);
        }

        private static IPelrevioUser User(string upn, string password)
        {
            return PelrevioUserFactory.GetPelrevioUser(upn, Secure.GetSecureString(password), null, false, true);
        }

        /// <summary>
        /// errorMsg only satisfies the ref parameter; callers see just the status.
        /// </summary>
        private static LogonAttemptStatus Logon(string upn, string password)
        {
            string errorMsg = null;
            return User(upn, password).GetLogonResult(ref errorMsg);
        }

        [Theory]
        [InlineData("jdoe@example.com", "Cloud-User-1", LogonAttemptStatus.Success)]
        [InlineData("jdoe@example.com", "wrong", LogonAttemptStatus.PasswordMismatch)]
        [InlineData("blocked@example.com", "Cloud-User-2", LogonAttemptStatus.AccountLocked)]
        [InlineData("nobody@example.com", "Cloud-User-1", LogonAttemptStatus.UserNotExist)]
        public void GetLogonResult(string upn, string password, LogonAttemptStatus expected)
        {
            Assert.Equal(expected, Logon(upn, password));
        }

        [Fact]
        public void SetNewAndTemporaryPasswordChangeWhatSignInAccepts()
        {
            string errorMsg = null;
            // errorMsg is reused by both calls; only the returned booleans are checked.
            Assert.True(User("jdoe@example.com", "Cloud-User-1").SetNewPassword(Secure.GetSecureString("New-Pass-1"), ref errorMsg));
            Assert.Equal(LogonAttemptStatus.PasswordMismatch, Logon("jdoe@example.com", "Cloud-User-1"));
            Assert.Equal(LogonAttemptStatus.Success, Logon("jdoe@example.com", "New-Pass-1"));

            Assert.True(User("jdoe@example.com", "New-Pass-1").SetTemporaryPassword(Secure.GetSecureString("Temp-Pass-2"), ref errorMsg));
            Assert.Equal(LogonAttemptStatus.Success, Logon("jdoe@example.com", "Temp-Pass-2"));
            // A temporary password still signs in, but it flags the tenant user to change it.
            Assert.True(HostState.Read().Tenant.Users.Single(u => u.Upn == "jdoe@example.com").MustChangePassword);
        }

        [Fact]
        public void LockOrUnlockAccount()
        {
            var user = User("jdoe@example.com", "Cloud-User-1");

            // false locks and true unlocks; both calls return true on success, and after
            // unlocking, sign-in works again.
            Assert.True(user.LockOrUnlockAccount(false));
            Assert.True(user.IsUserLockedOrDisabled);
            Assert.True(user.LockOrUnlockAccount(true));
            Assert.Equal(LogonAttemptStatus.Success, Logon("jdoe@example.com", "Cloud-User-1"));
        }

        [Fact]
        public void PasswordExpirationDateComesFromTheTenantPolicy()
        {
            var user = User("jdoe@example.com", "Cloud-User-1");
            var lastChange = HostState.Read().Tenant.Users.Single(u => u.Upn == "jdoe@example.com").LastPasswordChangeTimestamp.Value;

            // Expiry is the last change time plus 90 days, for example a change on day 0 expires
            // on day 90. The admin account is expected to have no expiry.
            Assert.Equal(lastChange.AddDays(90), user.PasswordExpirationDate);
            Assert.True(user.PasswordExpires);
            Assert.False(Admin("Cloud-Adm1n").PasswordExpires);
        }

        [Fact]
        public void GetMSOLDomainsListsTheTenantDomains()
        {
            string errorMsg = null;
            var admin = (PelrevioUserMSOL)Admin("Cloud-Adm1n");
            // Order matters: the onmicrosoft domain comes before example.com.
            Assert.Equal(new[] { "example.onmicrosoft.com", "example.com" }, admin.GetMSOLDomains(ref errorMsg));
        }

        [Fact]
        public void CreateUserAccountOnceOnly()
        {
            string errorMsg = null;
            Assert.True(User("newbie@example.com", "x").CreateUserAccount(ref errorMsg));
            Assert.Equal("newbie@example.com", User("newbie@example.com", "x").GetWindowsUser().UserPrincipleName);

            Assert.False(User("newbie@example.com", "x").CreateUserAccount(ref errorMsg));
            // A second create for the same name fails, and so does a name under example.net, which
            // is not one of the tenant domains.
            Assert.False(User("newbie@example.net", "x").CreateUserAccount(ref errorMsg));
        }

        [Fact]
        public void GetUsersWhenTheAgentIsConfiguredForAzureAD()
        {
            string errorMsg = null;
            var user = User("jdoe@example.com", "Cloud-User-1");
            // CurrentMSOLDomain is static, so the example.com set below carries into later tests
            // in the same process. With it null, GetUsers returns an empty list.
            AuthenticationServices.CurrentMSOLDomain = null;
            Assert.Empty(user.GetUsers(null, false, ref errorMsg, true));

            AuthenticationServices.CurrentMSOLDomain = "example.com";
            var all = user.GetUsers(null, false, ref errorMsg, true);
            var locked = user.GetUsers(null, true, ref errorMsg, true);

            Assert.Equal(3, all.Count);
            Assert.Equal(new[] { "Company Administrator" }, all.Single(u => u.UserPrincipleName == "admin@example.onmicrosoft.com").Groups);
            Assert.Equal("blocked@example.com", locked.Single().UserPrincipleName);
        }

        [Fact]
        public void AWrongAdminPasswordLetsNoChangeThrough()
        {
            Admin("wrong");
            string errorMsg = null;

            Assert.False(User("jdoe@example.com", "Cloud-User-1").SetNewPassword(Secure.GetSecureString("New-Pass-1"), ref errorMsg));
            // The failure reaches the caller through errorMsg, and the user's old password still
            // signs in.
            Assert.Contains("Bad username or password", errorMsg);
            Assert.Equal(LogonAttemptStatus.Success, Logon("jdoe@example.com", "Cloud-User-1"));
        }
    }
}
