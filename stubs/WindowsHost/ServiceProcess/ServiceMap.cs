// Stand-in for the Windows service control manager's database: one JSON file per service in
// HostState.ServicesFolder (services/<Name>.json), holding what the SCM keeps (exe path, start mode,
// logon account) and, while the service runs, its process id, its state and the queue of control
// requests that ServiceBase.Run in that process takes. Services of other computers (reached through
// WMI) sit in services/<COMPUTER>/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WindowsHost
{
    public class ServiceRecord
    {
        public string Name { get; set; }
        public string PathName { get; set; }
        public string StartMode { get; set; } = "Manual";   // a System.ServiceProcess.ServiceStartMode name
        public string StartName { get; set; } = "LocalSystem";
        public string StartPassword { get; set; }
        public int ProcessId { get; set; }
        public string State { get; set; } = "Stopped";       // StartPending, Running, StopPending, Stopped
        public List<string> Commands { get; set; } = new List<string>();   // "stop" or a custom command number
    }

    public static class ServiceMap
    {
        /// <summary>Environment variable naming the service to a process the SCM stand-in starts.</summary>
        public const string ServiceVariable = "WINDOWS_HOST_SERVICE";

        /// <summary>The services folder of a computer: this one for null, ".", localhost or its own name.</summary>
        public static string Folder(string computer)
        {
            if (string.IsNullOrEmpty(computer))
                return HostState.ServicesFolder;
            var dir = HostState.Read();
            if (DirectoryHost.IsLocalMachine(dir, computer))
                return HostState.ServicesFolder;
            var known = (dir.Domain?.DomainControllers ?? new List<string>())
                .Concat((dir.Domain?.Computers ?? new List<HostComputer>()).Select(c => c.Name));
            var name = known.FirstOrDefault(k => DirectoryHost.Same(k, computer) || DirectoryHost.Same(k.Split('.')[0], computer.Split('.')[0]));
            if (name == null)
                throw new System.Runtime.InteropServices.COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
            var folder = Path.Combine(HostState.ServicesFolder, name.Split('.')[0].ToUpperInvariant());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string FileOf(string folder, string name)
        {
            return Path.Combine(folder, name + ".json");
        }

        public static bool Exists(string folder, string name)
        {
            return !string.IsNullOrEmpty(name) && File.Exists(FileOf(folder, name));
        }

        public static ServiceRecord Read(string folder, string name)
        {
            return HostState.ReadJson<ServiceRecord>(FileOf(folder, name));
        }

        public static IEnumerable<ServiceRecord> All(string folder)
        {
            return Directory.GetFiles(folder, "*.json").Select(f => HostState.ReadJson<ServiceRecord>(f));
        }

        /// <summary>Reads the record, lets the change run on it and writes it back, under the service's own lock.</summary>
        public static T Change<T>(string folder, string name, Func<ServiceRecord, T> change)
        {
            return HostState.Locked(FileOf(folder, name) + ".lock", () =>
            {
                var record = Read(folder, name);
                var result = change(record);
                HostState.WriteJson(FileOf(folder, name), record);
                return result;
            });
        }

        /// <summary>The state a caller sees: the recorded one while the recorded process lives, else Stopped.</summary>
        public static string StateOf(ServiceRecord record)
        {
            return record.ProcessId != 0 && IsAlive(record.ProcessId) ? record.State : "Stopped";
        }

        private static bool IsAlive(int pid)
        {
            try
            {
                var stat = File.ReadAllText("/proc/" + pid + "/stat");
                return stat.Length > stat.LastIndexOf(')') + 2 && stat[stat.LastIndexOf(')') + 2] != 'Z';
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
