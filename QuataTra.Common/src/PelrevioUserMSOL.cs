/*
 * Handles one user whose account lives in a Microsoft Online tenant, doing account work by running
 * MSOL PowerShell cmdlets. Initialize must run first: it works out the domain and Windows user
 * name from the login name and, for an admin instance, stores the credentials in static fields
 * that every admin cmdlet call then connects with. Password changes, lock state, expiry and user
 * and group listings each build one cmdlet and hand it to MSOLExecuteCommand, which connects with
 * Connect-MsolService before running it and reports failure only through the errorMsg text it
 * appends to. Service-logon methods pass the Windows user name and domain on to ServiceHelper.
 */
using QuataTra.Common.Encryption;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security;
using System.Security.Cryptography;
using System.Text;
namespace QuataTra.Common
{
    /// <summary>
    /// The admin name and password are static, so all instances share them, and whichever admin
    /// instance last initialized or changed its password sets them.
    /// </summary>
    public class PelrevioUserMSOL : IPelrevioUser
    {
        /// <summary>
        /// The Pelrevio Username being used to connect 
        /// </summary>
        public string PelrevioUsername
        {
            get
            {
                return _PelrevioUsername;
            }
        }

        /// <summary>
        /// _PelrevioUsername can be rewritten through the ref call in Initialize, while
        /// _MSOLUserName keeps the login name exactly as passed; the AzureUsername getter may also
        /// write _WindowsUsername.
        /// </summary>
        private string _Domain, _WindowsUsername, _PelrevioUsername, _MSOLUserName;

        /// <summary>
        /// Every admin cmdlet connects with these two values; they stay null until an instance with
        /// IsAdmin set to true is initialized or changes its password.
        /// </summary>
        private static string _MSOLAdminUserName;
        private static SecureString _MSOLAdminUserPassword;

        /// <summary>
        /// The Windows User Name
        /// </summary>
        public string WindowsUsername
        {
            get
            {
                return _WindowsUsername;
            }
        }

        /// <summary>
        /// Domain that the current user is belongs to
        /// </summary>
        public string Domain
        {
            get
            {
                return _Domain;
            }
        }

        /// <summary>
        /// Is User Admin
        /// </summary>
        public bool IsAdmin { get; set; }

        /// <summary>
        /// User's current password
        /// </summary>
        public SecureString Password { get; set; }

        public static string MSOLAdminUserName
        {
            get
            {
                return _MSOLAdminUserName;
            }
        }

        public static SecureString MSOLAdminUserPassword
        {
            get
            {
                return _MSOLAdminUserPassword;
            }
        }

        /// <summary>
        /// IsAdmin is read in here, so it must be set before this call.
        /// </summary>
        public void Initialize(string pelrevioUsername, SecureString password, string clientDomain)
        {
            this._PelrevioUsername = pelrevioUsername;
            this._MSOLUserName = pelrevioUsername;
            // GetDomainFromUserName gets _PelrevioUsername by ref and so may change it; when it
            // returns null, clientDomain is used instead.
            this._Domain = LogOnHelper.GetDomainFromUserName(ref this._PelrevioUsername)??clientDomain;
            // On a machine outside Active Directory, a name without "@" is treated as a local
            // account: the domain becomes the machine name and the Windows name comes from a WMI
            // lookup, which gives null when no local account matches.
            if (!AuthenticationServices.IsADMember && !pelrevioUsername.Contains("@"))
            {
                this._Domain = Environment.MachineName;
                this._WindowsUsername = GetMicrosoftAccountFromEmail(pelrevioUsername);
            }
            else
            {
                // This reads PelrevioUsername after the ref call above, so it sees any change that
                // call made to the name.
                this._WindowsUsername = LogOnHelper.GetUserName(this.PelrevioUsername);
            }
            if (IsAdmin)
            {
                // The static fields hold the same SecureString object passed in, and SetPassword
                // later compares against that exact object.
                _MSOLAdminUserName = pelrevioUsername;
                _MSOLAdminUserPassword = password;
            }
            this.Password = password;
        }

        private string AzureUsername
        {
            get
            {
                if (this.WindowsUsername != null)
                {
                    if (this.WindowsUsername.Contains("@"))
                    {
                        return this.WindowsUsername;
                    }
                    return String.Format("{0}@{1}", this.WindowsUsername, this.Domain);
                }
                _WindowsUsername = _MSOLUserName;
                if (this.WindowsUsername.Contains("@"))
                {
                    return this.WindowsUsername;
                }
                return String.Format("{0}@{1}", _MSOLUserName, this.Domain);
            }
        }

