/*
 * Wraps account lookups, account creation and admin-group changes against either Active Directory
 * or the local machine, choosing between them through IsADMember. IsADMember and CurrentDomain
 * cache their answers in static fields for the life of the process. GetPrincipalContext turns that
 * choice into a domain or machine PrincipalContext, which most other methods use. User listing
 * goes through a domain user reader when the machine is joined and through the WinNT provider
 * otherwise. GetAllOrganizationUnits searches LDAP for every organizational unit and feeds each
 * distinguished name to PopulateOrgUnitRecursively, which builds a tree rooted at the current
 * domain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Security;
using QuataTra.Common.Encryption;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Net.NetworkInformation;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using QuataTra.Common;

namespace QuataTra.Common
{
    public class AuthenticationServices
    {
        /// <summary>
        /// Full path including the hive name, as the static Registry.GetValue and Registry.SetValue
        /// methods expect; CurrentMSOLDomain reads and writes here.
        /// </summary>
        public const string SYRENIA_KEYPATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\Pelrevio";
        /// <summary>
        /// Cache for IsADMember; null means not yet worked out, and once set it does not change for
        /// the rest of the process.
        /// </summary>
        private static bool? isADMember = null;
        private static string currentDomain = null;
        public static bool IsADMember
        {
            get {
                // Computed once; if reading CurrentDomain throws, the machine is treated as not
                // joined and false is cached.
                if (isADMember == null)
                {
                    try
                    {
                        isADMember = !string.IsNullOrEmpty(CurrentDomain); //Just gets the current domain...doesn't throw exception when WORKGROUP
                    }
                    catch (Exception) { isADMember = false; }
                }

                return isADMember.Value;
            }
        }
        public static string CurrentDomain
        {
            get {
                try
                {
                    // Once any non-null name is stored it is returned on every later call without
                    // querying again, so a value from the fallback in the catch stays cached too.
                    if (currentDomain == null)
                    {
                        // Domain.GetCurrentDomain throws when the machine is not in a domain; the
                        // catch then takes the DNS domain name from the network settings instead.
                        currentDomain = Domain.GetCurrentDomain().Name;
                    }
                }
                catch (Exception) { currentDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName; } //for when machine not joined to domain

                return currentDomain;
            }
        }

        /// <summary>
        /// The Azure AD domain chosen in the configuration utility, kept in the registry so the
        /// agent sees it.
        /// </summary>
        public static string CurrentMSOLDomain
        {
            // Registry.GetValue returns null when the key or value is absent, so an unconfigured
            // machine reads as null.
            get { return Microsoft.Win32.Registry.GetValue(SYRENIA_KEYPATH, "CurrentMSOLDomain", null) as string; }
            // A null value is written as an empty string, which AgentMSOLConfigured then reports
            // as not configured.
            set { Microsoft.Win32.Registry.SetValue(SYRENIA_KEYPATH, "CurrentMSOLDomain", value ?? ""); }
        }

        public static bool AgentMSOLConfigured
        {
            get { return !string.IsNullOrEmpty(CurrentMSOLDomain); }
        }

        /// <summary>
        /// Returns a domain context when joined; otherwise a machine context, in which the domain
        /// argument is taken as the machine name (null meaning this machine). Callers own the
        /// returned context.
        /// </summary>
        public static PrincipalContext GetPrincipalContext(string domain)
        {
            // principal context for creating a domain account (and related operations
            if (IsADMember)
                return new PrincipalContext(ContextType.Domain, domain);

            //creating local users below
            return new PrincipalContext(ContextType.Machine, domain);
        }

        /// <summary>
        /// Returns null only when the lookup throws, after logging the error; when no account
        /// matches, FindByIdentity yields null and that null is handed to WindowsUser.
        /// </summary>
        public static WindowsUser GetADUserByName(string userName, string domain)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext(domain))
                using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName))
                {
                    // The WindowsUser is built while the principal and context are still open;
                    // both are disposed as the method returns.
                    return new WindowsUser(user, domain);
                }
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("Unable to find user {0}. {1}", userName, ex);
                return null;
            }
        }

        /// <summary>
        /// Looks up by SAM account name only, unlike GetUser, which also tries the UPN. Null comes
        /// back both when the lookup throws and, from FindByIdentity, when no account matches.
        /// </summary>
        public static UserPrincipal FindUser(string domain, string userName)
        {
            try
            {
                // The context stays open with the returned principal, which callers go on to use.
                return UserPrincipal.FindByIdentity(GetPrincipalContext(domain), IdentityType.SamAccountName, userName);
            }
            catch (Exception)
            {
                Logger.Current.InfoFormat("Cannot find user account {0} on domain.", userName, domain);
                return null;
            }
            
        }

        /// <summary>
        /// Matches on SAM account name in the context chosen by GetPrincipalContext. Any exception
        /// yields false, so a failed lookup reads the same as a missing account.
        /// </summary>
        public static bool UserExists(string domain, string userName)
        {
            try
            {
                using (PrincipalContext context = GetPrincipalContext(domain))
                using (UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName))
                {
                    return (user != null);
                }
            }
            catch (Exception)
            {
                Logger.Current.InfoFormat("Cannot find user account {0} on domain.", userName, domain);
                return false;
            }
        }

        /// <summary>
        /// Returns true when the account already exists or was created, and false only when a
        /// SystemException is thrown; errorMessage is set in that case and left untouched on
        /// success.
        /// </summary>
        public static bool CreateUserAccount(string domain, string userName, SecureString userPassword, ref string errorMessage)
        {
            try
            {
                // Because UserExists returns false on lookup errors as well, creation is also
                // attempted when the existence check itself failed.
                if (!UserExists(domain, userName))
                {
                    using (var context = GetPrincipalContext(domain))
                    using (UserPrincipal newUser = new UserPrincipal(context))
                    {
                        newUser.SamAccountName = userName;
                        newUser.SetPassword(Secure.ReadSecureString(userPassword));
                        newUser.Enabled = true;
                        newUser.PasswordNeverExpires = true;
                        newUser.Description = "Pelrevio Service Account";
                        // Nothing reaches the store until Save, which commits the new account
                        // together with the password and flags set above.
                        newUser.Save();
                    }
                }
            }
            catch (SystemException ex)
            {
                errorMessage = string.Format("Unable to create user account {0} in {1}. {2}", userName, domain, ex.Message);
                Logger.Current.ErrorFormat(errorMessage);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Passes a null domain and includes disabled accounts; whether domain or local accounts
        /// are read is still decided by IsADMember inside GetUsersForDomain.
        /// </summary>
        public static List<WindowsUser> GetAllLocalUsers()
        {
            return GetAllUsersForDomain(null, true);
        }

        public static List<WindowsUser> GetAllUsersForDomain(string domain, bool includeDisabled)
        {
            return GetUsersForDomain(domain, false, includeDisabled);
        }

        /// <summary>
        /// lockedOnly and includeDisabled are only read on a domain-joined machine; the local
        /// branch returns every User entry. Local results come back in no fixed order because they
        /// are added in parallel.
        /// </summary>
        public static List<WindowsUser> GetUsersForDomain(string domain, bool lockedOnly, bool includeDisabled)
        {
            List<WindowsUser> userList = new List<WindowsUser>();
            string domainSid = null;

            if (IsADMember)
            {
                var adUsers = new PelrevioUserWindows();
                if(lockedOnly)
                    userList.AddRange(adUsers.GetUsers(domain, true, ref domainSid, includeDisabled));
                else
                    userList.AddRange(adUsers.GetAllUsers(domain, ref domainSid, includeDisabled));
            }
            else
            {
                // The WinNT provider is addressed by computer name; the domain argument is only a
                // fallback when the machine name is empty.
                var computerName = Environment.MachineName;

                if (string.IsNullOrEmpty(computerName))
                    computerName = domain;

                var hostName = string.Format("WinNT://{0},computer", computerName);

                using (var localDirectory = new DirectoryEntry(hostName))
                {
                    DirectoryEntries children = localDirectory.Children;
                    IEnumerator enumerator = children.GetEnumerator();

                    // The children are copied into a list first, so they can be filtered with LINQ
                    // and split across threads, and so every entry can be disposed afterwards.
                    List<DirectoryEntry> allChildren = new List<DirectoryEntry>();
                    foreach (DirectoryEntry de in children)
                        allChildren.Add(de);

                    // Up to 20 entries are converted at once; only entries whose schema class is
                    // User are kept, which leaves out groups and other child objects.
                    Parallel.ForEach(allChildren.Where(x => x.SchemaClassName == "User"),
                                        new ParallelOptions { MaxDegreeOfParallelism = 20 },
                                        childEntry =>
                    {
                        try
                        {
                            var newUser = WindowsUser.Create(childEntry, null, computerName, true);
                            // List<T> is not thread-safe, so adds from the parallel workers are
                            // serialized on the list itself.
                            lock (userList)
                            {
                                userList.Add(newUser);
                            }

                            childEntry.Close();
                            childEntry.Dispose();
                        }
                        catch (Exception ex)
                        {
                            // A failing entry is logged and left out of the result, and the other
                            // entries carry on.
                            Logger.Current.ErrorFormat("Error adding windows user {0} to Export List. {1}", childEntry.Name, ex);
                        }
                    });

                    enumerator.MoveNext();
                    // Disposes every copied entry, including those that failed in the loop and
                    // were not closed there.
                    allChildren.ForEach(x => x.Dispose());
                    localDirectory.Close();
                }
            }

            return userList;
        }

        /// <summary>
        /// The argument order differs from the two-argument overload, which takes the domain first.
        /// Returns true without any check when the machine is not domain-joined, and false when the
        /// check throws.
        /// </summary>
        public static bool IsDomainAdmin(string userName, string userDomain, SecureString password)
        {
            try
            {
                if (!IsADMember)
                    return true;

                if (IsDomainAdmin(userDomain, userName))
                {
                    string fqu = userDomain + @"\" + userName;
                    Logger.Current.Info("user is domain administrator : " + fqu);
                    return true;
                }
                else
                {
                    Logger.Current.Info("user is not domain administrator");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Current.Info("invalid username or password, can't authenticate",ex);
                return false;
            }
        }

        public static bool ForceUsernameToUPN
        {
            get
            {
                // A missing ForceUsernameToUPN setting counts as false; a value bool.Parse cannot
                // read, such as "yes", throws FormatException to the caller.
                string value = ConfigurationManager.AppSettings["ForceUsernameToUPN"] == null ? "false" : ConfigurationManager.AppSettings["ForceUsernameToUPN"].ToString();
                return bool.Parse(value);
            }
        }

        public static UserPrincipal GetUser(PrincipalContext context, string username)
        {
            UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, username);

            return (user == null) ? UserPrincipal.FindByIdentity(context, IdentityType.UserPrincipalName, username) : user;
        }

        /// <summary>
        /// Returns true on a machine that is not domain-joined. Otherwise two checks run in turn: a
        /// scan of the user's group names, then a token check against the domain's well-known
        /// Domain Admins SID, which still works when the group has another name.
        /// </summary>
        public static bool IsDomainAdmin(string domain, string userName)
        {
            if (!IsADMember)
                return true;

            using (var ctx = GetPrincipalContext(domain))
            using (UserPrincipal user = GetUser(ctx, userName))
            {
                try
                {
                    // Matches any group whose name contains the English text, so a renamed group
                    // is missed here and left to the SID check below; a null user also lands in
                    // the empty catch and falls through.
                    foreach (Principal p in user.GetGroups())
                    {
                        if (p.Name.Contains("Domain Admins"))
                            return true;
                    }
                }
                //too ugly, but it doesn't always work..sometimes throws a result set too large exception
                catch (Exception) { }

                try
                {
                    // This constructor takes a user principal name. Any exception in this block,
                    // including a missing domain SID, returns false.
                    WindowsIdentity id = new WindowsIdentity(userName);
                    WindowsPrincipal principal = new WindowsPrincipal(id);
                    // Combines the account's domain SID with the well-known Domain Admins relative
                    // ID, so the check follows the group's SID rather than its name.
                    SecurityIdentifier domainSIDA = new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, id.User.AccountDomainSid);

                    return principal.IsInRole(domainSIDA);
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Returns true without changes when the machine is not domain-joined or IsDomainAdmin
        /// already reports the user as an admin; returns false with errorMessage set if any step
        /// throws.
        /// </summary>
        public static bool AddUserToDomainAdmins(string userName, string domain, ref string errorMessage)
        {
            try
            {
                if (IsADMember && !IsDomainAdmin(domain, userName))
                {
                    using (var context = GetPrincipalContext(domain))
                    {
                        var adminGroup = GroupPrincipal.FindByIdentity(context, "Domain Admins");
                        // The group was not found under its English name, so its real name is
                        // obtained by translating the well-known Domain Admins SID for the user's
                        // domain into an account name.
                        if (adminGroup == null)
                        {
                            WindowsIdentity id = new WindowsIdentity(userName);
                            WindowsPrincipal principal = new WindowsPrincipal(id);
                            SecurityIdentifier domainSIDA = new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, id.User.AccountDomainSid);
                            // The translated name is in DOMAIN\Group form.
                            var ntAccount = domainSIDA.Translate(typeof(NTAccount));
                            var domainAdminName = ntAccount.ToString();

                            //if group name is not standard
                            adminGroup = GroupPrincipal.FindByIdentity(context, domainAdminName);
                        }

                        // If the group is still null here, the resulting exception is caught below
                        // and reported through errorMessage.
                        adminGroup.Members.Add(UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName));
                        adminGroup.Save();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = string.Format("Can't add user {0} to domain admins. Error: {1}", userName, ex.Message);
                Logger.Current.InfoFormat(errorMessage);

                return false;
            }
        }

        public static bool AddUserToLocalAdmins(string userName, string domain, ref string errorMessage)
        {
            try
            {
                // Two contexts are needed: the group lives on this machine, while the user is
                // resolved in the context from GetPrincipalContext, which is itself a machine
                // context when the machine is not domain-joined.
                using (var machineContext = new PrincipalContext(ContextType.Machine))
                using (var domainContext = GetPrincipalContext(domain))
                {
                    var adminGroup = GroupPrincipal.FindByIdentity(machineContext, "Administrators");
                    if (adminGroup == null)
                    {
                        // Fallback for a group with another name: the SID constant is translated
                        // into its local account name.
                        const string SID_ADMINISTRATORS = "S-1-5-32-544";
                        var ntAccount = new SecurityIdentifier(SID_ADMINISTRATORS).Translate(typeof(NTAccount));
                        var adminGroupName = ntAccount.Value;

                        //if group name is not standard
                        adminGroup = GroupPrincipal.FindByIdentity(machineContext, adminGroupName);
                    }

                    // This Add overload looks the user up by SAM account name in domainContext
                    // before adding it.
                    adminGroup.Members.Add(domainContext, IdentityType.SamAccountName, userName);
                    adminGroup.Save();
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = string.Format("Can't add user {0} to local admins. Error: {1}", userName, ex.Message);
                Logger.Current.InfoFormat(errorMessage);

                return false;
            }
        }

        /// <summary>
        /// True when the machine is not domain-joined or a group can be found under the English
        /// name Domain Admins; false means the group has another name.
        /// </summary>
        public static bool IsDomainGroupNameStandard(string domain)
        {
            if (!IsADMember)
                return true; 

            GroupPrincipal adminGroup = null;
            using (var context = GetPrincipalContext(domain))
                adminGroup = GroupPrincipal.FindByIdentity(context, "Domain Admins");

            return adminGroup != null;
        }

        /// <summary>
        /// Same test for the local Administrators group, on this machine only.
        /// </summary>
        public static bool IsAdminGroupNameStandard()
        {
            GroupPrincipal adminGroup = null;
            using (var machineContext = new PrincipalContext(ContextType.Machine))
                adminGroup = GroupPrincipal.FindByIdentity(machineContext, "Administrators");

            return adminGroup != null;
        }

        //Returns the domain without its official root/domain nomenclature.
        // Should really do the deed in the domain config, but this is an alternative for certificate imports
        public static string GetSanitizedDomainName(string input)
        {
            // Drops the last dot-separated label: "corp.example.com" becomes "corp.example" and
            // "corp.local" becomes "corp". Null, empty or single-label input comes back unchanged.
            if (!string.IsNullOrEmpty(input) && input.Contains("."))
            {
                string[] splitValues = input.Split(new char[] { '.' });
                var maindomain = string.Join(".", splitValues.Take(splitValues.Length - 1));
                return maindomain;
            }

            return input;
        }

        /// <summary>
        /// Builds a tree whose root holds CurrentDomain and whose children are the domain's
        /// organizational units, nested as they are in the directory.
        /// </summary>
        public static TreeNode<string> GetAllOrganizationUnits()
        {
            TreeNode<string> topLevelNode = new TreeNode<string>(CurrentDomain);
            string path = "LDAP://" + CurrentDomain;
            System.DirectoryServices.DirectoryEntry entry = new DirectoryEntry(path);

            System.DirectoryServices.DirectorySearcher mySearcher = new DirectorySearcher(entry);
            mySearcher.Filter = "(objectCategory=organizationalUnit)";
            mySearcher.SearchScope = SearchScope.Subtree;
            // A nonzero PageSize turns on paged searching, so results beyond the server's
            // per-query limit are still returned.
            mySearcher.PageSize = 1001;

            SearchResultCollection results = mySearcher.FindAll();

            foreach (var searchResult in results)
            {
                // Escaped commas inside OU names are swapped for char.MaxValue, so the later split
                // on ',' does not break a name apart; PopulateOrgUnitRecursively restores them.
                string orgUnit = ((SearchResult)searchResult).Path.Replace("\\,", char.MaxValue.ToString());
                orgUnit = orgUnit.Replace(path + "/","");

                PopulateOrgUnitRecursively(ref topLevelNode, null, orgUnit);
            }

            results.Dispose();
            mySearcher.Dispose();
            entry.Dispose();

            return topLevelNode;
        }

        /// <summary>
        /// Adds one level per call, outermost OU first. For "OU=Sales,OU=East,DC=corp,DC=local" the
        /// reversed split finds "OU=East" first, so East goes under the root. Removing "OU=East"
        /// and its trailing comma leaves "OU=Sales,DC=corp,DC=local", and the next call adds Sales
        /// under East. Recursion ends when no OU= segment remains.
        /// </summary>
        public static void PopulateOrgUnitRecursively(ref TreeNode<string> rootNode, TreeNode<string> orgUnitNode, string splitString)
        {
            if(orgUnitNode == null)
               orgUnitNode = rootNode;

            //Strip out any other deeper nested groups
            string orgUnitString = splitString.Split(',').Reverse().ToList().FirstOrDefault(x => x.StartsWith("OU="));
            if (orgUnitString != null)
            {
                string[] ouSplit = orgUnitString.Split('=');
                if (ouSplit[0] == "OU")
                {
                    // Restores escaped commas and unescapes slashes for the node label only;
                    // splitString keeps the placeholder.
                    string orgName = ouSplit[1].Replace(char.MaxValue.ToString(), ",");
                    orgName = orgName.Replace(@"\/", @"/"); //correct for escaped slashes in OUs
                    TreeNode<string> newOrgUnitNode;

                    // Reusing an existing child lets OUs found in separate search results that
                    // share parents merge into one branch.
                    if (!orgUnitNode.Contains(orgName))
                        newOrgUnitNode = orgUnitNode.AddChild(orgName);
                    else
                        newOrgUnitNode = orgUnitNode.GetNodeMatchingItem(orgName);

                    string rootStrip = "OU=" + ouSplit[1];
                    var index = splitString.LastIndexOf(rootStrip);
                    // LastIndexOf finds the segment just chosen, since it is the outermost OU; the
                    // +1 also drops the comma that follows it.
                    string remainingTree = splitString.Substring(0, index) + splitString.Substring(index + rootStrip.Length+1);

                    PopulateOrgUnitRecursively(ref rootNode, newOrgUnitNode, remainingTree);
                }
            }
        }
    }
}
