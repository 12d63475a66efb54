// Stand-in for Active Directory and the local account store (shared by the stand-ins of
// System.DirectoryServices, .AccountManagement, .ActiveDirectory and .Protocols): name checks and
// the attributes of the users, groups, computers and OUs kept in HostState's directory.json.
using System;
using System.Collections.Generic;
using System.Linq;

namespace WindowsHost
{
    internal static class DirectoryHost
    {
        public static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool HasDomain(HostDirectory dir)
        {
            return dir.Domain != null && !string.IsNullOrEmpty(dir.Domain.Name);
        }

        public static string NetBiosName(HostDomain domain)
        {
            // The NetBIOS name here is always the first DNS label in upper case, whereas in Active
            // Directory it is set separately and can differ from that label.
            return domain.Name.Split('.')[0].ToUpperInvariant();
        }

        /// <summary>The domain's DNS or NetBIOS name, or one of its controllers (FQDN or short name).</summary>
        public static bool IsDomainOrController(HostDirectory dir, string name)
        {
            if (!HasDomain(dir) || string.IsNullOrEmpty(name))
                return false;
            var domain = dir.Domain;
            return Same(name, domain.Name) || Same(name, NetBiosName(domain))
                || domain.DomainControllers.Any(dc => Same(dc, name) || Same(dc.Split('.')[0], name));
        }

        public static bool IsLocalMachine(HostDirectory dir, string name)
        {
            return string.IsNullOrEmpty(name) || name == "." || Same(name, "localhost")
                || Same(name, Environment.MachineName) || Same(name, dir.Machine?.Name);
        }

        public static string MachineName(HostDirectory dir)
        {
            return string.IsNullOrEmpty(dir.Machine?.Name) ? Environment.MachineName : dir.Machine.Name;
        }

        public static string StripDomain(string name)
        {
            var i = name == null ? -1 : name.IndexOf('\\');
            return i < 0 ? name : name.Substring(i + 1);
        }

        public static List<HostUser> Users(HostDirectory dir, bool machine)
        {
            return machine ? dir.Machine.Users : (dir.Domain?.Users ?? new List<HostUser>());
        }

        public static List<HostGroup> Groups(HostDirectory dir, bool machine)
        {
            return machine ? dir.Machine.Groups : (dir.Domain?.Groups ?? new List<HostGroup>());
        }

        public static string DomainDN(string domainName)
        {
            return "DC=" + string.Join(",DC=", domainName.Split('.'));
        }

        public static string UserDN(string domainName, HostUser user)
        {
            return "CN=" + (user.Name ?? user.Sam) + "," + (user.OU ?? "CN=Users," + DomainDN(domainName));
        }

        public static string GroupDN(string domainName, HostGroup group)
        {
            // Every group is placed under CN=Users in this stub, whereas Active Directory groups
            // can sit in any container or OU.
            return "CN=" + group.Name + ",CN=Users," + DomainDN(domainName);
        }

        /// <summary>A group holds a user when either side names the other (member names may carry a DOMAIN\ prefix).</summary>
        public static bool IsMember(HostGroup group, HostUser user, string memberName)
        {
            return group.Members.Any(m => Same(m, memberName))
                || (memberName == user.Sam && user.Groups.Any(g => Same(g, group.Name)));
        }

        public static DateTime? Utc(DateTime? value)
        {
            return value.HasValue ? value.Value.ToUniversalTime() : (DateTime?)null;
        }

        public static bool PasswordExpired(HostUser user, int maxAgeDays)
        {
            if (user.MustChangePassword || !user.PasswordLastSet.HasValue)
                return !user.PasswordNeverExpires;
            return !user.PasswordNeverExpires && maxAgeDays > 0 && Utc(user.PasswordLastSet).Value.AddDays(maxAgeDays) < DateTime.UtcNow;
        }

        /// <summary>What a logon on this host accepts: a known, enabled, unlocked account and its password.</summary>
        public static bool CheckPassword(HostUser user, string password)
        {
            // Unlike a Windows logon, this check ignores account expiry and password expiry, so an
            // expired account with the right password still passes.
            return user != null && user.Enabled && !user.Locked && password != null && user.Password == password;
        }

