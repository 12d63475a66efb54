// Stand-in for the PowerShell cmdlets of the ActiveDirectory module (Get-/Set-ADDefaultDomainPasswordPolicy,
// on the domain's default password policy) and of the MSOnline module (Connect-MsolService, Get-MsolUser,
// Set-MsolUserPassword, Set-MsolUser, Get-MsolPasswordPolicy, Get-MsolGroup, Get-MsolGroupMember,
// New-MsolUser, on the Azure AD tenant), all working on the host state (directory.json).
// As in PowerShell, a cmdlet's own failures are written as error records, while an unknown cmdlet or
// parameter, or an AD failure, is a terminating error that Invoke throws.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.ActiveDirectory.Management;
using Microsoft.Online.Administration;
using WindowsHost;

namespace System.Management.Automation
{
    internal class ShellSession
    {
        /// <summary>The tenant account signed in with Connect-MsolService, or null.</summary>
        internal string SignedIn;
    }

    internal static class Cmdlets
    {
        private const string NotConnected = "You must call the Connect-MsolService cmdlet before calling any other cmdlets.";
        private const string BadLogon = "Authentication Error: Bad username or password.";

        // A script: one cmdlet, optionally piped to where {$_.Property -eq "Value"}.
        private static readonly Regex Script = new Regex(
            @"^\s*([\w-]+)\s*(?:\|\s*(?:where|where-object|\?)\s*\{\s*\$_\.(\w+)\s+-eq\s+(?:""([^""]*)""|'([^']*)')\s*\})?\s*$",
            RegexOptions.IgnoreCase);

        private class CmdletError : Exception
        {
            public CmdletError(string message) : base(message) { }
        }

        internal static Collection<PSObject> Invoke(ShellSession session, Command command, List<ErrorRecord> errors)
        {
            if (!command.IsScript)
                return Run(session, command.CommandText, command.Parameters, errors);
            var match = Script.Match(command.CommandText);
            // Unlike PowerShell, which runs any script, text with parameters, several commands or
            // any other filter fails to match here and throws. The matched cmdlet then runs with
            // no parameters at all.
            if (!match.Success)
                throw new RuntimeException("The host runs a script of one cmdlet, optionally piped to where {$_.Property -eq \"Value\"}: " + command.CommandText);
            var output = Run(session, match.Groups[1].Value, new CommandParameter[0], errors);
            if (!match.Groups[2].Success)
                return output;
            var value = match.Groups[3].Success ? match.Groups[3].Value : match.Groups[4].Value;
            var property = match.Groups[2].Value;
            return new Collection<PSObject>(output.Where(o => AreEqual(o.Properties[property]?.Value, value)).ToList());
        }