        /// <summary>
        /// Gates GetUsers: true only when an admin name is stored, the admin password reads back
        /// non-empty, and the agent reports MSOL as configured.
        /// </summary>
        private bool HasMSOLUsers
        {
            get
            {
                return !String.IsNullOrEmpty(_MSOLAdminUserName) && 
                    !String.IsNullOrEmpty(Encryption.Secure.ReadSecureString(_MSOLAdminUserPassword)) && 
                    AuthenticationServices.AgentMSOLConfigured;
            }
        }


        /// <summary>
        /// Check whether domain controller could be reached over network.
        /// </summary>
        public bool IsDCAlive
        {
            // Pings the Domain string as a host name; a reply other than Success, or any exception
            // such as a name that cannot be resolved, gives false.
            get
            {
                try
                {
                    using (var pingSender = new System.Net.NetworkInformation.Ping())
                    {
                        var reply = pingSender.Send(Domain);

                        if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                        {
                            return true;
                        }
                        return false;
                    }
                }
                catch (Exception) { return false; };
            }
        }


        /// <summary>
        /// Finds a local Windows account for an email login by querying every Win32_UserAccount
        /// through WMI; returns the account name, or null when none qualifies.
        /// </summary>
        private string GetMicrosoftAccountFromEmail(string microsoftAccountEmail)
        {
            string prefix = LogOnHelper.GetUserName(microsoftAccountEmail);
            // Keeps at most five characters: "alexandra" becomes "alexa" and "bo" stays "bo", so
            // local names such as "alexa" and "alexa2" both match.
            prefix = prefix.Substring(0, Math.Min(5, prefix.Length));
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_UserAccount"))
            {
                using (var collection = searcher.Get())
                {
                    // Picks a local account whose SID type is 1 and whose name starts with the first
                    // (up to) five characters of the email's name, one named exactly so first.
                    var account = collection.Cast<ManagementObject>().Where(u => (bool)u["LocalAccount"] && Int32.Parse(u["SIDType"].ToString()) == 1 && ((string)u["Name"]).StartsWith(prefix)).OrderBy(u => (string)u["Name"] != prefix).FirstOrDefault();
                    if (account != null)
                        return account["Name"].ToString();
                    return null;
                }
            }
        }

        /// <summary>
        /// Change Service Credential to Current User's Pelrevio Login
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        public bool ChangeServiceCredentials(string serviceName)
        {
            // Passes the Windows name, not the principal name, together with the password this
            // instance currently holds.
            return Services.Base.ServiceHelper.ChangeServiceCredentials(serviceName, _WindowsUsername, this.Password, this.Domain);
        }

        /// <summary>
        /// Check if User allows to logon as a service
        /// </summary>
        /// <returns></returns>
        public bool CheckUserLogonAsAService()
        {
            return Services.Base.ServiceHelper.CheckUserLogonAsAService(_WindowsUsername, this.Domain);
        }

        /// <summary>
        /// Aassign Logon As A Service
        /// </summary>
        /// <returns></returns>
        public bool GrantUserLogOnAsAServicePermission(ref string errorMsg)
        {
            return Services.Base.ServiceHelper.GrantUserLogOnAsAServicePermission(this._WindowsUsername, this.Domain, ref errorMsg);
        }

        /// <summary>
        /// On success the instance keeps the new password; on failure it keeps the old one.
        /// </summary>
        public bool SetTemporaryPassword(SecureString newPassword, ref string errorMsg)
        {
            if (SetPassword(newPassword, ref errorMsg, true))
            {
                this.Password = newPassword;

                return true;
            }
            return false;
        }
        /// <summary>
        /// For an admin instance, a change is detected when the principal name differs from the
        /// stored admin name or the password is a different SecureString object; SecureString has
        /// no == overload, so this compares references, not contents. That path always sends
        /// ForceChangePassword false, whatever temporary says. Otherwise, including an admin whose
        /// name and object both match, the change runs with the temporary flag.
        /// </summary>
        private bool SetPassword(SecureString password, ref string errorMsg, bool temporary)
        {
            if (IsAdmin)
            {
                if (this.AzureUsername != MSOLAdminUserName ||
                    password != MSOLAdminUserPassword)
                {
                    Common.Logger.Current.InfoFormat("A change in the MSOL Admin username {0} or password was detected.  Updating...", this.AzureUsername);
                    // This connects with the old static admin credentials; they are replaced only
                    // after success, so the next connection uses the new pair.
                    var retVal = ChangeMSOLPassword(this.AzureUsername, password, false, ref errorMsg);
                    if (retVal)
                    {
                        _MSOLAdminUserName = this.AzureUsername;
                        _MSOLAdminUserPassword = password;
                    }
                    return retVal;
                }
            }
            return ChangeMSOLPassword(this.AzureUsername, password, temporary, ref errorMsg);
        }


