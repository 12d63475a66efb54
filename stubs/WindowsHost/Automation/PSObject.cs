// Stand-in for System.Management.Automation (PowerShell): PSObject, PSMemberInfo, PSMemberTypes,
// PSCredential, ErrorRecord and RuntimeException. A PSObject adapts the public properties and
// methods of the .NET object it wraps, as PowerShell's .NET adapter does; setting a property
// member's Value writes it through to that object.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security;

namespace System.Management.Automation
{
    [Flags]
    public enum PSMemberTypes
    {
        Property = 4,
        Method = 64
    }

    public class PSObject
    {
        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public object BaseObject { get; }

        public object ImmediateBaseObject { get { return BaseObject; } }

        public PSMemberInfoCollection<PSMemberInfo> Properties
        {
            get
            {
                return new PSMemberInfoCollection<PSMemberInfo>(BaseObject.GetType()
                    .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.GetIndexParameters().Length == 0)
                    .Select(p => new PSMemberInfo(BaseObject, p)));
            }
        }

        /// <summary>
        /// Lists the adapted properties followed by one entry per public method name, whereas
        /// PowerShell's collection also holds the psobject, psbase and other member sets and any
        /// extended members.
        /// </summary>
        public PSMemberInfoCollection<PSMemberInfo> Members
        {
            get
            {
                var methods = BaseObject.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => !m.IsSpecialName).Select(m => m.Name).Distinct()
                    .Select(name => new PSMemberInfo(name));
                return new PSMemberInfoCollection<PSMemberInfo>(Properties.Concat(methods));
            }
        }
    }

    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSMemberInfo
    {
        private readonly List<T> members;

        internal PSMemberInfoCollection(IEnumerable<T> members)
        {
            this.members = members.ToList();
        }

        /// <summary>The member of that name (case-insensitive), or null.</summary>
        public T this[string name]
        {
            get { return members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<T> GetEnumerator() { return members.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class PSMemberInfo
    {
        private readonly object owner;
        private readonly PropertyInfo property;

        internal PSMemberInfo(object owner, PropertyInfo property)
        {
            this.owner = owner;
            this.property = property;
            Name = property.Name;
            MemberType = PSMemberTypes.Property;
        }

        internal PSMemberInfo(string methodName)
        {
            Name = methodName;
            MemberType = PSMemberTypes.Method;
        }

        public string Name { get; }

        public PSMemberTypes MemberType { get; }

        public string TypeNameOfValue
        {
            get { return property != null ? property.PropertyType.FullName : "System.Management.Automation.PSMethod"; }
        }

        public object Value
        {
            get { return property != null ? property.GetValue(owner) : this; }
            set
            {
                if (property == null || !property.CanWrite)
                    throw new RuntimeException(string.Format("\"{0}\" is a ReadOnly property.", Name));
                property.SetValue(owner, LanguagePrimitives.ConvertTo(value, property.PropertyType));
            }
        }
    }

    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            if (userName == null)
                throw new ArgumentNullException("userName");
            if (password == null)
                throw new ArgumentNullException("password");
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }

        public SecureString Password { get; }
    }

    /// <summary>A non-terminating error written by a cmdlet; its text is the message.</summary>
    public class ErrorRecord
    {
        private readonly string message;

        internal ErrorRecord(string message)
        {
            this.message = message;
        }

        public override string ToString()
        {
            return message;
        }
    }

    /// <summary>A terminating error: Invoke throws it.</summary>
    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message) { }
    }

    /// <summary>PowerShell's conversion of an argument to a parameter's or property's type.</summary>
    internal static class LanguagePrimitives
    {
        /// <summary>
        /// Handles fewer cases than PowerShell does. Null and instances of the target pass through,
        /// and a string target takes ToString. A string converts to bool (non-empty is true, as in
        /// PowerShell), TimeSpan or Guid. All else goes to Convert.ChangeType, so conversions
        /// PowerShell makes through constructors or Parse methods throw here.
        /// </summary>
        internal static object ConvertTo(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || target.IsInstanceOfType(value))
                return value;
            if (target == typeof(string))
                return value.ToString();
            var text = value as string;
            if (target == typeof(bool) && text != null)
                return text.Length > 0;
            if (target == typeof(TimeSpan) && text != null)
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            if (target == typeof(Guid) && text != null)
                return Guid.Parse(text);
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