        // PowerShell's -eq: the right side is converted to the left side's type (so "True" and "False"
        // are both $true); strings compare case-insensitively; a failed conversion is not equal.
        private static bool AreEqual(object left, string right)
        {
            if (left == null)
                return false;
            if (left is string)
                return string.Equals((string)left, right, StringComparison.OrdinalIgnoreCase);
            try
            {
                return left.Equals(LanguagePrimitives.ConvertTo(right, left.GetType()));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static Collection<PSObject> Run(ShellSession session, string name, IEnumerable<CommandParameter> parameters, List<ErrorRecord> errors)
        {
            var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in parameters)
                args[parameter.Name] = parameter.Value;

            switch (name.ToLowerInvariant())
            {
                case "get-addefaultdomainpasswordpolicy":
                    Bind(args, "Identity");
                    var domain = HostState.Read().Domain;
                    CheckIdentity(domain, args);
                    return new Collection<PSObject> { new PSObject(new ADDefaultDomainPasswordPolicy(domain)) };
                case "set-addefaultdomainpasswordpolicy":
                    if (!args.ContainsKey("Identity"))
                        throw new RuntimeException("Cannot process command because of one or more missing mandatory parameters: Identity.");
                    HostState.Change(d => SetADPolicy(d.Domain, args));
                    return new Collection<PSObject>();
                case "connect-msolservice":
                    Bind(args, "Credential");
                    Connect(session, Arg<PSCredential>(args, "Credential"), errors);
                    return new Collection<PSObject>();
                case "get-msoluser":
                    // -All is accepted but has no effect: every user is returned. The real
                    // Get-MsolUser without -All stops at its default maximum result count.
                    Bind(args, "UserPrincipalName", "All");
                    return Tenant(session, errors, false, t => args.ContainsKey("UserPrincipalName")
                        ? new List<HostUser> { FindUser(t, Arg<string>(args, "UserPrincipalName")) }
                        : t.Users).Select(u => new PSObject(ToUser(u))).ToCollection();
                case "set-msoluserpassword":
                    Bind(args, "UserPrincipalName", "NewPassword", "ForceChangePassword");
                    Tenant(session, errors, true, t =>
                    {
                        var user = FindUser(t, Arg<string>(args, "UserPrincipalName"));
                        user.Password = Arg<string>(args, "NewPassword");
                        user.MustChangePassword = !args.ContainsKey("ForceChangePassword") || Arg<bool>(args, "ForceChangePassword");
                        user.LastPasswordChangeTimestamp = DateTime.UtcNow;
                        return new object[0];
                    });
                    return new Collection<PSObject>();
                case "set-msoluser":
                    Bind(args, "UserPrincipalName", "BlockCredential");
                    Tenant(session, errors, true, t =>
                    {
                        var user = FindUser(t, Arg<string>(args, "UserPrincipalName"));
                        if (args.ContainsKey("BlockCredential"))
                            user.BlockCredential = Arg<bool>(args, "BlockCredential");
                        return new object[0];
                    });
                    return new Collection<PSObject>();
                case "get-msolpasswordpolicy":
                    Bind(args, "DomainName");
                    return Tenant(session, errors, false, t =>
                    {
                        var domainName = Arg<string>(args, "DomainName");
                        if (!t.Domains.Contains(domainName ?? "", StringComparer.OrdinalIgnoreCase))
                            throw new CmdletError(string.Format("Domain not found.  Domain: {0}.", domainName));
                        // Only ValidityPeriod is filled from the tenant. NotificationDays, which
                        // the real cmdlet also reports, stays at its default.
                        return new[] { new Microsoft.Online.Administration.PasswordPolicy { ValidityPeriod = (uint)t.ValidityPeriodDays } };
                    }).Select(p => new PSObject(p)).ToCollection();
                case "get-msoldomain":
                    Bind(args);
                    return Tenant(session, errors, false, t => t.Domains)
                        .Select(d => new PSObject(new Microsoft.Online.Administration.Domain { Name = d })).ToCollection();
                case "get-msolgroup":
                    Bind(args, "GroupType", "All");
                    // The tenant's groups are all security groups.
                    return Tenant(session, errors, false, t => !args.ContainsKey("GroupType") || "Security".Equals(Arg<string>(args, "GroupType"), StringComparison.OrdinalIgnoreCase)
                        ? t.Groups : new List<HostGroup>())
                        .Select(g => new PSObject(new Microsoft.Online.Administration.Group { ObjectId = ObjectId("group:" + g.Name), DisplayName = g.Name })).ToCollection();
                case "get-msolgroupmember":
                    Bind(args, "GroupObjectId", "All");
                    return Tenant(session, errors, false, t =>
                    {
                        var id = Arg<Guid>(args, "GroupObjectId");
                        var group = t.Groups.Find(g => ObjectId("group:" + g.Name) == id);
                        if (group == null)
                            throw new CmdletError(string.Format("Group Not Found.  Group: {0}.", id));
                        return group.Members.Select(m => t.Users.Find(u => DirectoryHost.Same(u.Upn, m)))
                            .Where(u => u != null).Select(u => new GroupMember { EmailAddress = u.Mail ?? u.Upn }).ToList();
                    }).Select(m => new PSObject(m)).ToCollection();
                case "new-msoluser":
                    Bind(args, "UserPrincipalName", "DisplayName");
                    return Tenant(session, errors, true, t => new[] { NewUser(t, Arg<string>(args, "UserPrincipalName"), Arg<string>(args, "DisplayName")) })
                        .Select(u => new PSObject(ToUser(u))).ToCollection();
                default:
                    throw new RuntimeException(string.Format("The term '{0}' is not recognized as the name of a cmdlet, function, script file, or operable program.", name));
            }
        }

        private static void Bind(Dictionary<string, object> args, params string[] names)
        {
            var unknown = args.Keys.FirstOrDefault(k => !names.Contains(k, StringComparer.OrdinalIgnoreCase));
            if (unknown != null)
                throw new RuntimeException(string.Format("A parameter cannot be found that matches parameter name '{0}'.", unknown));
        }

        private static T Arg<T>(Dictionary<string, object> args, string name)
        {
            object value;
            return args.TryGetValue(name, out value) && value != null ? (T)LanguagePrimitives.ConvertTo(value, typeof(T)) : default(T);
        }

        private static Collection<T> ToCollection<T>(this IEnumerable<T> items)
        {
            return new Collection<T>(items.ToList());
        }

        private static void CheckIdentity(HostDomain domain, Dictionary<string, object> args)
        {
            if (domain == null || string.IsNullOrEmpty(domain.Name))
                throw new RuntimeException("Unable to find a default server with Active Directory Web Services running.");
            var identity = Arg<string>(args, "Identity");
            var dn = DirectoryHost.DomainDN(domain.Name);
            if (identity != null && !DirectoryHost.Same(identity, domain.Name) && !DirectoryHost.Same(identity, dn) && !DirectoryHost.Same(identity, DirectoryHost.NetBiosName(domain)))
                throw new RuntimeException(string.Format("Cannot find an object with identity: '{0}' under: '{1}'.", identity, dn));
        }

        private static object SetADPolicy(HostDomain domain, Dictionary<string, object> args)
        {
            CheckIdentity(domain, args);
            var policy = new ADDefaultDomainPasswordPolicy(domain);
            foreach (var arg in args.Where(a => !DirectoryHost.Same(a.Key, "Identity")))
            {
                var property = typeof(ADDefaultDomainPasswordPolicy).GetProperty(arg.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null || !property.CanWrite)
                    throw new RuntimeException(string.Format("A parameter cannot be found that matches parameter name '{0}'.", arg.Key));
                property.SetValue(policy, LanguagePrimitives.ConvertTo(arg.Value, property.PropertyType));
            }
            policy.CopyTo(domain.PasswordPolicy);
            return null;
        }

        private static void Connect(ShellSession session, PSCredential credential, List<ErrorRecord> errors)
        {
            if (credential == null)
                throw new RuntimeException("Cannot process command because of one or more missing mandatory parameters: Credential.");
            session.SignedIn = null;
            var user = HostState.Read().Tenant.Users.Find(u => DirectoryHost.Same(u.Upn, credential.UserName));
            if (user == null)
                errors.Add(new ErrorRecord(string.Format("Authentication Error: The user account {0} does not exist in the directory.", credential.UserName)));
            else if (user.BlockCredential || user.Password != PlainText(credential.Password))
                errors.Add(new ErrorRecord(BadLogon));
            else
                session.SignedIn = user.Upn;
        }

        /// <summary>Runs a tenant cmdlet for a signed-in session (writing the state back when asked).</summary>
        private static IEnumerable<T> Tenant<T>(ShellSession session, List<ErrorRecord> errors, bool write, Func<HostTenant, IEnumerable<T>> body)
        {
            if (session.SignedIn == null)
            {
                errors.Add(new ErrorRecord(NotConnected));
                return new T[0];
            }
            try
            {
                return write ? HostState.Change(d => body(d.Tenant).ToList()) : body(HostState.Read().Tenant).ToList();
            }
            catch (CmdletError e)
            {
                errors.Add(new ErrorRecord(e.Message));
                return new T[0];
            }
        }

        private static HostUser FindUser(HostTenant tenant, string upn)
        {
            var user = tenant.Users.Find(u => DirectoryHost.Same(u.Upn, upn));
            if (user == null)
                throw new CmdletError(string.Format("User Not Found.  User: {0}.", upn));
            return user;
        }

        private static HostUser NewUser(HostTenant tenant, string upn, string displayName)
        {
            var at = (upn ?? "").IndexOf('@');
            if (at < 1 || !tenant.Domains.Contains(upn.Substring(at + 1), StringComparer.OrdinalIgnoreCase))
                throw new CmdletError("The domain portion of the UserPrincipalName property is invalid. You must use one of the verified domains in your company.");
            if (tenant.Users.Exists(u => DirectoryHost.Same(u.Upn, upn)))
                throw new CmdletError("Another object with the same value for property userPrincipalName already exists.");
            // Without -Password the service makes a random one that must be changed at first sign-in.
            var user = new HostUser
            {
                Upn = upn,
                Sam = upn.Substring(0, at),
                Name = displayName,
                Password = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, 12) + "a1!",
                MustChangePassword = true,
                LastPasswordChangeTimestamp = DateTime.UtcNow
            };
            tenant.Users.Add(user);
            return user;
        }

