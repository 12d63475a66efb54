// Stand-in for System.Management (WMI): object paths, scopes on this or another computer
// (\\<computer>\root\cimv2), WQL "SELECT * FROM <class> [WHERE <property> = | LIKE '<value>']" queries
// and method calls, answered by Win32Classes from the host state.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using WindowsHost;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; set; }

        /// <summary>The computer of a path starting with \\computer\, or null for this one.</summary>
        internal static string Computer(string path)
        {
            return path != null && path.StartsWith(@"\\") ? path.Substring(2).Split('\\')[0] : null;
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = new ManagementPath(path);
        }

        public ManagementPath Path { get; set; }

        public void Connect()
        {
            ServiceMap.Folder(ManagementPath.Computer(Path.Path));
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    public class ManagementObject : Component
    {
        private readonly string computer, className, key;
        private Dictionary<string, object> properties;

        /// <summary>An object path such as \\computer\root\cimv2:Win32_Service.Name='Pelrevio'.</summary>
        public ManagementObject(ManagementPath path)
        {
            // Only object paths keyed by Name are accepted here, and any other key property throws
            // Invalid object path, whereas System.Management accepts a path keyed by any key
            // property of the class.
            var match = Regex.Match(path.Path, @"^(?:.*:)?(\w+)\.Name=['""](.*)['""]$");
            if (!match.Success)
                throw new ManagementException("Invalid object path");
            computer = ManagementPath.Computer(path.Path);
            className = match.Groups[1].Value;
            key = match.Groups[2].Value;
        }

        internal ManagementObject(string computer, string className, string key, Dictionary<string, object> properties)
        {
            this.computer = computer;
            this.className = className;
            this.key = key;
            this.properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string propertyName]
        {
            get
            {
                if (properties == null)
                {
                    var found = Win32Classes.Instances(computer, className).FirstOrDefault(o => string.Equals(o.key, key, StringComparison.OrdinalIgnoreCase));
                    if (found == null)
                        throw new ManagementException("Not found");
                    properties = found.properties;
                }
                object value;
                if (!properties.TryGetValue(propertyName, out value))
                    throw new ManagementException("Not found");
                return value;
            }
        }

        /// <summary>Runs a WMI method; returns its ReturnValue (0 on success).</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            // Clearing the cached properties makes the next read fetch the instance again, so a
            // value changed by the method shows at once, whereas System.Management keeps the old
            // values until Get is called.
            properties = null;
            return Win32Classes.Invoke(computer, className, key, methodName, args ?? new object[0]);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        /// <summary>
        /// Disposing does nothing in this stub, while the real collection releases the WMI objects
        /// behind it.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : Component
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(string queryString) : this(new ManagementScope(@"root\cimv2"), new ObjectQuery(queryString)) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only a single WHERE condition, with = or LIKE against a quoted value, is understood
            // here, and any other WQL, such as AND, OR or <>, throws Invalid query, unlike WMI.
            var match = Regex.Match(query.QueryString, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*(=|LIKE)\s*['""](.*)['""])?\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new ManagementException("Invalid query");
            var found = Win32Classes.Instances(ManagementPath.Computer(scope.Path.Path), match.Groups[1].Value);
            if (match.Groups[2].Success)
            {
                // Here LIKE knows only % and _, so a [ ] character range, which WQL LIKE supports,
                // is matched as literal brackets.
                string pattern = match.Groups[3].Value == "="
                    ? Regex.Escape(match.Groups[4].Value)
                    : string.Concat(match.Groups[4].Value.Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString())));
                var wanted = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                found = found.Where(o => wanted.IsMatch(Convert.ToString(o[match.Groups[2].Value]))).ToList();
            }
            return new ManagementObjectCollection(found);
        }
    }
}
