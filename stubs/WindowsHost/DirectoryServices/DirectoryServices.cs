// Stand-in for the Windows assembly System.DirectoryServices (ADSI: WinNT:// and LDAP:// entries and
// LDAP searches), answering from the directory kept in HostState (directory.json).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using WindowsHost;

namespace System.DirectoryServices
{
    public enum SearchScope
    {
        Subtree = 2
    }

    public class PropertyValueCollection : IEnumerable
    {
        private readonly object[] values;

        internal PropertyValueCollection(object[] values)
        {
            this.values = values ?? new object[0];
        }

        /// <summary>Null when empty, the value when single, all values (object[]) when several.</summary>
        public object Value
        {
            get { return values.Length == 0 ? null : values.Length == 1 ? values[0] : values; }
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, object[]> props;

        internal PropertyCollection(Dictionary<string, object[]> props)
        {
            this.props = props;
        }

        public bool Contains(string propertyName)
        {
            return props.ContainsKey(propertyName);
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                object[] values;
                props.TryGetValue(propertyName, out values);
                return new PropertyValueCollection(values);
            }
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly List<DirectoryEntry> entries;

        internal DirectoryEntries(List<DirectoryEntry> entries)
        {
            this.entries = entries;
        }

        public IEnumerator GetEnumerator()
        {
            return entries.GetEnumerator();
        }
    }

    public class DirectoryEntry : IDisposable
    {
        private bool bound;
        private string name;
        private string schemaClassName;
        private Dictionary<string, object[]> props;
        private List<DirectoryEntry> children;

        public DirectoryEntry(string path)
        {
            Path = path;
        }

        internal DirectoryEntry(string path, string name, string schemaClassName, Dictionary<string, object[]> props, List<DirectoryEntry> children = null)
        {
            Path = path;
            this.name = name;
            this.schemaClassName = schemaClassName;
            this.props = props;
            this.children = children ?? new List<DirectoryEntry>();
            bound = true;
        }

        /// <summary>
        /// Setting Path after the entry has bound leaves its cached name, class, properties and
        /// children as they were in this stub, whereas Windows unbinds and resolves the new path on
        /// next use.
        /// </summary>
        public string Path { get; set; }

        public string Name { get { Bind(); return name; } }

        public string SchemaClassName { get { Bind(); return schemaClassName; } }

        public PropertyCollection Properties { get { Bind(); return new PropertyCollection(props); } }

        public DirectoryEntries Children { get { Bind(); return new DirectoryEntries(children); } }

        public object InvokeGet(string propertyName)
        {
            Bind();
            object[] values;
            if (!props.TryGetValue(propertyName, out values))
                throw new COMException("The directory property cannot be found in the cache.", unchecked((int)0x8000500D));
            return values.Length == 1 ? values[0] : values;
        }

        public static bool Exists(string path)
        {
            return Resolve(path) != null;
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }

        // Windows binds on first use: a path that names nothing fails then, not in the constructor.
        private void Bind()
        {
            if (bound)
                return;
            var entry = Resolve(Path);
            if (entry == null)
                throw new COMException("There is no such object on the server.", unchecked((int)0x80072030));
            name = entry.name;
            schemaClassName = entry.schemaClassName;
            props = entry.props;
            children = entry.children;
            bound = true;
        }

        internal static DirectoryEntry Resolve(string path)
        {
            if (path == null)
                return null;
            var dir = HostState.Read();
            if (path.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase))
                return ResolveWinNT(dir, path);
            if (path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                return ResolveLdap(dir, path);
            return null;
        }

        internal static DirectoryEntry WinNTUser(string target, HostUser user, int maxAgeDays)
        {
            return new DirectoryEntry("WinNT://" + target + "/" + user.Sam, user.Sam, "User", DirectoryHost.WinNTUser(user, maxAgeDays));
        }

