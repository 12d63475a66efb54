// Stand-in for the Windows hosts: the state that the directory, WMI, service-control and
// PowerShell stand-ins share. It lives in one folder, WINDOWS_HOST_DIR (default: <temp>/windows-host),
// holding directory.json (domain, users, groups, computers, OUs, local accounts, Azure AD tenant)
// and services/ (one file per service). Every operation reads the file afresh and writes back its
// changes, so several processes (agent, updater, tests) see one host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

namespace WindowsHost
{
    public class HostUser
    {
        public string Sam { get; set; }
        public string Upn { get; set; }
        public string Password { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Locked { get; set; }
        public bool PasswordNeverExpires { get; set; }
        public DateTime? PasswordLastSet { get; set; }
        public DateTime? AccountExpires { get; set; }
        public bool MustChangePassword { get; set; }
        public string Name { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Description { get; set; }
        public string Mail { get; set; }
        public string Phone { get; set; }
        public string OU { get; set; }
        public List<string> Groups { get; set; } = new List<string>();
        // Azure AD (MSOnline) only
        public bool BlockCredential { get; set; }
        public DateTime? LastPasswordChangeTimestamp { get; set; }
        // Relative dates for the sample file (days before / after today, UTC); turned into
        // PasswordLastSet (LastPasswordChangeTimestamp for tenant users) and AccountExpires on reading.
        public int? PasswordSetDaysAgo { get; set; }
        public int? AccountExpiresInDays { get; set; }
    }

    public class HostGroup
    {
        public string Name { get; set; }
        public List<string> Members { get; set; } = new List<string>();
    }

    public class HostComputer
    {
        public string Name { get; set; }
        public string DistinguishedName { get; set; }
        public string Password { get; set; }
        public DateTime? PasswordLastSet { get; set; }
    }

    public class HostPasswordPolicy
    {
        public int MaxPasswordAgeDays { get; set; } = 42;
        public int MinPasswordAgeDays { get; set; } = 1;
        public int MinPasswordLength { get; set; } = 7;
        public int PasswordHistoryCount { get; set; } = 24;
        public bool ComplexityEnabled { get; set; } = true;
        public int LockoutThreshold { get; set; }
        public bool ReversibleEncryptionEnabled { get; set; }
    }

    public class HostDomain
    {
        public string Name { get; set; }
        public List<string> DomainControllers { get; set; } = new List<string>();
        public HostPasswordPolicy PasswordPolicy { get; set; } = new HostPasswordPolicy();
        public List<HostUser> Users { get; set; } = new List<HostUser>();
        public List<HostGroup> Groups { get; set; } = new List<HostGroup>();
        public List<HostComputer> Computers { get; set; } = new List<HostComputer>();
        public List<string> OrganizationalUnits { get; set; } = new List<string>();
    }

    public class HostMachine
    {
        public string Name { get; set; }
        public int MaxPasswordAgeDays { get; set; } = 42;
        public List<HostUser> Users { get; set; } = new List<HostUser>();
        public List<HostGroup> Groups { get; set; } = new List<HostGroup>();
    }

    public class HostTenant
    {
        public List<string> Domains { get; set; } = new List<string>();
        public int ValidityPeriodDays { get; set; } = 90;
        public List<HostUser> Users { get; set; } = new List<HostUser>();
        public List<HostGroup> Groups { get; set; } = new List<HostGroup>();
    }

    public class HostDirectory
    {
        public HostDomain Domain { get; set; }
        public HostMachine Machine { get; set; } = new HostMachine();
        public HostTenant Tenant { get; set; } = new HostTenant();
    }

    public static class HostState
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static string Folder
        {
            get {
                var dir = Environment.GetEnvironmentVariable("WINDOWS_HOST_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Path.GetTempPath(), "windows-host");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string DirectoryFile { get { return Path.Combine(Folder, "directory.json"); } }

        public static string ServicesFolder
        {
            get {
                var dir = Path.Combine(Folder, "services");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Reads directory.json; a host without one is a workgroup machine with no users.</summary>
        public static HostDirectory Read()
        {
            return WithLock(() => Load());
        }

        /// <summary>Reads directory.json, lets the change run on it and writes it back.</summary>
        public static T Change<T>(Func<HostDirectory, T> change)
        {
            return WithLock(() => {
                var dir = Load();
                var result = change(dir);
                File.WriteAllText(DirectoryFile, Json.Serialize(dir));
                return result;
            });
        }

        public static void Change(Action<HostDirectory> change)
        {
            Change<object>(d => { change(d); return null; });
        }

        private static HostDirectory Load()
        {
            var dir = File.Exists(DirectoryFile) ? Json.Deserialize<HostDirectory>(File.ReadAllText(DirectoryFile)) : null;
            dir = dir ?? new HostDirectory();
            dir.Machine = dir.Machine ?? new HostMachine();
            dir.Tenant = dir.Tenant ?? new HostTenant();
            var today = DateTime.UtcNow.Date;
            var all = new List<HostUser>(dir.Machine.Users);
            if (dir.Domain != null)
                all.AddRange(dir.Domain.Users);
            foreach (var user in all)
            {
                if (user.PasswordSetDaysAgo.HasValue)
                    user.PasswordLastSet = today.AddDays(-user.PasswordSetDaysAgo.Value);
                if (user.AccountExpiresInDays.HasValue)
                    user.AccountExpires = today.AddDays(user.AccountExpiresInDays.Value);
                user.PasswordSetDaysAgo = user.AccountExpiresInDays = null;
            }
            foreach (var user in dir.Tenant.Users)
            {
                if (user.PasswordSetDaysAgo.HasValue)
                    user.LastPasswordChangeTimestamp = today.AddDays(-user.PasswordSetDaysAgo.Value);
                user.PasswordSetDaysAgo = null;
            }
            return dir;
        }

        public static T ReadJson<T>(string path) where T : new()
        {
            return WithLock(() => File.Exists(path) ? Json.Deserialize<T>(File.ReadAllText(path)) : new T());
        }

        public static void WriteJson(string path, object value)
        {
            WithLock<object>(() => { File.WriteAllText(path, Json.Serialize(value)); return null; });
        }

        // A lock file made with CreateNew (atomic across processes) keeps processes from reading a
        // half-written file; one left by a killed process is dropped after ten seconds.
        private static T WithLock<T>(Func<T> action)
        {
            return Locked(Path.Combine(Folder, ".lock"), action);
        }

        public static T Locked<T>(string lockPath, Func<T> action)
        {
            for (int i = 0; ; i++)
            {
                FileStream lockFile;
                try { lockFile = new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose); }
                catch (IOException) when (i < 400)
                {
                    try { if (File.GetLastWriteTimeUtc(lockPath) < DateTime.UtcNow.AddSeconds(-10)) File.Delete(lockPath); } catch (IOException) { }
                    Thread.Sleep(25);
                    continue;
                }
                using (lockFile)
                    return action();
            }
        }
    }
}
