using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security;
using QuataTra.Common.Encryption;

namespace QuataTra.Common
{
    public static class LogOnHelper
    {
        /// <summary>
        /// The result of the last logon check.
        /// </summary>
        public static LogonAttemptStatus LastErrorResult { get; private set; }

        /// <summary>
        /// Only this method and LogOn write the status, and it is static, so one caller's LogOn
        /// overwrites another's result.
        /// </summary>
        public static void Clear()
        {
            LastErrorResult = LogonAttemptStatus.Success;
        }

        /// <summary>
        /// Takes the domain out of "DOMAIN\user" or "user@domain", leaving the user name; null when
        /// the name carries none.
        /// </summary>
        public static string GetDomainFromUserName(ref string userName)
        {
            if (string.IsNullOrEmpty(userName))
                return null;

            int slash = userName.IndexOf('\\');
            if (slash >= 0)
            {
                string domain = userName.Substring(0, slash);
                userName = userName.Substring(slash + 1);
                return domain;
            }

            int at = userName.LastIndexOf('@');
            if (at >= 0)
            {
                string domain = userName.Substring(at + 1);
                userName = userName.Substring(0, at);
                return domain;
            }

            return null;
        }

        public static string GetUserName(string userName)
        {
            // The ref call changes only this parameter's copy, so the caller's string stays as it
            // was.
            GetDomainFromUserName(ref userName);
            return userName;
        }

        public static bool LogOn(string userName, SecureString password, string domain)
        {
            string name = userName;
            // A domain written in the name wins over the argument. For example, ("CORP\ann", pwd,
            // "OTHER") checks "ann" against CORP.
            domain = GetDomainFromUserName(ref name) ?? domain ?? AuthenticationServices.CurrentDomain;
            try
            {
                using (PrincipalContext context = AuthenticationServices.GetPrincipalContext(domain))
                {
                    // Looking the account up first makes a missing user give UserNotExist instead
                    // of PasswordMismatch. ValidateCredentials then receives the password as a
                    // plain managed string.
                    if (UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, name) == null)
                        LastErrorResult = LogonAttemptStatus.UserNotExist;
                    else if (!context.ValidateCredentials(name, password.ReadSecureString()))
                        LastErrorResult = LogonAttemptStatus.PasswordMismatch;
                    else
                        LastErrorResult = LogonAttemptStatus.Success;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as an unreachable domain, is logged with its message only
                // and recorded as GeneralFailure.
                Logger.Current.ErrorFormat("Unable to log on user {0} to {1}. {2}", name, domain, ex.Message);
                LastErrorResult = LogonAttemptStatus.GeneralFailure;
            }

            return LastErrorResult == LogonAttemptStatus.Success;
        }

        public static bool LogOn(string userName, SecureString password, ref List<UserType> userType)
        {
            // A null domain leaves the choice to the name or to
            // AuthenticationServices.CurrentDomain in the overload below.
            return LogOn(userName, password, null, ref userType);
        }

        /// <summary>
        /// Logs the user on and fills userType: NotExist when that fails, else NotAdmin plus
        /// DomainAdmin and RemoteAndLocalAdmin for the rights the account holds.
        /// </summary>
        public static bool LogOn(string userName, SecureString password, string domain, ref List<UserType> userType)
        {
            string name = userName;
            // The name is stripped here, so the inner LogOn finds no embedded domain and uses
            // exactly this resolved domain.
            domain = GetDomainFromUserName(ref name) ?? domain ?? AuthenticationServices.CurrentDomain;
            if (!LogOn(name, password, domain))
            {
                // The list is only appended to and never cleared, so it must not be null, and a
                // reused list keeps its earlier entries.
                userType.Add(UserType.NotExist);
                return false;
            }

            userType.Add(UserType.NotAdmin);
            bool domainAdmin = AuthenticationServices.IsDomainAdmin(domain, name);
            if (domainAdmin)
                userType.Add(UserType.DomainAdmin);

            // A domain admin gets RemoteAndLocalAdmin without the local lookup; any other account
            // needs membership in this machine's Administrators group.
            if (domainAdmin || IsLocalAdmin(name))
                userType.Add(UserType.RemoteAndLocalAdmin);

            return true;
        }

        private static bool IsLocalAdmin(string userName)
        {
            try
            {
                using (var machineContext = new PrincipalContext(ContextType.Machine))
                using (var adminGroup = GroupPrincipal.FindByIdentity(machineContext, "Administrators"))
                {
                    // Members lists direct members only, and only the SAM name is compared,
                    // case-insensitively, without regard to the member's domain.
                    return adminGroup != null && adminGroup.Members.Any(m => string.Equals(m.SamAccountName, userName, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception)
            {
                // Any lookup failure counts as not being a local admin rather than failing the
                // logon.
                return false;
            }
        }
    }
}