        // WinNT://<machine or domain>[,computer|,domain] and WinNT://<machine or domain>/<name>[,user|,group]
        private static DirectoryEntry ResolveWinNT(HostDirectory dir, string path)
        {
            var rest = path.Substring("WinNT://".Length);
            string cls = null;
            var comma = rest.LastIndexOf(',');
            if (comma >= 0)
            {
                cls = rest.Substring(comma + 1).Trim();
                rest = rest.Substring(0, comma);
            }

            var parts = rest.Split('/');
            var target = parts[0];
            bool machine = DirectoryHost.IsLocalMachine(dir, target);
            if (!machine && !DirectoryHost.IsDomainOrController(dir, target))
                return null;

            int maxAgeDays = machine ? dir.Machine.MaxPasswordAgeDays : dir.Domain.PasswordPolicy.MaxPasswordAgeDays;
            var users = DirectoryHost.Users(dir, machine);
            var groups = DirectoryHost.Groups(dir, machine);

            if (parts.Length == 1)
            {
                if (cls != null && !DirectoryHost.Same(cls, machine ? "computer" : "domain"))
                    return null;
                // A machine or domain here lists only users and groups as children, whereas a
                // Windows WinNT computer also lists objects such as services.
                var children = users.Select(u => WinNTUser(target, u, maxAgeDays))
                    .Concat(groups.Select(g => new DirectoryEntry("WinNT://" + target + "/" + g.Name, g.Name, "Group", DirectoryHost.Named("Name", g.Name))))
                    .ToList();
                return new DirectoryEntry(path, target, machine ? "Computer" : "Domain", DirectoryHost.Named("Name", target), children);
            }

            if (parts.Length != 2)
                return null;
            if (cls == null || DirectoryHost.Same(cls, "user"))
            {
                var user = users.FirstOrDefault(u => DirectoryHost.Same(u.Sam, parts[1]));
                if (user != null)
                    return WinNTUser(target, user, maxAgeDays);
            }
            if (cls == null || DirectoryHost.Same(cls, "group"))
            {
                var group = groups.FirstOrDefault(g => DirectoryHost.Same(g.Name, parts[1]));
                if (group != null)
                    return new DirectoryEntry(path, group.Name, "Group", DirectoryHost.Named("Name", group.Name));
            }
            return null;
        }

        internal static void SplitLdapPath(string path, out string server, out string dn)
        {
            var rest = path.Substring("LDAP://".Length);
            var slash = rest.IndexOf('/');
            server = null;
            if (slash >= 0)
            {
                server = rest.Substring(0, slash);
                dn = rest.Substring(slash + 1);
            }
            else if (rest.Contains("=") || DirectoryHost.Same(rest, "rootDSE"))
            {
                dn = rest;
            }
            else
            {
                server = rest;
                dn = "";
            }
        }

        internal static DirectoryEntry LdapUser(string prefix, HostDomain domain, HostUser user)
        {
            var dn = DirectoryHost.UserDN(domain.Name, user);
            return new DirectoryEntry(prefix + dn, "CN=" + (user.Name ?? user.Sam), "user", DirectoryHost.LdapUser(domain, user));
        }

