/*
 * Wraps one Windows user account, either on an Active Directory domain or on the local machine,
 * behind IPelrevioUser: it checks logons, reads lock, disable and expiry state, changes passwords,
 * unlocks accounts, creates the account and lists a domain's users. Initialize resolves the domain
 * and Windows name from the login name, fills a static fallback domain, and caches the
 * UserPrincipal that most other members read, so it must run before them. Queries and writes go
 * through System.DirectoryServices.AccountManagement, with the WinNT ADSI provider for password
 * and account ages and LDAP binds for reachability and credential checks. Many lookups catch
 * failures and retry once against _AltDomain, stopping once the domain already equals it. Writes
 * instead fall back to the local machine context when the server is down.
 */
using QuataTra.Common.Encryption;
using QuataTra.Services.Base;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading.Tasks;

namespace QuataTra.Common
{
    /// <summary>
    /// Instance fields are filled by Initialize. _AltDomain is static, so the first instance to
    /// initialize computes it and every later instance in the process shares that value.
    /// </summary>
    public class PelrevioUserWindows : IPelrevioUser
    {
        /// <summary>
        /// Principal found by Initialize through FindUser. It is null when no account matched, and
        /// members reading it then return defaults such as null or false, or look the account up
        /// again.
        /// </summary>
        private UserPrincipal UserPrincipal { get; set; }

        /// <summary>
        /// Name used for every directory lookup. It is null if the Microsoft account mapping in
        /// Initialize found no local account.
        /// </summary>
        private string _WindowsUsername;
        /// <summary>
        /// Set from the login name in Initialize and then passed by ref to
        /// LogOnHelper.GetDomainFromUserName, which can rewrite it.
        /// </summary>
        private string _PelrevioUsername;
        /// <summary>
        /// Domain for lookups: a domain in the login name, otherwise the client domain, or the
        /// machine name for an email login on a machine outside a domain.
        /// </summary>
        private string _Domain { get; set; }
        /// <summary>
        /// Fallback target for the retry logic; each retrying method compares its domain with this
        /// value to stop after one retry.
        /// </summary>
        private static string _AltDomain { get; set; }
        private static bool _UseGroupPolicyPasswordExpire;

        public string PelrevioUsername
        {
            get
            {
                return this._PelrevioUsername;
            }
        }

        public string WindowsUsername
        {
            get
            {
                return this._WindowsUsername;
            }
        }

        public string Domain
        {
            get
            {
                return this._Domain;
            }
        }

        public bool IsAdmin { get; set; }

        /// <summary>
        /// Current password, converted with ReadSecureString before each directory call that needs
        /// it; the password setters replace it only after a change succeeds.
        /// </summary>
        public SecureString Password { get; set; }

        public static bool UseGroupPolicyPasswordExpire
        {
            get
            {
                // Read from app settings on every access. A missing key gives false; a value
                // bool.Parse can't read throws FormatException to the caller.
                return bool.Parse(ConfigurationManager.AppSettings["UseGroupPolicyPasswordExpire"] == null ? "false" : ConfigurationManager.AppSettings["UseGroupPolicyPasswordExpire"].ToString());
            }
        }

        /// <summary>
        /// If the account is the same as the account that the agent runs as, cannot perform lock or unlock
        /// </summary>
        public bool IsAgentLogonAccount
        {
            get
            {
                return UpdaterHelper.IsAgentLogonAccount(this.WindowsUsername);
            }
        }

        /// <summary>
        /// Is the user locked or disabled
        /// </summary>
        public bool IsUserLockedOrDisabled
        {
            get
            {
                // Does a fresh directory lookup on every read instead of using the cached
                // UserPrincipal.
                return this.GetIsUserLockedOrDisabled(this.Domain, this.WindowsUsername);
            }
        }

        /// <summary>
        /// Check if user's password has expired.
        /// </summary>
        public DateTime? PasswordExpirationDate
        {
            get
            {
                if (this.UserPrincipal == null)
                {
                    return this.GetPasswordExpirationDate(this.WindowsUsername, this.Domain);
                }
                else
                {
                    // The principal overload returns null for accounts flagged
                    // PasswordNeverExpires before any WinNT lookup is made.
                    return this.GetPasswordExpirationDate(this.UserPrincipal, this.Domain);
                }
            }
        }