        private static User ToUser(HostUser u)
        {
            return new User
            {
                UserPrincipalName = u.Upn,
                FirstName = u.GivenName,
                LastName = u.Surname,
                PhoneNumber = u.Phone,
                BlockCredential = u.BlockCredential,
                PasswordNeverExpires = u.PasswordNeverExpires,
                LastPasswordChangeTimestamp = u.LastPasswordChangeTimestamp
            };
        }

        // The tenant keeps no ids: one is made from the name, so it is the same on every call.
        private static Guid ObjectId(string name)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name.ToLowerInvariant())));
        }

        private static string PlainText(SecureString secure)
        {
            var bstr = Marshal.SecureStringToBSTR(secure);
            try
            {
                return Marshal.PtrToStringBSTR(bstr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(bstr);
            }
        }
    }
}

namespace Microsoft.ActiveDirectory.Management
{
    /// <summary>The object Get-ADDefaultDomainPasswordPolicy writes for the domain's default policy.</summary>
    public class ADDefaultDomainPasswordPolicy
    {
        internal ADDefaultDomainPasswordPolicy(HostDomain domain)
        {
            var policy = domain.PasswordPolicy;
            DistinguishedName = DirectoryHost.DomainDN(domain.Name);
            ComplexityEnabled = policy.ComplexityEnabled;
            LockoutThreshold = policy.LockoutThreshold;
            MaxPasswordAge = TimeSpan.FromDays(policy.MaxPasswordAgeDays);
            MinPasswordAge = TimeSpan.FromDays(policy.MinPasswordAgeDays);
            MinPasswordLength = policy.MinPasswordLength;
            PasswordHistoryCount = policy.PasswordHistoryCount;
            ReversibleEncryptionEnabled = policy.ReversibleEncryptionEnabled;
        }