        // LDAP://[<domain or controller>/]<DN>, LDAP://<domain or controller> (the domain root), LDAP://rootDSE
        private static DirectoryEntry ResolveLdap(HostDirectory dir, string path)
        {
            string server, dn;
            SplitLdapPath(path, out server, out dn);
            if (!DirectoryHost.HasDomain(dir) || (server != null && !DirectoryHost.IsDomainOrController(dir, server)))
                return null;

            var domain = dir.Domain;
            var domainDN = DirectoryHost.DomainDN(domain.Name);
            var prefix = "LDAP://" + (server == null ? "" : server + "/");
            if (DirectoryHost.Same(dn, "rootDSE"))
            {
                // This rootDSE carries only these three attributes, whereas a Windows domain
                // controller publishes many more, such as configurationNamingContext and
                // schemaNamingContext.
                return new DirectoryEntry(path, "rootDSE", null, DirectoryHost.Named(
                    "defaultNamingContext", domainDN, "rootDomainNamingContext", domainDN,
                    "dnsHostName", domain.DomainControllers.FirstOrDefault()));
            }
            if (dn == "" || DirectoryHost.Same(dn, domainDN))
            {
                return new DirectoryEntry(prefix + domainDN, domainDN.Split(',')[0], "domainDNS",
                    DirectoryHost.Named("distinguishedName", domainDN, "name", domain.Name.Split('.')[0], "objectClass", "domainDNS"));
            }

            var ou = domain.OrganizationalUnits.FirstOrDefault(o => DirectoryHost.Same(o, dn));
            if (ou != null)
                return new DirectoryEntry(prefix + ou, ou.Split(',')[0], "organizationalUnit", DirectoryHost.Named("distinguishedName", ou, "objectClass", "organizationalUnit"));

            var user = domain.Users.FirstOrDefault(u => DirectoryHost.Same(DirectoryHost.UserDN(domain.Name, u), dn));
            if (user != null)
                return LdapUser(prefix, domain, user);

            var computer = domain.Computers.FirstOrDefault(c => DirectoryHost.Same(c.DistinguishedName, dn));
            if (computer != null)
                return new DirectoryEntry(prefix + computer.DistinguishedName, "CN=" + computer.Name, "computer",
                    DirectoryHost.Named("distinguishedName", computer.DistinguishedName, "name", computer.Name, "sAMAccountName", computer.Name + "$"));

            var group = domain.Groups.FirstOrDefault(g => DirectoryHost.Same(DirectoryHost.GroupDN(domain.Name, g), dn));
            if (group != null)
                return new DirectoryEntry(prefix + dn, "CN=" + group.Name, "group",
                    DirectoryHost.Named("distinguishedName", DirectoryHost.GroupDN(domain.Name, group), "name", group.Name, "sAMAccountName", group.Name));
            return null;
        }
    }

    /// <summary>
    /// A result carries only Path in this stub, whereas Windows also fills its Properties with the
    /// attributes the search returned.
    /// </summary>
    public class SearchResult
    {
        internal SearchResult(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            this.results = results;
        }

        public IEnumerator GetEnumerator()
        {
            return results.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Answers the one filter and scope that the code sends: (objectCategory=organizationalUnit), Subtree.</summary>
    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
            SearchScope = SearchScope.Subtree;
        }

        public string Filter { get; set; }

        /// <summary>
        /// FindAll never reads this value and always searches the whole subtree, whereas Windows
        /// also honours Base and OneLevel scopes.
        /// </summary>
        public SearchScope SearchScope { get; set; }

        public int PageSize { get; set; }

        public void Dispose()
        {
        }

        public SearchResultCollection FindAll()
        {
            var filter = (Filter ?? "").Replace(" ", "").ToLowerInvariant();
            if (filter != "(objectcategory=organizationalunit)")
                throw new NotSupportedException("This directory host answers only organizationalUnit searches, not " + Filter);

            string server, dn;
            DirectoryEntry.SplitLdapPath(searchRoot.Path, out server, out dn);
            var root = DirectoryEntry.Resolve(searchRoot.Path);
            if (root == null)
                throw new COMException("The server is not operational.", unchecked((int)0x8007203A));
            var baseDN = (string)root.InvokeGet("distinguishedName");
            var prefix = "LDAP://" + (server == null ? "" : server + "/");

            var results = HostState.Read().Domain.OrganizationalUnits
                .Where(ou => DirectoryHost.Same(ou, baseDN) || ou.EndsWith("," + baseDN, StringComparison.OrdinalIgnoreCase))
                .Select(ou => new SearchResult(prefix + ou))
                .ToList();
            return new SearchResultCollection(results);
        }
    }
}