        /// <summary>
        /// Pushes the password this instance already holds to the tenant as a permanent password.
        /// </summary>
        public bool SetCurrentPassword(ref string errorMsg)
        {
            return SetPassword(this.Password, ref errorMsg, false);
        }

        public bool SetNewPassword(SecureString newPassword, ref string errorMsg)
        {
            // Password is replaced only after the tenant accepted the change.
            if (SetPassword(newPassword, ref errorMsg, false))
            {
                this.Password = newPassword;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs a real login attempt against the tenant each time it is read; the error text is
        /// thrown away and only the status is checked.
        /// </summary>
        public bool IsUserLockedOrDisabled
        {
            get
            {
                string errorMsg = null;
                var attemptResult = ProcessMSOLLogin(_WindowsUsername, this.Password, this.Domain, ref errorMsg);
                return attemptResult == LogonAttemptStatus.AccountLocked || attemptResult == LogonAttemptStatus.AccountDisabled;
            }
        }

        private bool expirationDateChecked = false;
        private DateTime? _PasswordExpirationDate;
        /// <summary>
        /// Each read with expirationDateChecked false runs the lookup again, and each lookup opens
        /// new tenant connections.
        /// </summary>
        public DateTime? PasswordExpirationDate
        {
            get
            {
                if (!expirationDateChecked)
                {
                    string errorMsg = null;
                    _PasswordExpirationDate = GetMSOLPasswordExpirationDate(_WindowsUsername, this.Domain, ref errorMsg);
                }
                return _PasswordExpirationDate;
            }
        }

        /// <summary>
        /// False when the password never expires or no tenant policy could be read.
        /// </summary>
        public bool PasswordExpires
        {
            get
            {
                return this.PasswordExpirationDate.HasValue;
            }
        }

        /// <summary>
        /// Tries Connect-MsolService as AzureUsername with the given password. Success ends there.
        /// If the error mentions "Bad username or password", the user is read back with the admin
        /// credentials: any returned user with BlockCredential true gives AccountLocked, and
        /// otherwise PasswordMismatch. Any other error text, or none, gives UserNotExist.
        /// </summary>
        private LogonAttemptStatus ProcessMSOLLogin(string userName, SecureString password, string domain, ref string errorMsg)
        {

            if (CheckMSOLPassword(AzureUsername, password, ref errorMsg))
            {
                return LogonAttemptStatus.Success;
            }
            if (!String.IsNullOrEmpty(errorMsg))
            {
                if (errorMsg.Contains("Bad username or password"))
                {
                    // Clearing the text here means the caller gets the admin lookup's errors, not
                    // the failed login message.
                    errorMsg = null;
                    var allUsers = GetMSOLUserInformation(AzureUsername, ref errorMsg);
                    foreach (var user in allUsers)
                    {
                        var msolUser = (Microsoft.Online.Administration.User)user.BaseObject;
                        if (msolUser.BlockCredential.HasValue
                            && msolUser.BlockCredential.Value)
                            return LogonAttemptStatus.AccountLocked;
                    }
                    return LogonAttemptStatus.PasswordMismatch;
                }
                return LogonAttemptStatus.UserNotExist;
            }
            else
                return LogonAttemptStatus.UserNotExist;

        }

        /// <summary>
        /// Connects with the admin credentials and returns each domain's Name; when the connection
        /// or cmdlet fails, results may be empty and the list comes back empty, with the reason in
        /// errorMsg.
        /// </summary>
        public List<String> GetMSOLDomains(ref string errorMsg)
        {
            var cmd = new System.Management.Automation.Runspaces.Command("Get-MSOLDomain");
            var existingDomains = MSOLExecuteCommand(MSOLAdminUserName, MSOLAdminUserPassword, cmd, ref errorMsg);
            var domainNames = new List<String>();
            foreach (var domain in existingDomains)
            {
                domainNames.Add((((Microsoft.Online.Administration.Domain)domain.BaseObject).Name));
            }
            return domainNames;
        }

        /// <summary>
        /// errorMsg is cleared first, so success reflects only this call's errors. The password is
        /// read out as plain text because the cmdlet parameter is given a string.
        /// </summary>
        private bool ChangeMSOLPassword(string userName, SecureString newPassword, bool oneTimeUsePassword, ref string errorMsg)
        {
            errorMsg = null;
            var cmd = new System.Management.Automation.Runspaces.Command("Set-MsolUserPassword");
            cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("UserPrincipalName", userName));
            cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("NewPassword", Encryption.Secure.ReadSecureString(newPassword)));
            cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("ForceChangePassword", oneTimeUsePassword));
            MSOLExecuteCommand(MSOLAdminUserName, MSOLAdminUserPassword, cmd, ref errorMsg);