        /// <summary>
        /// check is DC can be connected
        /// action:void
        /// </summary>
        public bool IsDCAlive
        {
            get
            {
                try
                {
                    // Off a domain there is no controller to reach, so the result is true without
                    // any network call; on a member, any failure creating or binding the
                    // connection yields false.
                    if (AuthenticationServices.IsADMember)
                    {
                        using (LdapConnection ldapConnection = new LdapConnection(this.Domain))
                        {
                            //The bind operation causes a network connection, authentication is done 
                            //using the current default credentials or anonymous if none are present.
                            ldapConnection.Bind();
                        }
                        return true;
                    }

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Check if user's password has expired.
        /// </summary>
        private DateTime? GetPasswordExpirationDate(UserPrincipal userPrincipal, string domain)
        {
            try
            {
                // Any exception, including one thrown by the WinNT lookup, is turned into null
                // here.
                return userPrincipal != null && userPrincipal.PasswordNeverExpires == false ? this.GetPasswordExpirationDate(userPrincipal.SamAccountName, domain) : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Check if user's password has expired.
        /// </summary>
        private DateTime? GetPasswordExpirationDate(string userId, string domainOrMachineName)
        {
            try
            {
                using (DirectoryEntry localDirectoryEntry = new DirectoryEntry("WinNT://" + domainOrMachineName + "/" + userId + ",user"))
                {
                    // All four conditions must hold or the result is null; a missing PasswordAge
                    // property means the entry has no password ageing data to use.
                    if (localDirectoryEntry != null &&
                        this.UserPrincipal != null &&
                        DirectoryEntry.Exists(localDirectoryEntry.Path) &&
                        localDirectoryEntry.Properties.Contains("PasswordAge"))
                    {
                        // The start date comes from the cached principal, not from the WinNT
                        // entry.
                        DateTime? passwordLastSet = UserPrincipal.LastPasswordSet;
                        //maximum password age, in seconds.
                        var maxPasswordAge = localDirectoryEntry.InvokeGet("MaxPasswordAge");
                        localDirectoryEntry.Close();
                        if (maxPasswordAge != null && passwordLastSet.HasValue)
                        {
                            // Seconds are converted to whole days with integer division: a
                            // MaxPasswordAge of 3,628,800 gives 42 days, and 3,700,000 also gives
                            // 42 because the partial day is dropped. The cast requires a boxed
                            // int; any other type throws into the catch below.
                            int numberOfDays = (int)maxPasswordAge / 3600 / 24;
                            return passwordLastSet.Value.AddDays(numberOfDays);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ordinal, case-sensitive comparison. A first failure retries on _AltDomain, and a
                // failure there matches and ends at null.
                if (domainOrMachineName != PelrevioUserWindows._AltDomain)
                {
                    return GetPasswordExpirationDate(userId, _AltDomain);
                }
            }
            return null;
        }

        /// <summary>
        /// Check if account has expired.
        /// </summary>
        public DateTime? AccountExpirationDate
        {
            get
            {
                return GetAccountExpirationDate(this.UserPrincipal, this.Domain);
            }
        }

        public bool PasswordExpires
        {
            get
            {
                // A missing principal is reported as a password that does not expire.
                return this.UserPrincipal != null && this.UserPrincipal.PasswordNeverExpires == false;
            }
        }

        /// <summary>
        /// Steps run in order: strip a domain from the login name, pick the domain, set the shared
        /// fallback once, derive the Windows name, store the password, then look up the principal.
        /// </summary>
        public void Initialize(string pelrevioUsername, SecureString password, string clientDomain)
        {
            _PelrevioUsername = pelrevioUsername;

            //Check and see if user logging in has domain name in username, which takes precedence over all.
            //Otherwise fall back.
            this._Domain = LogOnHelper.GetDomainFromUserName(ref _PelrevioUsername) ?? clientDomain;

            //Prepare alternative domain name if DC fails to connect
            if (PelrevioUserWindows._AltDomain == null)
            {
                // On a machine outside a domain, the fallback is the machine name, so retries go
                // to the local account database.
                if (AuthenticationServices.IsADMember)
                {
                    //If machine address and client domain is different
                    string domainName = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().Name.ToUpper();

                    // Case-insensitive match. When the client domain is the computer's own domain,
                    // such as "corp" against "CORP", the fallback is the process user's domain;
                    // otherwise it is the computer's domain.
                    if (string.Compare(clientDomain, domainName, true) == 0)
                        _AltDomain = Environment.UserDomainName;
                    else
                        _AltDomain = domainName;
                }
                else
                {
                    _AltDomain = Environment.MachineName;
                }
            }

            // Tests the parameter as passed in, before any rewrite by GetDomainFromUserName.
            // Outside a domain, an email-style login is mapped to a local account on this machine.
            if (!AuthenticationServices.IsADMember && pelrevioUsername.Contains("@"))
            {
                _Domain = Environment.MachineName;
                this._WindowsUsername = this.GetMicrosoftAccountFromEmail(pelrevioUsername);
            }
            else
            {
                // All other logins take the Windows name that LogOnHelper.GetUserName derives from
                // the possibly rewritten login name.
                this._WindowsUsername = LogOnHelper.GetUserName(this.PelrevioUsername);
            }

            this.Password = password;
            // The lookup uses the domain resolved above. FindUser falls back to _AltDomain if it fails.
            this.UserPrincipal = this.FindUser(this.Domain, this.WindowsUsername);
        }

        /// <summary>
        /// Tries the given domain, then _AltDomain once; the second call stops because its domain
        /// equals _AltDomain, compared without case. Failure on both is logged and returns null.
        /// </summary>
        public UserPrincipal FindUser(string domain, string userName)
        {
            try
            {
                // FindByIdentity returns null when no account matches, so callers must expect
                // null as well as the fallback result. The context stays open with the returned
                // principal, which later checks and changes go through.
                return UserPrincipal.FindByIdentity(this.GetPrincipalContext(domain), IdentityType.SamAccountName, userName);
            }
            catch (Exception)
            {
                if (string.Compare(domain, PelrevioUserWindows._AltDomain, true) != 0)
                {
                    return FindUser(_AltDomain, userName);
                }
                Logger.Current.InfoFormat("Cannot find user account {0} on domain {1} or {2}.", userName, domain, _AltDomain);
            }
            return null;
        }

        /// <summary>
        /// With unlock true, clears the lockout and enables the account; with false, only sets
        /// Enabled to false, which disables the account. Looks the account up again rather than
        /// using the cached principal, and a missing account throws inside and ends in the general
        /// catch with false.
        /// </summary>
        public bool LockOrUnlockAccount(bool unlock)
        {
            try
            {
                using (PrincipalContext principalContext = GetPrincipalContext(_Domain))
                {
                    using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, this.WindowsUsername))
                    {
                        if (unlock)
                        {
                            userPrincipal.UnlockAccount();
                        }

                        userPrincipal.Enabled = unlock; //you can set this to false to lock user 
                        userPrincipal.Save();
                    }
                }

                Logger.Current.InfoFormat("Succesfully unlocked account {0}.", this.WindowsUsername);
                return true;
            }
            catch (PrincipalServerDownException)
            {
                // When the directory server is unreachable, the same steps run against this
                // machine's local accounts with a default machine context.
                using (PrincipalContext principalContext = new PrincipalContext(ContextType.Machine))
                {
                    using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, this.WindowsUsername))
                    {
                        if (unlock)
                        {
                            userPrincipal.UnlockAccount();
                        }

                        userPrincipal.Enabled = unlock; //you can set this to false to lock user 
                        userPrincipal.Save();
                    }
                }

                Logger.Current.InfoFormat("Succesfully unlocked account {0}.", this.WindowsUsername);
                return true;
            }

            catch (Exception ex)
            {
                // Every other failure, including a null lookup result, is logged and reported as
                // false.
                Logger.Current.ErrorFormat("Unable to unlock account {0}. {1}", this.WindowsUsername, ex);
                return false;
            }
        }

        private string GetMicrosoftAccountFromEmail(string microsoftAccountEmail)
        {
            // The local account takes the first five characters of the email's name; an account named
            // exactly so comes before longer names that share them.
            string prefix = LogOnHelper.GetUserName(microsoftAccountEmail);
            // The prefix is at most five characters: a name of "jonathan" gives "jonat", while
            // "amy" stays "amy".
            prefix = prefix.Substring(0, Math.Min(5, prefix.Length));
            using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_UserAccount"))
            {
                using (System.Management.ManagementObjectCollection collection = searcher.Get())
                {
                    // Queries local WMI user accounts with SIDType 1 whose Name starts with the
                    // prefix. OrderBy on a bool puts false first, so with "jonat2" and "jonat"
                    // present, the exact "jonat" is returned.
                    var microsoftAccountObj = collection.Cast<System.Management.ManagementObject>()
                        .Where(u => (bool)u["LocalAccount"] && int.Parse(u["SIDType"].ToString()) == 1 &&
                        u["Name"].ToString().StartsWith(prefix)).OrderBy(u => u["Name"].ToString() != prefix).FirstOrDefault();

                    if (microsoftAccountObj != null)
                        return microsoftAccountObj["Name"].ToString();
                    // Null when nothing matches; Initialize then stores null as the Windows name.
                    return null;
                }
            }
        }

        /// <summary>
        /// Try to grant the logged on user credential for the service.
        /// </summary>
        public bool ChangeServiceCredentials(string serviceName)
        {
            // Uses the stored Password, so after SetNewPassword or SetTemporaryPassword the
            // service gets the new one.
            return QuataTra.Services.Base.ServiceHelper.ChangeServiceCredentials(serviceName, this.WindowsUsername, this.Password, Domain);
        }

        /// <summary>
        /// Checks the user has the logon as a service permission.
        /// </summary>
        /// <returns>true if the user has the permissions, false otherwise.</returns>
        public bool CheckUserLogonAsAService()
        {
            return ServiceHelper.CheckUserLogonAsAService(this.WindowsUsername, this.Domain);
        }

        /// <summary>
        /// Grants the logon as a service permissions to a specified user.
        /// </summary>
        /// <param name="errorMsg">Any error that occurred.</param>
        /// <returns>true if hte user is successfully granted permissions, false otherwise.</returns>
        public bool GrantUserLogOnAsAServicePermission(ref string errorMsg)
        {
            return ServiceHelper.GrantUserLogOnAsAServicePermission(this.WindowsUsername, this.Domain, ref errorMsg);
        }

        private bool GetIsUserLockedOrDisabled(string domain, string userName)
        {
            try
            {
                using (PrincipalContext principalContext = this.GetPrincipalContext(domain))
                {
                    using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, userName))
                    {
                        // Both helpers catch their own errors and return false, so a name that
                        // matches no account reports neither locked nor disabled rather than
                        // throwing.
                        return this.IsUserLocked(userPrincipal) || this.IsUserDisabled(userPrincipal);
                    }
                }
            }
            catch (Exception ex)
            {
                // Retries once on _AltDomain; a failure there is logged and gives false.
                if (string.Compare(domain, PelrevioUserWindows._AltDomain, true) != 0)
                    return GetIsUserLockedOrDisabled(_AltDomain, userName);

                Logger.Current.ErrorFormat("Unable to check if account is locked {0}. {1}", userName, ex);
            }
            return false;
        }

        private bool IsUserLocked(UserPrincipal user)
        {
            try
            {
                return user.IsAccountLockedOut();
            }
            catch (Exception ex)
            {
                // Only errors thrown by the lockout check land here, including the
                // NullReferenceException for a null principal.
                Logger.Current.ErrorFormat("Unable to check if account is locked {0}. {1}", user == null ? this.WindowsUsername : user.DisplayName, ex);
            }
            return false;
        }

        private bool IsUserDisabled(UserPrincipal user)
        {
            try
            {
                // A null Enabled value counts as disabled, because GetValueOrDefault yields false.
                return !user.Enabled.GetValueOrDefault();
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("Unable to check if account is disabled {0}. {1}", user == null ? this.WindowsUsername : user.DisplayName, ex);
            }
            return false;
        }

        private PrincipalContext GetPrincipalContext(string domain)
        {
            try
            {
                // Domain members get a domain context; other machines get a machine context, where
                // the argument is a machine name.
                return AuthenticationServices.IsADMember ? new PrincipalContext(ContextType.Domain, domain) : new PrincipalContext(ContextType.Machine, domain);
            }
            catch (Exception)
            {
                if (string.Compare(domain, PelrevioUserWindows._AltDomain, true) != 0)
                {
                    return GetPrincipalContext(_AltDomain);
                }

                // If even _AltDomain fails, the exception goes to the caller, and most callers
                // catch it themselves.
                throw;
            }
        }

        /// <summary>
        /// Check if account has expired.
        /// </summary>
        private DateTime? GetAccountExpirationDate(UserPrincipal userPrincipal, string domain)
        {
            try
            {
                if (userPrincipal != null)
                {
                    // A directory value on the principal wins and is converted with ToLocalTime;
                    // only when it is absent is the WinNT entry read, and that value is returned
                    // without conversion.
                    if (userPrincipal.AccountExpirationDate.HasValue)
                        return userPrincipal.AccountExpirationDate.Value.ToLocalTime();

                    return this.GetAccountExpirationDate(userPrincipal.SamAccountName, domain);
                }

                return null;
            }
            catch (Exception)
            {
                if (string.Compare(domain, PelrevioUserWindows._AltDomain, true) != 0)
                {
                    // The retry reuses the same principal and changes only the domain that the
                    // WinNT lookup uses.
                    return GetAccountExpirationDate(userPrincipal, _AltDomain);
                }
            }
            return null;
        }

        /// <summary>
        /// Checks the expiration date of the Windows account.
        /// </summary>
        /// <param name="userId">The user id.</param> 
        /// <param name="domainOrMachineName">Machine or domain to connect the WINNT provider to.</param>    
        /// <returns>DateTime value contain account expiration date</returns>
        private DateTime? GetAccountExpirationDate(string userId, string domainOrMachineName)
        {
            try
            {
                using (DirectoryEntry localDirectoryEntry = new DirectoryEntry("WinNT://" + domainOrMachineName + "/" + userId + ",user"))
                {
                    if (localDirectoryEntry != null &&
                        this.UserPrincipal != null &&
                        DirectoryEntry.Exists(localDirectoryEntry.Path) &&
                        localDirectoryEntry.Properties.Contains("AccountExpirationDate"))
                    {
                        object accountExpirationDate = localDirectoryEntry.InvokeGet("AccountExpirationDate");
                        localDirectoryEntry.Close();
                        // The cast requires a DateTime; any other type throws into the catch and
                        // triggers the _AltDomain retry.
                        return (DateTime)accountExpirationDate;
                    }
                }
            }
            catch (Exception)
            {
                // Ordinal, case-sensitive comparison, as in the password expiration overload.
                if (domainOrMachineName != PelrevioUserWindows._AltDomain)
                {
                    return GetAccountExpirationDate(userId, _AltDomain);
                }
            }
            return null;
        }

        public void UnlockAccount(ref string errorMsg)
        {
            Logger.Current.InfoFormat("Ensuring user: {0} is not locked.", this.WindowsUsername);
            // Uses the cached principal; errorMsg is set only when the unlock fails and is
            // otherwise left as the caller passed it.
            if (this.GetIsUserLockedOrDisabled(this.UserPrincipal))
            {
                Logger.Current.InfoFormat("User account {0} was locked.  Unlocking...", this.WindowsUsername);
                // The account is unlocked and enabled, even if it was only disabled.
                if (!this.LockOrUnlockAccount(true, this.UserPrincipal, this.WindowsUsername))
                    errorMsg = string.Format("Unable to unlock account {0}.", this.WindowsUsername);
            }
        }

        private bool GetIsUserLockedOrDisabled(UserPrincipal user)
        {
            return this.IsUserLocked(user) || this.IsUserDisabled(user);
        }

        /// <summary>
        /// Saves through the context of the principal passed in. On server-down it finds the
        /// account by name in the local machine context and repeats the change there.
        /// </summary>
        private bool LockOrUnlockAccount(bool unlock, UserPrincipal user, string userName)
        {
            try
            {
                if (unlock)
                {
                    user.UnlockAccount();
                }

                user.Enabled = unlock; //you can set this to false to lock user 
                user.Save();

                Logger.Current.InfoFormat("Succesfully unlocked account {0}.", user.SamAccountName);
                return true;
            }
            catch (PrincipalServerDownException)
            {
                using (PrincipalContext principalContext = new PrincipalContext(ContextType.Machine))
                {
                    using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, userName))
                    {
                        if (unlock)
                        {
                            userPrincipal.UnlockAccount();
                        }

                        userPrincipal.Enabled = unlock; //you can set this to false to lock user 
                        userPrincipal.Save();
                    }
                }

                Logger.Current.InfoFormat("Succesfully unlocked account {0}.", userName);
                return true;
            }

            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("Unable to unlock account {0}. {1}", userName, ex);
                return false;
            }
        }