        /// <summary>A user by sAMAccountName (DOMAIN\ prefix allowed) or userPrincipalName.</summary>
        public static HostUser FindLogonUser(HostDirectory dir, bool machine, string name)
        {
            var sam = StripDomain(name);
            return Users(dir, machine).FirstOrDefault(u => Same(u.Sam, sam) || (!machine && Same(u.Upn, name)));
        }

        private static void Put(Dictionary<string, object[]> props, string name, params object[] values)
        {
            values = values.Where(v => v != null && !(v is string s && s.Length == 0)).ToArray();
            if (values.Length > 0)
                props[name] = values;
        }

        private static Dictionary<string, object[]> NewProps()
        {
            return new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>A user as the WinNT provider shows it (local users, or domain users through WinNT://DOMAIN/user).</summary>
        public static Dictionary<string, object[]> WinNTUser(HostUser user, int maxAgeDays)
        {
            var props = NewProps();
            var lastSet = user.MustChangePassword ? null : Utc(user.PasswordLastSet);
            Put(props, "Name", user.Sam);
            Put(props, "FullName", user.Name);
            Put(props, "Description", user.Description);
            Put(props, "UserFlags", 0x201 | (user.Enabled ? 0 : 0x2) | (user.Locked ? 0x10 : 0) | (user.PasswordNeverExpires ? 0x10000 : 0));
            Put(props, "PasswordAge", lastSet.HasValue ? (int)(DateTime.UtcNow - lastSet.Value).TotalSeconds : 0);
            Put(props, "MaxPasswordAge", maxAgeDays * 86400);
            Put(props, "PasswordExpired", PasswordExpired(user, maxAgeDays) ? 1 : 0);
            Put(props, "IsAccountLocked", user.Locked);
            if (user.AccountExpires.HasValue)
                Put(props, "AccountExpirationDate", user.AccountExpires.Value.ToLocalTime());
            return props;
        }

        private static long FileTime(DateTime? value)
        {
            return value.HasValue ? value.Value.ToUniversalTime().ToFileTimeUtc() : 0;
        }

        /// <summary>A domain user with the usual AD attribute names (large integers as Int64).</summary>
        public static Dictionary<string, object[]> LdapUser(HostDomain domain, HostUser user)
        {
            var props = NewProps();
            var dn = DomainDN(domain.Name);
            Put(props, "objectClass", "top", "person", "organizationalPerson", "user");
            Put(props, "objectCategory", "CN=Person,CN=Schema,CN=Configuration," + dn);
            Put(props, "cn", user.Name ?? user.Sam);
            Put(props, "name", user.Name ?? user.Sam);
            Put(props, "sAMAccountName", user.Sam);
            Put(props, "userPrincipalName", user.Upn);
            Put(props, "displayName", user.Name);
            Put(props, "givenName", user.GivenName);
            Put(props, "sn", user.Surname);
            Put(props, "mail", user.Mail);
            Put(props, "telephoneNumber", user.Phone);
            Put(props, "description", user.Description);
            Put(props, "distinguishedName", UserDN(domain.Name, user));
            Put(props, "userAccountControl", 0x200 | (user.Enabled ? 0 : 0x2) | (user.PasswordNeverExpires ? 0x10000 : 0));
            // A locked user gets the current time as lockoutTime on each read here, whereas Active
            // Directory stores the time the lockout happened.
            Put(props, "lockoutTime", user.Locked ? DateTime.UtcNow.ToFileTimeUtc() : 0L);
            Put(props, "pwdLastSet", user.MustChangePassword ? 0L : FileTime(user.PasswordLastSet));
            Put(props, "accountExpires", user.AccountExpires.HasValue ? FileTime(user.AccountExpires) : long.MaxValue);
            Put(props, "memberOf", domain.Groups.Where(g => IsMember(g, user, user.Sam)).Select(g => (object)GroupDN(domain.Name, g)).ToArray());
            return props;
        }

        public static Dictionary<string, object[]> Named(params object[] nameValuePairs)
        {
            var props = NewProps();
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
                Put(props, (string)nameValuePairs[i], nameValuePairs[i + 1]);
            return props;
        }
    }
}