            return String.IsNullOrEmpty(errorMsg);
        }

        /// <summary>
        /// A null command makes MSOLExecuteCommand run only Connect-MsolService, here with the
        /// user's own credentials, so an empty error text means the credentials were accepted.
        /// </summary>
        private bool CheckMSOLPassword(string userName, SecureString password, ref string errorMsg)
        {
            errorMsg = null;
            MSOLExecuteCommand(userName, password, null, ref errorMsg);

            return String.IsNullOrEmpty(errorMsg);
        }

        /// <summary>
        /// Expiry is the user's LastPasswordChangeTimestamp plus the tenant policy's validity
        /// period in days. Returns null when no policy is found, when PasswordNeverExpires is true,
        /// or on any exception, such as indexing an empty result when no user came back.
        /// </summary>
        private DateTime? GetMSOLPasswordExpirationDate(string userName, string domain, ref string errorMsg)
        {
            errorMsg = null;
            try
            {
                var passwordPolicy = GetMSOLPasswordPolicy(domain, ref errorMsg);
                if (passwordPolicy == null)
                    return null;
                // With no ValidityPeriod in the policy, 90 days is used, so a password last
                // changed at noon on some day expires at noon 90 days later.
                uint expirationDays = passwordPolicy.ValidityPeriod ?? 90;
                var cmd = new System.Management.Automation.Runspaces.Command("Get-MsolUser");
                cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("UserPrincipalName", AzureUsername));
                var allUsers = MSOLExecuteCommand(MSOLAdminUserName, MSOLAdminUserPassword, cmd, ref errorMsg);
                var neverExpires = (bool?)allUsers[0].Properties["PasswordNeverExpires"].Value;
                if (neverExpires.HasValue && neverExpires.Value == true)
                    return null;
                return ((DateTime)allUsers[0].Properties["LastPasswordChangeTimestamp"].Value).AddDays(expirationDays);

            }
            catch (Exception)
            {

            }
            return null;
        }

        private Microsoft.Online.Administration.PasswordPolicy MSOLPasswordPolicy { get; set; }

        /// <summary>
        /// The policy is cached per instance after the first non-empty result, so later calls
        /// ignore domainName; an empty result leaves the cache null and the query runs again on the
        /// next call.
        /// </summary>
        private Microsoft.Online.Administration.PasswordPolicy GetMSOLPasswordPolicy(string domainName, ref string errorMsg)
        {
            if (MSOLPasswordPolicy == null)
            {
                errorMsg = null;
                var cmd = new System.Management.Automation.Runspaces.Command("Get-MsolPasswordPolicy");
                cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("DomainName", domainName));

                var passwordPolicy = MSOLExecuteCommand(MSOLAdminUserName, MSOLAdminUserPassword, cmd, ref errorMsg);
                if (passwordPolicy.Count > 0)
                {
                    MSOLPasswordPolicy = (Microsoft.Online.Administration.PasswordPolicy)passwordPolicy[0].ImmediateBaseObject;
                }
            }
            return MSOLPasswordPolicy;
        }

        /// <summary>
        /// The user records are discarded; the caller learns only from text appended to errorMsg.
        /// </summary>
        private void CheckMSOLValidUser(string userName, ref string errorMsg)
        {
            GetMSOLUserInformation(userName, ref errorMsg);
        }

        /// <summary>
        /// Reads one user by principal name with the admin credentials; errorMsg is appended to,
        /// not cleared.
        /// </summary>
        private System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> GetMSOLUserInformation(string userName, ref string errorMsg)
        {
            var cmd = new System.Management.Automation.Runspaces.Command("Get-MSOLUser");
            cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("UserPrincipalName", userName));


            return MSOLExecuteCommand(MSOLAdminUserName, MSOLAdminUserPassword, cmd, ref errorMsg);

        }

        /// <summary>
        /// Lists only groups of type Security, which is all GetUsers needs to fill group names.
        /// </summary>
        private System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> GetMSOLGroups(ref string errorMsg)
        {
            var cmd = new System.Management.Automation.Runspaces.Command("Get-MSOLGroup");
            cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("GroupType", "Security"));


            return MSOLExecuteCommand(MSOLAdminUserName, MSOLAdminUserPassword, cmd, ref errorMsg);

        }

        /// <summary>
        /// Lists the tenant's roles with the admin credentials.
        /// </summary>
        private System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> GetMSOLRoles(ref string errorMsg)
        {
            var cmd = new System.Management.Automation.Runspaces.Command("Get-MSOLRole");


            return MSOLExecuteCommand(MSOLAdminUserName, MSOLAdminUserPassword, cmd, ref errorMsg);

        }

        /// <summary>
        /// Lists the roles held by one user, by principal name.
        /// </summary>
        private System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> GetMSOLUserRoles(string userName, ref string errorMsg)
        {
            var cmd = new System.Management.Automation.Runspaces.Command("Get-MSOLUserRole");
            cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("UserPrincipalName", userName));


            return MSOLExecuteCommand(MSOLAdminUserName, MSOLAdminUserPassword, cmd, ref errorMsg);

        }


        /// <summary>
        /// Runs Get-MSOLRoleMember with the All switch and discards the output; only errorMsg
        /// reports anything.
        /// </summary>
        private void GetMSOLRoleMembers(ref string errorMsg)
        {
            var cmd = new System.Management.Automation.Runspaces.Command("Get-MSOLRoleMember");
            cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("All"));

            MSOLExecuteCommand(MSOLAdminUserName, MSOLAdminUserPassword, cmd, ref errorMsg);

        }

        /// <summary>
        /// The All switch asks for every member of the group, not the cmdlet's default page.
        /// </summary>
        private System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> GetMSOLGroupMembers(string groupObjectId, ref string errorMsg)
        {
            var cmd = new System.Management.Automation.Runspaces.Command("Get-MSOLGroupMember");
            cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("GroupObjectId", groupObjectId));
            cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("All"));


            return MSOLExecuteCommand(MSOLAdminUserName, MSOLAdminUserPassword, cmd, ref errorMsg);

        }
        /// <summary>
        /// Returns every tenant user through the All switch; GetUsers wraps each one as a
        /// WindowsUser.
        /// </summary>
        private System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> GetAllMSOLUsers(ref string errorMsg)
        {
            var cmd = new System.Management.Automation.Runspaces.Command("Get-MSOLUser");

            cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("All"));

            return MSOLExecuteCommand(MSOLAdminUserName, MSOLAdminUserPassword, cmd, ref errorMsg);

        }

        private System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> GetMSOLLockedUsers(ref string errorMsg)
        {
            // The second constructor argument marks the text as a script, so the pipe and where
            // filter run in PowerShell and only users whose BlockCredential equals "True" come
            // back.
            var cmd = new System.Management.Automation.Runspaces.Command("Get-MSOLUser | where {$_.BlockCredential -eq \"True\"}", true);


            return MSOLExecuteCommand(MSOLAdminUserName, MSOLAdminUserPassword, cmd, ref errorMsg);

        }

        /// <summary>
        /// Creates the user with AzureUsername as principal name and the login name as display
        /// name; no password is passed here.
        /// </summary>
        private void CreateNewMSOLUser(ref string errorMsg)
        {
            var cmd = new System.Management.Automation.Runspaces.Command("New-MSOLUser");
            cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("UserPrincipalName", this.AzureUsername));
            cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("DisplayName", this.PelrevioUsername));
            MSOLExecuteCommand(MSOLAdminUserName, MSOLAdminUserPassword, cmd, ref errorMsg);
        }

        /// <summary>
        /// Passes userName as the Credential parameter of Get-Credential, after connecting with the
        /// admin credentials.
        /// </summary>
        private void GetConnectionCredential(string userName, ref string errorMsg)
        {
            var cmd = new System.Management.Automation.Runspaces.Command("Get-Credential");
            cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("Credential", userName));
            MSOLExecuteCommand(MSOLAdminUserName, MSOLAdminUserPassword, cmd, ref errorMsg);
        }


        /// <summary>
        /// Runs Connect-MsolService with a credential built from the given name and password, then
        /// the extra command if one is given. Each runs in its own pipeline inside one runspace
        /// that imports the MSOL module, so the second command sees the connection. A failed
        /// connection does not stop the second command. Errors are appended to errorMsg, never
        /// cleared, so callers that judge success by an empty text must reset it first.
        /// </summary>
        private System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> MSOLExecuteCommand(string adminUserName, SecureString adminPassword, System.Management.Automation.Runspaces.Command additionalCommand, ref string errorMsg)
        {
            var commands = new List<System.Management.Automation.Runspaces.Command>();

            var iss = System.Management.Automation.Runspaces.InitialSessionState.CreateDefault();
            iss.ImportPSModule(new[] { "MSOL" });

            using (System.Management.Automation.Runspaces.Runspace rs = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(System.Management.Automation.Runspaces.RunspaceConfiguration.Create()))
            {
                rs.Open();

                System.Management.Automation.RunspaceInvoke invoke = new System.Management.Automation.RunspaceInvoke(rs);

                var psCommand = rs.CreatePipeline();
                var secure = new System.Management.Automation.PSCredential(adminUserName, adminPassword);

                var cmd = new System.Management.Automation.Runspaces.Command("Connect-MsolService");
                cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("Credential", secure));
                commands.Add(cmd);
                // With no extra command only the connection runs, which is how credentials get
                // tested.
                if (additionalCommand != null)
                    commands.Add(additionalCommand);

                System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> results = new System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject>();

                using (var runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace(iss))
                {

                    runspace.Open();
                    // Both pipelines share the runspace created from iss, which holds the session
                    // state Connect-MsolService sets up.
                    foreach (var command in commands)
                    {
                        try
                        {

                            System.Management.Automation.Runspaces.Pipeline pipeline = runspace.CreatePipeline();
                            pipeline.Commands.Add(command);


                            // results is overwritten on every pass, so after both commands it
                            // holds the additional command's output. If the last Invoke throws,
                            // results keeps the output of the previous command, or stays empty if
                            // the first command threw too.
                            results = pipeline.Invoke();
                            if (pipeline.Error.Count > 0)
                            {
                                var sb = new StringBuilder();
                                while (!pipeline.Error.EndOfPipeline)
                                {
                                    // Each error becomes one line, for example
                                    // "[MSOL]-[Get-MSOLUser]: " followed by the error record text.
                                    sb.AppendLine(string.Format("[MSOL]-[{0}]: {1}", command.CommandText, pipeline.Error.Read().ToString()));
                                }
                                errorMsg += sb.ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            // A thrown exception adds only its message, without a line break,
                            // after any earlier text.
                            errorMsg += ex.Message;
                        }
                    }

                    runspace.Close();

                }
                rs.Close();
                return results;

            }

        }

        /// <summary>
        /// Copies each character into a new SecureString and makes it read-only; null throws
        /// ArgumentNullException, and an empty string gives an empty SecureString.
        /// </summary>
        private SecureString ConvertToSecureString(string password)
        {
            if (password == null)
                throw new ArgumentNullException("password");

            var securePassword = new SecureString();

            foreach (char c in password)
                securePassword.AppendChar(c);

            securePassword.MakeReadOnly();
            return securePassword;
        }

        /// <summary>
        /// Same login attempt as IsUserLockedOrDisabled, but it returns the full status and passes
        /// the error text back.
        /// </summary>
        public LogonAttemptStatus GetLogonResult(ref string errorMsg)
        {
            return ProcessMSOLLogin(_WindowsUsername, this.Password, this.Domain, ref errorMsg);
        }

        public DateTime? AccountExpirationDate
        {
            get
            {
                // Always null: no account expiry is read from the tenant.
                return null;
            }
        }
        public bool IsAgentLogonAccount
        {
            get
            {
                return UpdaterHelper.IsAgentLogonAccount(WindowsUsername);
            }
        }
        public bool UserChangePasswordNextLogin
        {
            get
            {
                // Compares the expiry date with the current time; an expiry date in the past
                // reports true.
                return this.PasswordExpirationDate.GetValueOrDefault(DateTime.Now) < DateTime.Now;
            }
        }

        public bool LockOrUnlockAccount(bool unlock)
        {
            string errorMsg = null;
            // Starts with a null error text and discards it, returning only the result.
            return LockOrUnlockAccount(unlock, ref errorMsg);
        }

        /// <summary>
        /// BlockCredential is set to the opposite of unlock, so unlock true clears the block.
        /// Success means errorMsg is empty afterwards; the text is appended to, not cleared, here.
        /// </summary>
        private bool LockOrUnlockAccount(bool unlock, ref string errorMsg)
        {
            var cmd = new System.Management.Automation.Runspaces.Command("Set-MsolUser");
            cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("UserPrincipalName", AzureUsername));
            cmd.Parameters.Add(new System.Management.Automation.Runspaces.CommandParameter("BlockCredential", !unlock));

            MSOLExecuteCommand(MSOLAdminUserName, MSOLAdminUserPassword,cmd, ref errorMsg);
            return String.IsNullOrEmpty(errorMsg);
        }

        public void UnlockAccount(ref string errorMsg)
        {
            // The result is not returned; the caller learns of failure only through errorMsg.
            LockOrUnlockAccount(true, ref errorMsg);
        }

        /// <summary>
        /// Success is judged by errorMsg being empty, and CreateNewMSOLUser appends to it without
        /// clearing it first.
        /// </summary>
        public bool CreateUserAccount(ref string errorMsg)
        {
            CreateNewMSOLUser(ref errorMsg);

            return String.IsNullOrEmpty(errorMsg);
        }
        /// <summary>
        /// Looks the user up by principal name with the admin credentials and wraps the first
        /// record found; null when none comes back, with any error text discarded.
        /// </summary>
        public WindowsUser GetWindowsUser()
        {
            string errorMsg = null;
            var allUsers = GetMSOLUserInformation(AzureUsername, ref errorMsg);
            foreach (var user in allUsers)
            {
                return new WindowsUser((Microsoft.Online.Administration.User)user.BaseObject);
            }
            return null;
        }


        public List<WindowsUser> GetAllUsers(string domain, ref string errorMsg, bool includeDisabled)
        {
            return GetUsers(domain, false, ref errorMsg, includeDisabled);
        }

        /// <summary>
        /// Returns an empty list unless HasMSOLUsers holds. With lockedOnly only blocked users are
        /// read and no groups; otherwise all users and security groups are read, then each group's
        /// members are fetched with one new connection per group. Any exception is logged and the
        /// users gathered so far are returned.
        /// </summary>
        public List<WindowsUser> GetUsers(string domain, bool lockedOnly, ref string errorMsg, bool includeDisabled)
        {

            var retResult = new List<WindowsUser>();

            if (HasMSOLUsers)
            {
                try
                {
                    System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> allUsers = null;
                    System.Collections.ObjectModel.Collection<System.Management.Automation.PSObject> allGroups=null;
                    if (lockedOnly)
                    {
                        allUsers = GetMSOLLockedUsers(ref errorMsg);
                    }
                    else
                    {
                        allUsers = GetAllMSOLUsers(ref errorMsg);
                        allGroups = GetMSOLGroups(ref errorMsg);
                    }
                    foreach (var user in allUsers)
                    {
                        var newUser = new WindowsUser((Microsoft.Online.Administration.User)user.BaseObject);
                        newUser.IsMSOLUser = true;
                        retResult.Add(newUser);
                    }
                    if (!lockedOnly)
                    {
                        foreach (var group in allGroups)
                        {
                            var currentGroup = (Microsoft.Online.Administration.Group)group.BaseObject;
                            var groupId = currentGroup.ObjectId.Value;
                            var allMembers = GetMSOLGroupMembers(groupId.ToString(), ref errorMsg);
                            foreach (var member in allMembers)
                            {
                                var groupMember = (Microsoft.Online.Administration.GroupMember)member.BaseObject;
                                var userToBeUpdated = retResult.FirstOrDefault(x => x.UserPrincipleName == groupMember.EmailAddress);
                                if (userToBeUpdated != null)
                                    userToBeUpdated.Groups.Add(currentGroup.DisplayName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Common.Logger.Current.ErrorFormat("Error adding MSOL users to Export List. {0}", ex);
                }
            }

            return retResult;
        }
    }
}
