/*
 * Declares the members for a directory account that the agent can read logon, lock and expiry
 * state from, and update through passwords, locking, account creation and service logon rights.
 * Nine of its fourteen methods take a ref string message parameter, some alongside a bool or
 * status return. Initialize receives the username, SecureString password and client domain.
 */
using System;
using System.Collections.Generic;
using System.Security;

namespace QuataTra.Common
{
    /// <summary>
    /// A directory account that the agent checks or updates: a Windows (AD or local) user or an
    /// Azure AD user.
    /// </summary>
    public interface IPelrevioUser
    {
        string PelrevioUsername { get; }
        string WindowsUsername { get; }
        string Domain { get; }
        bool IsAdmin { get; set; }
        SecureString Password { get; set; }
        bool IsAgentLogonAccount { get; }
        bool IsUserLockedOrDisabled { get; }
        bool IsDCAlive { get; }
        bool PasswordExpires { get; }
        DateTime? PasswordExpirationDate { get; }
        DateTime? AccountExpirationDate { get; }
        bool UserChangePasswordNextLogin { get; }

        void Initialize(string pelrevioUsername, SecureString password, string clientDomain);
        LogonAttemptStatus GetLogonResult(ref string errorMsg);
        bool SetCurrentPassword(ref string errorMsg);
        bool SetTemporaryPassword(SecureString newPassword, ref string errorMsg);
        bool SetNewPassword(SecureString newPassword, ref string errorMsg);
        /// <summary>
        /// One bool parameter chooses between locking and unlocking; UnlockAccount is the separate
        /// form with a void return and a ref message.
        /// </summary>
        bool LockOrUnlockAccount(bool unlock);
        void UnlockAccount(ref string errorMsg);
        bool CreateUserAccount(ref string errorMessage);
        bool ChangeServiceCredentials(string serviceName);
        bool CheckUserLogonAsAService();
        bool GrantUserLogOnAsAServicePermission(ref string errorMsg);
        WindowsUser GetWindowsUser();
        List<WindowsUser> GetAllUsers(string domain, ref string errorMsg, bool includeDisabled);
        /// <summary>
        /// This differs from GetAllUsers only by its lockedOnly flag and parameter order.
        /// </summary>
        List<WindowsUser> GetUsers(string domain, bool lockedOnly, ref string errorMsg, bool includeDisabled);
    }
}