        /// <summary>
        /// The real policy object also carries LockoutDuration and LockoutObservationWindow. This
        /// stub has neither, so Set-ADDefaultDomainPasswordPolicy given either of them fails at the
        /// property lookup in SetADPolicy with "parameter cannot be found".
        /// </summary>
        public bool ComplexityEnabled { get; set; }
        public string DistinguishedName { get; }
        public int LockoutThreshold { get; set; }
        public TimeSpan MaxPasswordAge { get; set; }
        public TimeSpan MinPasswordAge { get; set; }
        public int MinPasswordLength { get; set; }
        public int PasswordHistoryCount { get; set; }
        public bool ReversibleEncryptionEnabled { get; set; }

        public ICollection<string> PropertyNames
        {
            get { return GetType().GetProperties().Select(p => p.Name).Where(n => n != "PropertyNames" && n != "PropertyCount").ToList(); }
        }

        public int PropertyCount { get { return PropertyNames.Count; } }

        internal void CopyTo(HostPasswordPolicy policy)
        {
            policy.ComplexityEnabled = ComplexityEnabled;
            policy.LockoutThreshold = LockoutThreshold;
            // Ages are stored as whole days because TotalDays is truncated, so a MaxPasswordAge of
            // 1.5 days comes back as 1 day. AD keeps these ages at finer precision.
            policy.MaxPasswordAgeDays = (int)MaxPasswordAge.TotalDays;
            policy.MinPasswordAgeDays = (int)MinPasswordAge.TotalDays;
            policy.MinPasswordLength = MinPasswordLength;
            policy.PasswordHistoryCount = PasswordHistoryCount;
            policy.ReversibleEncryptionEnabled = ReversibleEncryptionEnabled;
        }
    }
}
