/*
 * Builds one flat user record from three sources: an AD or local UserPrincipal, an Azure AD user,
 * or a DirectoryEntry that may come with a principal. Create copies the principal's values first
 * and fills only the still-null fields from entry properties. The enabled flag comes from the
 * principal when one is given, otherwise from the ACCOUNTDISABLE bit of the entry's flags. Group
 * and OU names are cut out of distinguished names by GetRelativeNames, which splits on commas that
 * are not escaped.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Text.RegularExpressions;

namespace QuataTra.Common
{
    /// <summary>
    /// A directory user as it is listed to the vault: a domain or local Windows user, or an Azure
    /// AD user.
    /// </summary>
    public class WindowsUser
    {
        /// <summary>
        /// The account-disabled bit shared by AD's userAccountControl and WinNT's UserFlags.
        /// </summary>
        private const int ACCOUNTDISABLE = 0x2;

        public string SAMAccountName { get; set; }
        public string UserPrincipleName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string Domain { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsMSOLUser { get; set; }
        /// <summary>
        /// Starting with empty lists lets Create add groups without a null check.
        /// </summary>
        public List<string> Groups { get; set; } = new List<string>();
        public List<string> OrganizationalUnits { get; set; } = new List<string>();

        public WindowsUser()
        {
        }

        public WindowsUser(UserPrincipal user, string domain)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            this.Domain = domain;
            this.FillFrom(user);
            // Each group's Name is taken from the principal's group enumeration, which queries the
            // directory.
            this.Groups = user.GetGroups().Select(g => g.Name).ToList();
            // For example, "CN=Ann,OU=Sales,OU=East,DC=corp,DC=local" gives ["Sales", "East"].
            this.OrganizationalUnits = GetOrganizationalUnits(user.DistinguishedName);
        }

        public WindowsUser(Microsoft.Online.Administration.User user)
        {
            this.SAMAccountName = LogOnHelper.GetUserName(user.UserPrincipalName);
            this.UserPrincipleName = user.UserPrincipalName;
            this.Email = user.UserPrincipalName;
            this.FirstName = user.FirstName;
            this.LastName = user.LastName;
            this.PhoneNumber = user.PhoneNumber;
            // Without an '@', IndexOf gives -1, so Substring(0) keeps the whole name as the
            // domain.
            this.Domain = user.UserPrincipalName.Substring(user.UserPrincipalName.IndexOf('@') + 1);
            // A missing BlockCredential counts as not blocked, so the user is enabled.
            this.IsEnabled = !user.BlockCredential.GetValueOrDefault();
            this.IsMSOLUser = true;
        }

        /// <summary>
        /// A user from its directory entry, with the principal's values where one is given. A
        /// local entry (WinNT) carries its name and user flags only.
        /// </summary>
        public static WindowsUser Create(DirectoryEntry entry, UserPrincipal user, string domain, bool isLocal)
        {
            var windowsUser = new WindowsUser { Domain = domain };

            // Principal values go in first; the ?? assignments below then fill only what the
            // principal left null.
            if (user != null)
                windowsUser.FillFrom(user);

            if (isLocal)
            {
                // A WinNT entry's Name is the account name; no other profile fields are read for
                // local users.
                windowsUser.SAMAccountName = windowsUser.SAMAccountName ?? entry.Name;
                object flags = GetValue(entry, "UserFlags");
                // For example, UserFlags 0x202 gives 0x202 & 2 = 2, so the user is disabled.
                // Missing flags mean enabled, and with a principal its Enabled value is kept.
                if (user == null)
                    windowsUser.IsEnabled = flags == null || ((int)flags & ACCOUNTDISABLE) == 0;
                return windowsUser;
            }

            windowsUser.SAMAccountName = windowsUser.SAMAccountName ?? (string)GetValue(entry, "sAMAccountName");
            windowsUser.UserPrincipleName = windowsUser.UserPrincipleName ?? (string)GetValue(entry, "userPrincipalName");
            windowsUser.FirstName = windowsUser.FirstName ?? (string)GetValue(entry, "givenName");
            windowsUser.LastName = windowsUser.LastName ?? (string)GetValue(entry, "sn");
            windowsUser.Email = windowsUser.Email ?? (string)GetValue(entry, "mail");
            windowsUser.PhoneNumber = windowsUser.PhoneNumber ?? (string)GetValue(entry, "telephoneNumber");
            if (user == null)
            {
                // Missing userAccountControl counts as enabled, while FillFrom treats an unknown
                // Enabled as false.
                object control = GetValue(entry, "userAccountControl");
                windowsUser.IsEnabled = control == null || ((int)control & ACCOUNTDISABLE) == 0;
            }

            if (entry.Properties.Contains("memberOf"))
            {
                // Each memberOf DN contributes its first CN part; a DN without one adds null to
                // Groups.
                foreach (object group in entry.Properties["memberOf"])
                    windowsUser.Groups.Add(GetRelativeNames(group.ToString(), "CN=").FirstOrDefault());
            }

            // An entry without distinguishedName gives an empty OU list.
            windowsUser.OrganizationalUnits = GetOrganizationalUnits((string)GetValue(entry, "distinguishedName"));
            return windowsUser;
        }

        private void FillFrom(UserPrincipal user)
        {
            this.SAMAccountName = user.SamAccountName;
            this.UserPrincipleName = user.UserPrincipalName;
            this.FirstName = user.GivenName;
            this.LastName = user.Surname;
            this.Email = user.EmailAddress;
            this.PhoneNumber = user.VoiceTelephoneNumber;
            // An unknown Enabled value (null) becomes false.
            this.IsEnabled = user.Enabled.GetValueOrDefault();
        }

        private static object GetValue(DirectoryEntry entry, string property)
        {
            // Value gives the single value, or an object array when the property holds several.
            return entry.Properties.Contains(property) ? entry.Properties[property].Value : null;
        }

        private static List<string> GetOrganizationalUnits(string distinguishedName)
        {
            return GetRelativeNames(distinguishedName, "OU=");
        }

        private static List<string> GetRelativeNames(string distinguishedName, string prefix)
        {
            // Null or empty input gives an empty list rather than null.
            if (string.IsNullOrEmpty(distinguishedName))
                return new List<string>();

            // An escaped comma ("\,") belongs to the name, as in AuthenticationServices' OU tree.
            return Regex.Split(distinguishedName, @"(?<!\\),")
                .Where(part => part.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(part => part.Substring(prefix.Length).Replace("\\,", ","))
                .ToList();
        }
    }
}
