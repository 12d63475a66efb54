// Stand-in for the Windows assembly System.DirectoryServices.AccountManagement (principal contexts,
// users, groups and computers of the domain or of the local machine), working on the directory kept in
// HostState (directory.json). As on Windows, SetPassword, ExpirePasswordNow and UnlockAccount act at once
// on a saved account; other property changes are written by Save, which writes only what was changed.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using WindowsHost;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1
    }

    public enum IdentityType
    {
        SamAccountName = 0,
        UserPrincipalName = 2,
        DistinguishedName = 3
    }

    public abstract class PrincipalException : SystemException
    {
        protected PrincipalException(string message) : base(message) { }
    }

    public class PrincipalServerDownException : PrincipalException
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    public class PrincipalOperationException : PrincipalException
    {
        public PrincipalOperationException(string message) : base(message) { }
    }

    public class PrincipalExistsException : PrincipalException
    {
        public PrincipalExistsException(string message) : base(message) { }
    }

    public class NoMatchingPrincipalException : PrincipalException
    {
        public NoMatchingPrincipalException(string message) : base(message) { }
    }

    public class PasswordException : PrincipalException
    {
        public PasswordException(string message) : base(message) { }
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) : this(contextType, null)
        {
        }

        /// <summary>
        /// A domain context needs the domain's name or one of its controllers (none = the machine's domain);
        /// a machine context needs this machine's name (none = this machine). Anything else is a server
        /// that cannot be reached.
        /// </summary>
        public PrincipalContext(ContextType contextType, string name)
        {
            var dir = HostState.Read();
            IsMachine = contextType == ContextType.Machine;
            if (contextType == ContextType.Domain)
            {
                if (!DirectoryHost.HasDomain(dir) || (name != null && !DirectoryHost.IsDomainOrController(dir, name)))
                    throw new PrincipalServerDownException("The server could not be contacted.");
                Name = name ?? dir.Domain.Name;
                DomainName = dir.Domain.Name;
            }
            else
            {
                if (!DirectoryHost.IsLocalMachine(dir, name))
                    throw new PrincipalServerDownException("The network path was not found.");
                Name = DirectoryHost.MachineName(dir);
            }
        }

        internal string Name { get; private set; }

        internal string DomainName { get; private set; }

        internal bool IsMachine { get; private set; }

        /// <summary>As on Windows, a principal found through a disposed context can no longer be read live or changed.</summary>
        internal bool Disposed { get; private set; }

        /// <summary>False for an unknown user, a wrong password, a locked or a disabled account.</summary>
        public bool ValidateCredentials(string userName, string password)
        {
            var dir = HostState.Read();
            return DirectoryHost.CheckPassword(DirectoryHost.FindLogonUser(dir, IsMachine, userName), password);
        }

        public void Dispose()
        {
            Disposed = true;
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> items;

        internal PrincipalSearchResult(IEnumerable<T> items)
        {
            this.items = items.ToList();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        internal PrincipalContext context;
        internal bool persisted;

        public abstract string Name { get; set; }

        public abstract string SamAccountName { get; set; }

        public abstract string DistinguishedName { get; }

        public abstract void Save();

        /// <summary>The groups of the principal's own store that hold it.</summary>
        public PrincipalSearchResult<Principal> GetGroups()
        {
            var dir = HostState.Read();
            return new PrincipalSearchResult<Principal>(GroupsOf(dir).Select(g => (Principal)new GroupPrincipal(context, g)));
        }

        internal virtual IEnumerable<HostGroup> GroupsOf(HostDirectory dir)
        {
            return new HostGroup[0];
        }

        public virtual object GetUnderlyingObject()
        {
            if (!persisted)
                throw new InvalidOperationException("The principal has not been saved.");
            return new DirectoryEntry(context.IsMachine
                ? "WinNT://" + context.Name + "/" + SamAccountName
                : "LDAP://" + context.Name + "/" + DistinguishedName);
        }

        /// <summary>Principals of this kind in the context's store that match the properties set on this one (a query filter).</summary>
        internal abstract IEnumerable<Principal> FindMatching(HostDirectory dir);

        internal static bool Like(string value, string pattern)
        {
            if (pattern == null)
                return true;
            var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
            return value != null && Regex.IsMatch(value, regex, RegexOptions.IgnoreCase);
        }

        internal static bool Matches(IdentityType? type, string value, string sam, string upn, string name, string dn)
        {
            var plainSam = DirectoryHost.StripDomain(value);
            switch (type)
            {
                case IdentityType.SamAccountName: return DirectoryHost.Same(sam, plainSam);
                case IdentityType.UserPrincipalName: return DirectoryHost.Same(upn, value);
                case IdentityType.DistinguishedName: return DirectoryHost.Same(dn, value);
                case null: return DirectoryHost.Same(sam, plainSam) || DirectoryHost.Same(upn, value) || DirectoryHost.Same(name, value) || DirectoryHost.Same(dn, value);
                default: return false;
            }
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Does nothing, so a principal stays usable after Dispose here, whereas the library's
        /// disposed principal throws ObjectDisposedException on later use.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class UserPrincipal : Principal
    {
        private readonly HostUser user;
        private readonly List<Action<HostUser>> pending = new List<Action<HostUser>>();
        private string key;
        private bool? enabled;
        private HostDirectory source;

        public UserPrincipal(PrincipalContext context)
        {
            if (context == null)
                throw new ArgumentException("A context is required.", "context");
            this.context = context;
            user = new HostUser { Enabled = false };
        }

        internal UserPrincipal(PrincipalContext context, HostUser user, HostDirectory source)
        {
            this.context = context;
            this.user = user;
            this.source = source;
            key = user.Sam;
            enabled = user.Enabled;
            persisted = true;
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType type, string value)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            var dir = HostState.Read();
            var found = DirectoryHost.Users(dir, context.IsMachine).FirstOrDefault(u => Matches(type, value, u.Sam, context.IsMachine ? null : u.Upn,
                u.Name ?? u.Sam, context.IsMachine ? null : DirectoryHost.UserDN(context.DomainName, u)));
            return found == null ? null : new UserPrincipal(context, found, dir);
        }

        // A change of a property: kept on this object and written by Save.
        private void Set(Action<HostUser> change)
        {
            change(user);
            pending.Add(change);
        }

        private void CheckContext()
        {
            if (context.Disposed)
                throw new ObjectDisposedException("PrincipalContext");
        }

        // SetPassword, ExpirePasswordNow, UnlockAccount: written at once for a saved account.
        private void Now(Action<HostUser> change)
        {
            CheckContext();
            change(user);
            if (persisted)
                HostState.Change(dir => change(Locate(dir)));
            else
                pending.Add(change);
        }

        private HostUser Locate(HostDirectory dir)
        {
            var found = DirectoryHost.Users(dir, context.IsMachine).FirstOrDefault(u => DirectoryHost.Same(u.Sam, key));
            if (found == null)
                throw new PrincipalOperationException("There is no such object on the server.");
            return found;
        }

        public override string Name
        {
            get { return user.Name ?? user.Sam; }
            set { Set(u => u.Name = value); }
        }

        public override string SamAccountName
        {
            get { return user.Sam; }
            set { Set(u => u.Sam = value); }
        }

        /// <summary>
        /// This and GivenName, Surname, EmailAddress, VoiceTelephoneNumber, UserPrincipalName and
        /// AccountExpirationDate have only getters here, whereas the library lets each of them be
        /// set and saved.
        /// </summary>
        public string DisplayName
        {
            get { return user.Name; }
        }

        public string Description
        {
            get { return user.Description; }
            set { Set(u => u.Description = value); }
        }

        public string UserPrincipalName
        {
            get { return context.IsMachine ? null : user.Upn; }
        }

        public override string DistinguishedName
        {
            get { return context.IsMachine || !persisted ? null : DirectoryHost.UserDN(context.DomainName, user); }
        }

        public string GivenName
        {
            get { return user.GivenName; }
        }

        public string Surname
        {
            get { return user.Surname; }
        }

        public string EmailAddress
        {
            get { return user.Mail; }
        }

        public string VoiceTelephoneNumber
        {
            get { return user.Phone; }
        }

        public bool? Enabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                Set(u => u.Enabled = value.GetValueOrDefault());
            }
        }

        public bool PasswordNeverExpires
        {
            get { return user.PasswordNeverExpires; }
            set { Set(u => u.PasswordNeverExpires = value); }
        }

        public DateTime? AccountExpirationDate
        {
            get { return DirectoryHost.Utc(user.AccountExpires); }
        }

        /// <summary>UTC; null when the password must be changed at next logon.</summary>
        public DateTime? LastPasswordSet
        {
            get { return user.MustChangePassword ? null : DirectoryHost.Utc(user.PasswordLastSet); }
        }

        /// <summary>The account's current state, as the directory holds it now.</summary>
        public bool IsAccountLockedOut()
        {
            CheckContext();
            return persisted ? Locate(HostState.Read()).Locked : user.Locked;
        }

        public void UnlockAccount()
        {
            Now(u => u.Locked = false);
        }

        /// <summary>Sets the password (domain: at least the policy's minimum length), stamps it as set now and clears must-change.</summary>
        public void SetPassword(string newPassword)
        {
            if (newPassword == null)
                throw new ArgumentNullException("newPassword");
            var dir = HostState.Read();
            // Only the domain policy's minimum length is checked, and a local account takes any
            // password, whereas Windows applies the full password policy (complexity, history and
            // the rest) to domain and local accounts alike.
            if (!context.IsMachine && newPassword.Length < dir.Domain.PasswordPolicy.MinPasswordLength)
                throw new PasswordException("The password does not meet the password policy requirements.");
            var now = DateTime.UtcNow;
            Now(u =>
            {
                u.Password = newPassword;
                u.PasswordLastSet = now;
                u.MustChangePassword = false;
            });
        }

        public void ExpirePasswordNow()
        {
            Now(u =>
            {
                u.MustChangePassword = true;
                u.PasswordLastSet = null;
            });
        }

        /// <summary>Writes the changed properties; a new user is created (domain users under CN=Users).</summary>
        public override void Save()
        {
            CheckContext();
            if (persisted)
            {
                if (pending.Count > 0)
                {
                    HostState.Change(dir =>
                    {
                        var stored = Locate(dir);
                        pending.ForEach(change => change(stored));
                    });
                }
            }
            else
            {
                if (string.IsNullOrEmpty(user.Sam))
                    throw new InvalidOperationException("A new user needs a SamAccountName.");
                user.Enabled = enabled.GetValueOrDefault();
                if (!context.IsMachine && user.OU == null)
                    user.OU = "CN=Users," + DirectoryHost.DomainDN(context.DomainName);
                HostState.Change(dir =>
                {
                    var users = DirectoryHost.Users(dir, context.IsMachine);
                    if (users.Any(u => DirectoryHost.Same(u.Sam, user.Sam)))
                        throw new PrincipalExistsException("The object already exists.");
                    users.Add(user);
                });
                persisted = true;
            }
            pending.Clear();
            key = user.Sam;
        }

        internal override IEnumerable<HostGroup> GroupsOf(HostDirectory dir)
        {
            return DirectoryHost.Groups(dir, context.IsMachine).Where(g => DirectoryHost.IsMember(g, user, user.Sam));
        }

        /// <summary>The user's directory entry: LDAP attributes for a domain user, WinNT ones for a local user.</summary>
        public override object GetUnderlyingObject()
        {
            if (!persisted)
                throw new InvalidOperationException("The principal has not been saved.");
            var dir = source ?? HostState.Read();
            if (context.IsMachine)
                return DirectoryEntry.WinNTUser(context.Name, user, dir.Machine.MaxPasswordAgeDays);
            return DirectoryEntry.LdapUser("LDAP://" + context.Name + "/", dir.Domain, user);
        }

        internal override IEnumerable<Principal> FindMatching(HostDirectory dir)
        {
            // Only SamAccountName and Name set on the filter narrow the result. Description,
            // Enabled or PasswordNeverExpires set on it are ignored, whereas the library's
            // searcher matches those as well.
            return DirectoryHost.Users(dir, context.IsMachine)
                .Where(u => Like(u.Sam, user.Sam) && Like(u.Name ?? u.Sam, user.Name))
                .Select(u => (Principal)new UserPrincipal(context, u, dir));
        }
    }

    public class GroupPrincipal : Principal
    {
        private readonly HostGroup group;
        private readonly List<string> added = new List<string>();

        /// <summary>
        /// Groups here come only from lookups, since there is no public constructor, so a new group
        /// cannot be created as with the library's GroupPrincipal(PrincipalContext) and Save.
        /// </summary>
        internal GroupPrincipal(PrincipalContext context, HostGroup group)
        {
            this.context = context;
            this.group = group;
            persisted = true;
            Members = new PrincipalCollection(this);
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            var dir = HostState.Read();
            var found = DirectoryHost.Groups(dir, context.IsMachine).FirstOrDefault(g => Matches(null, identityValue, g.Name, null, g.Name,
                context.IsMachine ? null : DirectoryHost.GroupDN(context.DomainName, g)));
            return found == null ? null : new GroupPrincipal(context, found);
        }

        public PrincipalCollection Members { get; private set; }

        public override string Name
        {
            get { return group.Name; }
            set { throw new NotSupportedException("Renaming a group is not served by this host."); }
        }

        public override string SamAccountName
        {
            get { return group.Name; }
            // Throws here, whereas the library's SamAccountName setter takes the new name and Save
            // writes it.
            set { throw new NotSupportedException("Renaming a group is not served by this host."); }
        }

        public override string DistinguishedName
        {
            get { return context.IsMachine ? null : DirectoryHost.GroupDN(context.DomainName, group); }
        }

        // The name a member goes by in this group: a domain account in a local group is DOMAIN\name.
        internal string MemberName(Principal principal)
        {
            if (context.IsMachine && !principal.context.IsMachine)
                return principal.context.DomainName.Split('.')[0].ToUpperInvariant() + "\\" + principal.SamAccountName;
            return principal.SamAccountName;
        }

        internal void Add(Principal principal)
        {
            var name = MemberName(principal);
            var dir = HostState.Read();
            var current = DirectoryHost.Groups(dir, context.IsMachine).FirstOrDefault(g => DirectoryHost.Same(g.Name, group.Name)) ?? group;
            var user = principal is UserPrincipal && principal.context.IsMachine == context.IsMachine
                ? DirectoryHost.Users(dir, context.IsMachine).FirstOrDefault(u => DirectoryHost.Same(u.Sam, principal.SamAccountName))
                : null;
            bool member = current.Members.Any(m => DirectoryHost.Same(m, name)) || (user != null && DirectoryHost.IsMember(current, user, user.Sam));
            if (member || added.Any(m => DirectoryHost.Same(m, name)))
                throw new PrincipalExistsException("The principal already occurs in the store.");
            added.Add(name);
        }

        /// <summary>
        /// The members as principals: names in the group's list (DOMAIN\name = a domain account), users
        /// naming the group in their own list, and members added but not saved yet.
        /// </summary>
        internal List<Principal> MemberPrincipals()
        {
            var dir = HostState.Read();
            var names = group.Members.Concat(added)
                .Concat(DirectoryHost.Users(dir, context.IsMachine).Where(u => u.Groups.Any(g => DirectoryHost.Same(g, group.Name))).Select(u => u.Sam))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            PrincipalContext domainContext = null;
            var result = new List<Principal>();
            foreach (var name in names)
            {
                var slash = name.IndexOf('\\');
                bool inDomain = !context.IsMachine || (slash >= 0 && DirectoryHost.IsDomainOrController(dir, name.Substring(0, slash)));
                var memberContext = inDomain == !context.IsMachine ? context : (domainContext = domainContext ?? new PrincipalContext(ContextType.Domain));
                var plain = DirectoryHost.StripDomain(name);
                var user = DirectoryHost.Users(dir, memberContext.IsMachine).FirstOrDefault(u => DirectoryHost.Same(u.Sam, plain));
                var memberGroup = DirectoryHost.Groups(dir, memberContext.IsMachine).FirstOrDefault(g => DirectoryHost.Same(g.Name, plain));
                if (user != null)
                    result.Add(new UserPrincipal(memberContext, user, dir));
                else if (memberGroup != null)
                    result.Add(new GroupPrincipal(memberContext, memberGroup));
            }
            return result;
        }

        /// <summary>Writes the added members (and the group into each added user's own list).</summary>
        public override void Save()
        {
            if (added.Count == 0)
                return;
            HostState.Change(dir =>
            {
                var stored = DirectoryHost.Groups(dir, context.IsMachine).FirstOrDefault(g => DirectoryHost.Same(g.Name, group.Name));
                if (stored == null)
                    throw new PrincipalOperationException("There is no such object on the server.");
                foreach (var name in added)
                {
                    if (!stored.Members.Any(m => DirectoryHost.Same(m, name)))
                        stored.Members.Add(name);
                    var user = DirectoryHost.Users(dir, context.IsMachine).FirstOrDefault(u => DirectoryHost.Same(u.Sam, name));
                    if (user != null && !user.Groups.Any(g => DirectoryHost.Same(g, group.Name)))
                        user.Groups.Add(group.Name);
                }
            });
            group.Members.AddRange(added);
            added.Clear();
        }

        internal override IEnumerable<Principal> FindMatching(HostDirectory dir)
        {
            // Every group of the store is returned, and no property of the filter narrows the
            // result as it would in the library.
            return DirectoryHost.Groups(dir, context.IsMachine).Select(g => (Principal)new GroupPrincipal(context, g));
        }
    }

    /// <summary>
    /// Offers only adding and enumerating, whereas the library's collection also removes, clears,
    /// counts and tests for members.
    /// </summary>
    public class PrincipalCollection : IEnumerable<Principal>
    {
        private readonly GroupPrincipal group;

        internal PrincipalCollection(GroupPrincipal group)
        {
            this.group = group;
        }

        /// <summary>Adds on Save; throws PrincipalExistsException when the principal is already a member.</summary>
        public void Add(Principal principal)
        {
            if (principal == null)
                throw new ArgumentNullException("principal");
            group.Add(principal);
        }

        public void Add(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            var principal = (Principal)UserPrincipal.FindByIdentity(context, identityType, identityValue)
                ?? GroupPrincipal.FindByIdentity(context, identityValue);
            if (principal == null)
                throw new NoMatchingPrincipalException("No principal matching the specified parameters was found.");
            group.Add(principal);
        }

        public IEnumerator<Principal> GetEnumerator()
        {
            return group.MemberPrincipals().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ComputerPrincipal : Principal
    {
        private readonly HostComputer computer;
        private readonly string key;

        public ComputerPrincipal(PrincipalContext context)
        {
            if (context == null)
                throw new ArgumentException("A context is required.", "context");
            this.context = context;
            // A computer created this way is never written, since Save does nothing here, whereas
            // the library creates the computer account when a new ComputerPrincipal is saved.
            computer = new HostComputer();
        }

        internal ComputerPrincipal(PrincipalContext context, HostComputer computer)
        {
            this.context = context;
            this.computer = computer;
            key = computer.DistinguishedName;
            persisted = true;
        }

        public static ComputerPrincipal FindByIdentity(PrincipalContext context, IdentityType type, string value)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            if (context.IsMachine)
                return null;
            var found = HostState.Read().Domain.Computers.FirstOrDefault(c => Matches(type, value, c.Name + "$", null, c.Name, c.DistinguishedName)
                || (type != IdentityType.DistinguishedName && DirectoryHost.Same(c.Name, value)));
            return found == null ? null : new ComputerPrincipal(context, found);
        }

        public override string Name
        {
            get { return computer.Name; }
            set { computer.Name = value; }
        }

        public override string SamAccountName
        {
            get { return computer.Name == null ? null : computer.Name + "$"; }
            // The change stays on this object, since Save writes nothing here, whereas the library
            // writes a changed SamAccountName on Save.
            set { computer.Name = value == null ? null : value.TrimEnd('$'); }
        }

        public override string DistinguishedName
        {
            get { return computer.DistinguishedName; }
        }

        /// <summary>Sets the machine account password of the found computer at once.</summary>
        public void SetPassword(string newPassword)
        {
            if (newPassword == null)
                throw new ArgumentNullException("newPassword");
            computer.Password = newPassword;
            computer.PasswordLastSet = DateTime.UtcNow;
            HostState.Change(dir =>
            {
                var stored = dir.Domain.Computers.FirstOrDefault(c => DirectoryHost.Same(c.DistinguishedName, key));
                if (stored == null)
                    throw new PrincipalOperationException("There is no such object on the server.");
                stored.Password = computer.Password;
                stored.PasswordLastSet = computer.PasswordLastSet;
            });
        }

        /// <summary>SetPassword has written at once: nothing is left to write.</summary>
        public override void Save()
        {
        }

        internal override IEnumerable<Principal> FindMatching(HostDirectory dir)
        {
            if (context.IsMachine)
                return new Principal[0];
            return dir.Domain.Computers.Where(c => Like(c.Name, computer.Name))
                .Select(c => (Principal)new ComputerPrincipal(context, c));
        }
    }

    public class PrincipalSearcher : IDisposable
    {
        public PrincipalSearcher()
        {
        }

        public PrincipalSearcher(Principal queryFilter)
        {
            QueryFilter = queryFilter;
        }

        public Principal QueryFilter { get; set; }

        /// <summary>The principals of the filter's kind in its context that match the properties set on it ("*" wildcards).</summary>
        public PrincipalSearchResult<Principal> FindAll()
        {
            if (QueryFilter == null)
                throw new InvalidOperationException("A query filter is required.");
            return new PrincipalSearchResult<Principal>(QueryFilter.FindMatching(HostState.Read()));
        }

        public void Dispose()
        {
        }
    }
}
