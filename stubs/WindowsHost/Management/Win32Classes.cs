// Stand-in for the WMI providers of the classes the code asks for: Win32_Service (from the services map
// of the computer, with the methods ChangeStartMode and Change writing it) and Win32_UserAccount (the
// local accounts of directory.json).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.ServiceProcess;

namespace WindowsHost
{
    internal static class Win32Classes
    {
        public static List<ManagementObject> Instances(string computer, string className)
        {
            string folder = ServiceMap.Folder(computer);
            if (DirectoryHost.Same(className, "Win32_Service"))
                return ServiceMap.All(folder).Select(s => Service(computer, folder, s)).ToList();
            if (DirectoryHost.Same(className, "Win32_UserAccount"))
            {
                // Only the local accounts of this machine are listed here, and none for another
                // computer, whereas Windows also answers for remote computers and lists domain
                // accounts unless the query limits itself to local ones.
                if (folder != ServiceMap.Folder(null))
                    return new List<ManagementObject>();
                var dir = HostState.Read();
                string machine = DirectoryHost.MachineName(dir);
                return dir.Machine.Users.Select(u => new ManagementObject(computer, className, u.Sam, new Dictionary<string, object>
                {
                    { "Name", u.Sam }, { "Domain", machine }, { "LocalAccount", true }, { "SIDType", (byte)1 },
                    { "Disabled", !u.Enabled }, { "Lockout", u.Locked }
                })).ToList();
            }
            throw new ManagementException("Invalid class");
        }

        private static ManagementObject Service(string computer, string folder, ServiceRecord s)
        {
            string state = ServiceMap.StateOf(s);
            return new ManagementObject(computer, "Win32_Service", s.Name, new Dictionary<string, object>
            {
                { "Name", s.Name }, { "PathName", s.PathName }, { "StartName", s.StartName },
                { "StartMode", s.StartMode == ServiceStartMode.Automatic.ToString() ? "Auto" : s.StartMode },
                { "State", state == "StartPending" ? "Start Pending" : state == "StopPending" ? "Stop Pending" : state },
                { "ProcessId", (uint)(state == "Stopped" ? 0 : s.ProcessId) }
            });
        }

        /// <summary>Runs a method of an instance; the result is the method's ReturnValue.</summary>
        public static uint Invoke(string computer, string className, string key, string method, object[] args)
        {
            string folder = ServiceMap.Folder(computer);
            if (!DirectoryHost.Same(className, "Win32_Service") || !ServiceMap.Exists(folder, key))
                throw new ManagementException("Not found");
            if (DirectoryHost.Same(method, "ChangeStartMode"))
            {
                ServiceStartMode mode;
                if (!Enum.TryParse(Convert.ToString(args[0]), true, out mode) || !Enum.IsDefined(typeof(ServiceStartMode), mode))
                    return 21;   // Invalid Parameter
                return ServiceMap.Change(folder, key, r => { r.StartMode = mode.ToString(); return 0u; });
            }
            if (DirectoryHost.Same(method, "Change"))
            {
                // Change(DisplayName, PathName, ServiceType, ErrorControl, StartMode, DesktopInteract,
                //        StartName, StartPassword, LoadOrderGroup, LoadOrderGroupDependencies, ServiceDependencies)
                string startName = args.Length > 6 ? args[6] as string : null;
                string password = args.Length > 7 ? args[7] as string : null;
                // Only StartName and StartPassword are applied here, and the display name, path,
                // start mode and other Change arguments are ignored, unlike Windows, which sets
                // every one that is not null.
                return ServiceMap.Change(folder, key, r =>
                {
                    if (startName != null) r.StartName = startName;
                    if (password != null) r.StartPassword = password;
                    return 0u;
                });
            }
            // StartService, StopService and the other Win32_Service methods not handled above
            // throw Invalid method here, though Windows provides them.
            throw new ManagementException("Invalid method");
        }
    }
}