        private bool IsPasswordExpired()
        {
            try
            {
                // Needs the cached principal for its SamAccountName; a null principal throws and
                // ends in false.
                using (DirectoryEntry localDirectoryEntry = new DirectoryEntry("WinNT://" + this._Domain + "/" + this.UserPrincipal.SamAccountName + ",user"))
                {
                    if (localDirectoryEntry.Properties.Contains("PasswordExpired"))
                    {
                        // The WinNT PasswordExpired value is an integer where any nonzero value
                        // means expired; a missing property gives false.
                        return (int)localDirectoryEntry.Properties["PasswordExpired"].Value != 0;
                    }
                }
                return false;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Check if user is changing password or if user's password has expired.
        /// </summary>
        public bool UserChangePasswordNextLogin
        {
            get
            {
                // True when either the password was never set and can expire, or the WinNT flag
                // reports it expired.
                return GetUserChangePasswordNextLogin(this.UserPrincipal) || IsPasswordExpired();
            }
        }

        private bool GetUserChangePasswordNextLogin(UserPrincipal user)
        {
            try
            {
                if (user == null) return false;

                // A null LastPasswordSet, which is how the directory reports a password that must
                // be changed at next logon, counts only when the password can expire.
                return !user.LastPasswordSet.HasValue && !user.PasswordNeverExpires;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Writes the stored Password back to the account, without the one-use expiry.
        /// </summary>
        public bool SetCurrentPassword(ref string errorMsg)
        {
            return this.SetPassword(this.WindowsUsername, this.Password, this.UserPrincipal, ref errorMsg);
        }

        public bool SetTemporaryPassword(SecureString newPassword, ref string errorMsg)
        {
            // Password is replaced only after the change succeeds; on failure the old value stays
            // and errorMsg holds the reason.
            if (this.SetPassword(this.WindowsUsername, newPassword, this.UserPrincipal, true, ref errorMsg))
            {
                this.Password = newPassword;
                return true;
            }
            return false;
        }

        public bool SetNewPassword(SecureString newPassword, ref string errorMsg)
        {
            //If setting a new password on an account, call Configure() after this to set its expiration!
            if (this.SetPassword(this.WindowsUsername, newPassword, this.UserPrincipal, ref errorMsg))
            {
                this.Password = newPassword;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Overloads are told apart by the third argument: a domain string looks the account up,
        /// while a UserPrincipal is changed directly.
        /// </summary>
        private bool SetPassword(string userName, SecureString password, string domain, ref string errorMsg)
        {
            return SetPassword(userName, password, domain, false, ref errorMsg);
        }

        private bool SetPassword(string userName, SecureString password, UserPrincipal user, ref string errorMsg)
        {
            return SetPassword(userName, password, user, false, ref errorMsg);
        }

        /// <summary>
        /// Sets the password for a user and domain specified.
        /// </summary>
        /// <param name="userName">The username.</param>
        /// <param name="password">The password to use.</param>
        /// <param name="domain">The domain on which to perform the set password on.</param>
        /// <param name="oneUsePassword">indicates true if the password should be marked to expire after the first time it is used.</param>
        /// <param name="errorMsg">Error found in setting the password.</param>
        /// <returns>true if the password was set successfully, false otherwise.</returns>
        private bool SetPassword(string userName, SecureString password, string domain, bool oneUsePassword, ref string errorMsg)
        {
            try
            {
                try
                {
                    // GetPrincipalContext already retries on _AltDomain, so this catch sees only
                    // server-down errors raised afterwards.
                    using (PrincipalContext principalContext = GetPrincipalContext(domain))
                    {
                        using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, userName))
                        {
                            // When oneUsePassword is false, the new password is set and nothing
                            // else on the account changes.
                            userPrincipal.SetPassword(password.ReadSecureString());

                            if (oneUsePassword)
                            {
                                var dummy = userPrincipal.PasswordNeverExpires;
                                userPrincipal.PasswordNeverExpires = false;
                                userPrincipal.ExpirePasswordNow();
                                userPrincipal.Save();
                            }
                        }
                    }
                    return true;
                }
                catch (PrincipalServerDownException)
                {
                    // Server-down fallback to the local machine, repeating the same steps.
                    using (PrincipalContext principalContext = new PrincipalContext(ContextType.Machine))
                    {
                        using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, userName))
                        {
                            userPrincipal.SetPassword(password.ReadSecureString());

                            if (oneUsePassword)
                            {
                                var dummy = userPrincipal.PasswordNeverExpires;
                                userPrincipal.PasswordNeverExpires = false;
                                userPrincipal.ExpirePasswordNow();
                                userPrincipal.Save();
                            }
                        }
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("Unable to set password for user {0}. {1}", userName, ex);
                // errorMsg gets only the exception message, while the log keeps the full
                // exception.
                errorMsg = ex.Message;
                return false;
            }
        }

        private bool SetPassword(string userName, SecureString password, UserPrincipal user, bool oneUsePassword, ref string errorMsg)
        {
            try
            {
                try
                {
                    // Works on the cached principal; if it is null, the NullReferenceException
                    // reaches the outer catch and the result is false with its message.
                    user.SetPassword(password.ReadSecureString());

                    if (oneUsePassword)
                    {
                        // As in the overload taking a domain: ExpirePasswordNow has no effect on an
                        // account whose password never expires.
                        var dummy = user.PasswordNeverExpires;
                        user.PasswordNeverExpires = false;
                        user.ExpirePasswordNow();
                        user.Save();
                    }
                    return true;
                }
                catch (PrincipalServerDownException)
                {
                    // Server-down fallback: the account is found again by name in the local
                    // machine context.
                    using (PrincipalContext principalContext = new PrincipalContext(ContextType.Machine))
                    {
                        using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, userName))
                        {
                            userPrincipal.SetPassword(password.ReadSecureString());

                            if (oneUsePassword)
                            {
                                var dummy = userPrincipal.PasswordNeverExpires;
                                userPrincipal.PasswordNeverExpires = false;
                                userPrincipal.ExpirePasswordNow();
                                userPrincipal.Save();
                            }
                        }
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("Unable to set password for user {0}. {1}", userName, ex);
                errorMsg = ex.Message;
                return false;
            }
        }

        public LogonAttemptStatus GetLogonResult(ref string errorMsg)
        {
            // Passes the cached principal; if it is null, DomainAuthentication looks the user up
            // again.
            return DomainAuthentication(this.WindowsUsername, this.Password, this.Domain, this.UserPrincipal, ref errorMsg);
        }

        /// <summary>
        /// Checks in this order: account exists, disabled, locked, then credentials. A disabled
        /// account is reported before a locked one, and neither reaches the credential check.
        /// </summary>
        private LogonAttemptStatus DomainAuthentication(string userName, SecureString password, string domain, UserPrincipal user, ref string errorMsg)
        {
            try
            {
                if (user == null)
                {
                    user = this.FindUser(domain, userName);
                }

                if (user == null)
                {
                    return LogonAttemptStatus.UserNotExist;
                }

                // Both helpers return false on errors, so a failed state check lets the logon
                // continue to the credential check.
                bool locked = this.IsUserLocked(user);
                bool disabled = this.IsUserDisabled(user);

                if (disabled)
                {
                    return LogonAttemptStatus.AccountDisabled;
                }

                if (locked)
                {
                    return LogonAttemptStatus.AccountLocked;
                }

                try
                {
                    // A true result here means the credentials were accepted, either by the
                    // principal context or by an LDAP bind.
                    bool authenticated = AuthenticateUser(domain, userName, password);

                    if (authenticated && this.GetIsUserLockedOrDisabled(user))
                    {
                        // unlock the account
                        this.LockOrUnlockAccount(true, user, userName);
                    }

                    if (authenticated)
                    {
                        return LogonAttemptStatus.Success;
                    }

                    if (disabled)
                    {
                        return LogonAttemptStatus.AccountDisabled;
                    }

                    if (locked)
                    {
                        return LogonAttemptStatus.AccountLocked;
                    }

                    return LogonAttemptStatus.PasswordMismatch;
                }
                catch (PrincipalServerDownException ex)
                {
                    // A server-down error during the credential check is reported as
                    // GeneralFailure, not as a wrong password.
                    Logger.Current.Error(string.Format("Error encountered with User {0} and domain {1}", userName, domain), ex);
                    return LogonAttemptStatus.GeneralFailure;
                }
            }
            catch (Exception ex)
            {
                // Covers errors outside the credential check, and any exception AuthenticateUser
                // rethrows.
                Logger.Current.Error(string.Format("Error encountered with authenticating user {0} in domain {1}", userName, domain), ex);
                return LogonAttemptStatus.GeneralFailure;
            }
        }

        /// <summary>
        /// Uses AuthenticationServices.GetPrincipalContext, not this class's helper, so this first
        /// attempt has no _AltDomain retry of its own.
        /// </summary>
        private bool AuthenticateUser(string domain, string userName, SecureString password)
        {
            try
            {
                using (PrincipalContext principalContext = AuthenticationServices.GetPrincipalContext(domain))
                {
                    return principalContext.ValidateCredentials(userName, password.ReadSecureString());
                }
            }
            catch (Exception ex)
            {
                // This is case when Local machine is not joined to domain & attempting to connect domain
                if ((ex is DirectoryOperationException) || (ex is System.IO.FileNotFoundException))
                {
                    try
                    {
                        // The fallback treats a successful LDAP bind with these credentials as a
                        // valid logon; Bind throws LdapException when it is refused.
                        using (LdapConnection ldapConnection = new LdapConnection(domain))
                        {
                            NetworkCredential networkCredential = new NetworkCredential(userName, password, domain);
                            //this is throwing an error -> you need this so that the password is not sent as plaintext over the network. more reading: http://serverfault.com/questions/646900/ldaps-unable-to-establish-connection-to-port-636-while-port-389-is-java-syste
                            ldapConnection.SessionOptions.SecureSocketLayer = true; //it defaults to SecureSocketLayer = false
                            ldapConnection.AuthType = AuthType.Negotiate;
                            ldapConnection.Bind(networkCredential);
                        }

                        return true;
                    }
                    catch (LdapException eLdap)
                    {
                        // Any bind failure on the first domain is answered by the result from
                        // _AltDomain; once the domain is _AltDomain, every bind failure gives
                        // false.
                        if (string.Compare(domain, PelrevioUserWindows._AltDomain, true) != 0)
                        {
                            //Here we are just checking for alternative domain, but even if its just a check we need to return
                            //the result of the check from the alternative domain.
                            return this.AuthenticateUser(_AltDomain, userName, password);
                        }

                        if (eLdap.ErrorCode.Equals(49))
                        {
                            //Wrong username or password.
                            return false;
                        }

                        return false;
                    }
                }

                // Exceptions other than the two types above are rethrown, and DomainAuthentication
                // maps them to GeneralFailure.
                throw;
            }
        }

        //Setup user account
        /// <summary>
        /// Creates a user account with the logged in username and password that were set up initially.
        /// </summary>
        /// <param name="errorMessage">output variable containing the errors that occured when creating the account.</param>
        /// <returns>true if the account was created successfully, false otherwise.</returns>
        public bool CreateUserAccount(ref string errorMessage)
        {
            // An account that already exists counts as success and is left unchanged. Only
            // SystemException is caught, and errorMessage is set only on failure.
            try
            {
                //Create new account
                if (!this.UserExists(this.Domain, this.WindowsUsername))
                {
                    // New accounts are enabled, never expire their password, and use the stored
                    // Password.
                    using (PrincipalContext principalContext = GetPrincipalContext(this.Domain))
                    {
                        using (UserPrincipal userPrincipal = new UserPrincipal(principalContext))
                        {
                            userPrincipal.SamAccountName = this.WindowsUsername;
                            userPrincipal.SetPassword(this.Password.ReadSecureString());
                            userPrincipal.Enabled = true;
                            userPrincipal.PasswordNeverExpires = true;
                            userPrincipal.Description = "Pelrevio Service Account";
                            userPrincipal.Save();
                        }
                    }
                }
            }
            catch (SystemException e)
            {
                errorMessage = string.Format("Unable to create user account {0} in {1}. {2}", this.WindowsUsername, this.Domain, e.Message);
                Logger.Current.ErrorFormat(errorMessage);
                return false;
            }
            return true;
        }

        private bool UserExists(string domain, string userName)
        {
            try
            {
                // Retries once on _AltDomain; if that also throws, the account is treated as
                // absent.
                using (PrincipalContext principalContext = GetPrincipalContext(domain))
                {
                    using (UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, userName))
                    {
                        return userPrincipal != null;
                    }
                }
            }
            catch (Exception)
            {
                if (string.Compare(domain, PelrevioUserWindows._AltDomain, true) != 0)
                {
                    return UserExists(_AltDomain, userName);
                }

                Logger.Current.InfoFormat("Cannot find user account {0} on domain.", userName, domain);

                return false;
            }
        }

        public WindowsUser GetWindowsUser()
        {
            // The cached principal is passed as is and may be null.
            return new WindowsUser(this.UserPrincipal, this.Domain);
        }

        public List<WindowsUser> GetAllUsers(string domain, ref string errorMsg, bool includeDisabled)
        {
            // Same search without the locked filter; includeDisabled still decides whether
            // disabled accounts are kept.
            return GetUsers(domain, false, ref errorMsg, includeDisabled);
        }

        /// <summary>
        /// Lists every user principal in the domain's context, handling up to 20 at once, so the
        /// list order varies between calls. A context failure propagates to the caller without
        /// touching errorMsg, while a failure on one user is logged and that user is skipped.
        /// </summary>
        public List<WindowsUser> GetUsers(string domain, bool lockedOnly, ref string errorMsg, bool includeDisabled)
        {
            List<WindowsUser> userList = new List<WindowsUser>();
            using (PrincipalContext principalContext = this.GetPrincipalContext(domain))
            {
                using (PrincipalSearcher principalSearcher = new PrincipalSearcher(new UserPrincipal(principalContext)))
                {
                    var results = principalSearcher.FindAll();

                    var enumerator = results.GetEnumerator();

                    // Enumerate through each user querying selected data items
                    Parallel.ForEach(results, new ParallelOptions { MaxDegreeOfParallelism = 20 }, aPrincipal =>
                    {
                        try
                        {
                            using (var de = aPrincipal.GetUnderlyingObject() as DirectoryEntry)
                            {
                                // Only objects whose type is exactly UserPrincipal get a
                                // principal; others get null, which excludes them in locked-only
                                // mode.
                                using (var userPrin = typeof(UserPrincipal) == aPrincipal.GetType() ? (UserPrincipal)aPrincipal : null)
                                {
                                    var wUser = WindowsUser.Create(de, userPrin, domain, false);

                                    if (lockedOnly)
                                    {
                                        // Locked-only mode keeps accounts that are locked out, and
                                        // enabled unless includeDisabled is set.
                                        if (userPrin != null && userPrin.IsAccountLockedOut() && (wUser.IsEnabled || includeDisabled))
                                        {
                                            // List<T> is not thread-safe, so adds from the
                                            // parallel workers are serialized on the list itself.
                                            lock (userList)
                                            {
                                                userList.Add(wUser);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (wUser.IsEnabled || includeDisabled)
                                        {
                                            lock (userList)
                                            {
                                                userList.Add(wUser);
                                            }
                                        }
                                    }

                                    de.Close();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Current.ErrorFormat("Error adding AD user {0} to Export List. {1}", aPrincipal.SamAccountName, ex);
                        }
                    });

                    enumerator.MoveNext();
                    enumerator.Dispose();
                    results.Dispose();
                }
            }
            // Empty when the search matched no user or every user was filtered out or failed.
            return userList;
        }
    }
}
