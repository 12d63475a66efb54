using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using QuataTra.Client.Common;
using QuataTra.Common;
using QuataTra.Services.Base;
using GarbeVioUpdater;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using WindowsHost;
using Xunit;
using Commands = QuataTra.Common.QuataTraServices.ServiceCommands;

namespace QuataTra.Tests
{
    /// <summary>
    /// The built agent and updater (build/Pelrevio and build/Pelrevio/Updater) copied into a
    /// temporary install folder and registered as the Pelrevio and PelrevioUpdater services of a
    /// fresh host state. Dispose stops them and puts back the registry values that they or the test
    /// changed (HKLM\SOFTWARE\Pelrevio, the installer's display version, the host OS name).
    /// </summary>
    internal sealed class PelrevioInstall : IDisposable
    {
        private const string PelrevioKey = @"SOFTWARE\Pelrevio";
        private const string WindowsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private static readonly string DisplayKey = (RegHelper.UNINSTALL_KEYPATH + "\\" + RegHelper.PELREVIO_PRODUCTCODE).Replace(@"HKEY_LOCAL_MACHINE\", "");
        private readonly PelrevioRegistry registry = new PelrevioRegistry();
        private readonly object savedDisplayVersion = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + DisplayKey, RegHelper.REGVERSION_KEY, null);
        public readonly string Host, Dir, Updater;

        public PelrevioInstall()
        {
            Host = TestHost.Prepare();
            Dir = Path.Combine(Host, "Pelrevio");
            Updater = Path.Combine(Dir, "Updater");
            string build = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(build, "Security.sln")))
                build = Path.GetDirectoryName(build.TrimEnd('/'));
            build = Path.Combine(build, "build", "Pelrevio");
            CopyProgram(build, Dir);
            CopyProgram(Path.Combine(build, "Updater"), Updater);
            Register("Pelrevio", Path.Combine(Dir, "pelrevio.exe"));
            Register("PelrevioUpdater", Path.Combine(Updater, "GarbeVioUpdater.exe"));
            FlushRegistry();
        }

        public Version AgentVersion => new Version(FileVersionInfo.GetVersionInfo(Path.Combine(Dir, "pelrevio.exe")).FileVersion);

        public string UpdaterLog => Path.Combine(Updater, "Logs", "garbevioupdater.log");

        public string AgentLog => Path.Combine(Dir, "Logs", "garbevio.log");

        public ServiceRecord Service(string name) => ServiceMap.Read(HostState.ServicesFolder, name);

        /// <summary>
        /// Writes what this process changed in the registry to Mono's store, so that the services
        /// started afterwards read it (Mono writes a changed key a few seconds later otherwise).
        /// </summary>
        public static void FlushRegistry()
        {
            foreach (string path in new[] { PelrevioKey, WindowsKey })
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
                    key.Flush();
        }

        /// <summary>
        /// Waits until the file holds the text (at most the given seconds) and gives its content.
        /// </summary>
        public static string WaitFor(string file, string text, int seconds)
        {
            for (DateTime until = DateTime.UtcNow.AddSeconds(seconds); ; Thread.Sleep(250))
            {
                string content = "";
                if (File.Exists(file))
                    using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        content = reader.ReadToEnd();
                if (content.Contains(text) || DateTime.UtcNow > until)
                    return content;
            }
        }

        public static void WaitUntil(Func<bool> condition, int seconds)
        {
            for (DateTime until = DateTime.UtcNow.AddSeconds(seconds); !condition() && DateTime.UtcNow < until; )
                Thread.Sleep(250);
        }

        public void Dispose()
        {
            var pids = new[] { "Pelrevio", "PelrevioUpdater" }.Select(x => Service(x).ProcessId).Where(x => x != 0).ToList();
            ServiceHelper.StopService("PelrevioUpdater");
            ServiceHelper.StopService("Pelrevio");
            // Mono writes a process's registry changes when it exits: put the values back after that.
            WaitUntil(() => pids.All(x => !Directory.Exists("/proc/" + x)), 30);

            registry.Dispose();
            if (savedDisplayVersion == null)
                Registry.LocalMachine.DeleteSubKeyTree(DisplayKey, false);
            else
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + DisplayKey, RegHelper.REGVERSION_KEY, savedDisplayVersion);
            Directory.Delete(Host, true);
        }

        private static void CopyProgram(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from).Where(x => new[] { ".exe", ".dll", ".config" }.Contains(Path.GetExtension(x))))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }

        private static void Register(string name, string exe)
        {
            HostState.WriteJson(ServiceMap.FileOf(HostState.ServicesFolder, name), new ServiceRecord { Name = name, PathName = exe, StartMode = "Automatic" });
        }
    }

    /// <summary>
    /// The updater as users run it: the PelrevioUpdater service (Program.Main -> Service1 ->
    /// UpdaterService) started through the service-control stand-in, beside the agent service, with
    /// the vault stand-in on a free loopback port holding the stable versions and their zips.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        private readonly PelrevioInstall install = new PelrevioInstall();
        private readonly TestVault vault = new TestVault();

        public UpdaterTests()
        {
            // The keys the agent was installed with; the updater authorizes with them.
            vault.StoreKeys();
            PelrevioInstall.FlushRegistry();
        }

        public void Dispose()
        {
            install.Dispose();
            vault.Dispose();
        }

        /// <summary>
        /// The vault's only stable version, with its zip of Pelrevio/ and Updater/ files beside the state.
        /// </summary>
        private void Publish(Version version, params string[] files)
        {
            string staging = Path.Combine(install.Host, "release");
            foreach (string file in files)
            {
                Directory.CreateDirectory(Path.Combine(staging, Path.GetDirectoryName(file)));
                File.WriteAllText(Path.Combine(staging, file), version.ToString());
            }
            string zipName = "agent-" + version + ".zip";
            ZipFile.CreateFromDirectory(staging, Path.Combine(Path.GetDirectoryName(vault.StatePath), zipName));
            vault.Change(s => s["versions"] = new JArray(new JObject { ["version"] = version.ToString(), ["stable"] = true, ["file"] = zipName }));
        }

        private void Start(params string[] services)
        {
            foreach (string service in services)
                Assert.True(ServiceHelper.StartService(service), service);
        }

        [Fact]
        public void VersionCheckAppliesANewerVersionAndNotifiesTheAgent()
        {
            Publish(new Version(9, 1, 0, 0), "Pelrevio/release.txt", "Updater/release.txt");
            Start("Pelrevio", "PelrevioUpdater");
            Version agentVersion = install.AgentVersion;

            // The first check runs a minute after the start.
            string log = PelrevioInstall.WaitFor(install.UpdaterLog, "Sending message to SyncAgent", 120);
            Assert.Contains("Stopping pelrevio service", log);
            Assert.Contains("Attempting to update registry with version " + agentVersion, log);
            Assert.True(File.Exists(Path.Combine(install.Dir, "Backup", agentVersion.ToString(), "Agent", "pelrevio.exe")));
            Assert.True(File.Exists(Path.Combine(install.Dir, "Backup", agentVersion.ToString(), "Updater", "GarbeVioUpdater.exe")));
            Assert.Equal("9.1.0.0", File.ReadAllText(Path.Combine(install.Dir, "release.txt")));
            // FileUpdate: the agent copies the updater's new files over it and restarts it.
            PelrevioInstall.WaitUntil(() => File.Exists(Path.Combine(install.Updater, "release.txt")), 60);
            Assert.True(File.Exists(Path.Combine(install.Updater, "release.txt")));
            Assert.Equal(ServiceControllerStatus.Running, ServiceHelper.GetServiceStatus("Pelrevio"));
            PelrevioInstall.WaitUntil(() => ServiceHelper.GetServiceStatus("PelrevioUpdater") == ServiceControllerStatus.Running, 30);
            Assert.Equal(ServiceControllerStatus.Running, ServiceHelper.GetServiceStatus("PelrevioUpdater"));
        }

        [Fact]
        public void AnUpdateRecordsTheVersionOfTheDownloadedAgent()
        {
            // The release's agent is the recording service, 2.1.0.0; the installed one is older.
            Directory.CreateDirectory(Path.Combine(install.Host, "release", "Pelrevio"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestService.exe"), Path.Combine(install.Host, "release", "Pelrevio", "pelrevio.exe"));
            Publish(new Version(9, 1, 0, 0), "Pelrevio/release.txt");
            Start("Pelrevio", "PelrevioUpdater");

            Assert.True(ServiceHelper.SendServiceMessage("PelrevioUpdater", Commands.ForceFileUpdateWithDelay));

            string log = PelrevioInstall.WaitFor(install.UpdaterLog, "Sending message to SyncAgent", 60);
            Assert.Equal(new Version(2, 1, 0, 0), install.AgentVersion);
            Assert.Contains("Applying update version 2.1.0.0", log);
            Assert.Contains("Attempting to update registry with version 2.1.0.0", log);
        }

        [Fact]
        public void AnUpdateWhoseFilesCannotBeCopiedIsNotReportedAsApplied()
        {
            // Folders stand where the release's file goes (Mono copies a file into a folder of the
            // target's name, and fails where that holds a folder of the file's name): every copy fails.
            Directory.CreateDirectory(Path.Combine(install.Dir, "release.txt", "release.txt"));
            Publish(new Version(9, 1, 0, 0), "Pelrevio/release.txt", "Updater/release.txt");
            Start("Pelrevio", "PelrevioUpdater");

            // The first check runs a minute after the start; the nine copy attempts take almost four more.
            string log = PelrevioInstall.WaitFor(install.UpdaterLog, "Waiting for next version check cycle", 420);
            Assert.Equal(9, log.Split('\n').Count(x => x.Contains("Attempting to update the service again")));
            Assert.DoesNotContain("Sending message to SyncAgent", log);
            Assert.Equal(ServiceControllerStatus.Running, ServiceHelper.GetServiceStatus("Pelrevio"));
        }

        [Fact]
        public void ForcedUpdateAppliesTheCurrentVersionThenTheTimedCheckOnlyLogs()
        {
            Publish(install.AgentVersion, "Pelrevio/release.txt");
            Start("Pelrevio", "PelrevioUpdater");

            Assert.True(ServiceHelper.SendServiceMessage("PelrevioUpdater", Commands.ForceFileUpdateWithDelay));
            PelrevioInstall.WaitFor(install.UpdaterLog, "Sending message to SyncAgent", 60);
            Assert.Equal(install.AgentVersion.ToString(), File.ReadAllText(Path.Combine(install.Dir, "release.txt")));
            int agentPid = install.Service("Pelrevio").ProcessId;

            string log = PelrevioInstall.WaitFor(install.UpdaterLog, "Current version is the latest", 120);
            Assert.Contains("Current version is the latest", log);
            Assert.Single(log.Split('\n'), x => x.Contains("Succesfully downloaded"));
            Assert.Equal(agentPid, install.Service("Pelrevio").ProcessId);
        }

        [Fact]
        public void RevertToPreviousAgentInTheRegistryRefusesUpdates()
        {
            ADPasswordChangeService.RegistrySettings.RevertToPreviousAgent = true;
            PelrevioInstall.FlushRegistry();
            Publish(new Version(9, 1, 0, 0), "Pelrevio/release.txt");
            Start("PelrevioUpdater");

            ServiceHelper.SendServiceMessage("PelrevioUpdater", Commands.ForceFileUpdateWithDelay);

            Assert.Contains("No updating permitted", PelrevioInstall.WaitFor(install.UpdaterLog, "No updating permitted", 30));
            Assert.False(Directory.Exists(Path.Combine(install.Dir, "Backup")));
            Assert.False(File.Exists(Path.Combine(install.Dir, "release.txt")));
        }

        [Fact]
        public void PasswordUpdateChangesTheAgentLogonAccountAndRechecksAccess()
        {
            var encryptor = new AESClientEncryptor();
            File.WriteAllLines(Path.Combine(install.Updater, QuataTraServices.QuataTraMsgFile), new[] { "svcbackup", "EXAMPLE", "N3w-Service-Pass" }.Select(x => encryptor.Encrypt(x)));
            Start("Pelrevio", "PelrevioUpdater");

            Assert.True(ServiceHelper.SendServiceMessage("PelrevioUpdater", Commands.PasswordUpdate));

            PelrevioInstall.WaitUntil(() => install.Service("Pelrevio").StartName == @"EXAMPLE\svcbackup", 30);
            Assert.Equal("N3w-Service-Pass", install.Service("Pelrevio").StartPassword);
            // RecheckAccess: the running agent authenticates a second time.
            PelrevioInstall.WaitUntil(() => PelrevioInstall.WaitFor(install.AgentLog, "", 0).Split('\n').Count(x => x.Contains("Agent authorized on")) == 2, 30);
            Assert.Equal(2, PelrevioInstall.WaitFor(install.AgentLog, "", 0).Split('\n').Count(x => x.Contains("Agent authorized on")));
        }

        [Fact]
        public void RestartAgentWithDelayRestartsTheAgent()
        {
            Start("Pelrevio", "PelrevioUpdater");
            int agentPid = install.Service("Pelrevio").ProcessId;

            Assert.True(ServiceHelper.SendServiceMessage("PelrevioUpdater", Commands.RestartAgentWithDelay));

            PelrevioInstall.WaitUntil(() => install.Service("Pelrevio").ProcessId != agentPid && ServiceHelper.GetServiceStatus("Pelrevio") == ServiceControllerStatus.Running, 60);
            Assert.NotEqual(agentPid, install.Service("Pelrevio").ProcessId);
            Assert.Equal(ServiceControllerStatus.Running, ServiceHelper.GetServiceStatus("Pelrevio"));
        }

        [Fact]
        public void RevertToPreviousAgentRestoresTheHighestOlderBackup()
        {
            // The agent (the recording service, 2.1.0.0, in its place) is newer than the updater and
            // than the highest backup (2.0.0.0, the built agent).
            string backup = Path.Combine(install.Dir, "Backup", "2.0.0.0", "Agent");
            Directory.CreateDirectory(Path.Combine(install.Dir, "Backup", "1.5.0.0", "Agent"));
            Directory.CreateDirectory(backup);
            File.Copy(Path.Combine(install.Dir, "pelrevio.exe"), Path.Combine(backup, "pelrevio.exe"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestService.exe"), Path.Combine(install.Dir, "pelrevio.exe"), true);
            Start("Pelrevio", "PelrevioUpdater");

            Assert.True(ServiceHelper.SendServiceMessage("PelrevioUpdater", Commands.RevertToPreviousAgent));

            Assert.Contains("Agent update complete", PelrevioInstall.WaitFor(install.AgentLog, "Agent update complete", 60));
            Assert.Equal(new Version(2, 0, 0, 0), install.AgentVersion);
            Assert.Equal(ServiceControllerStatus.Running, ServiceHelper.GetServiceStatus("Pelrevio"));
        }

        [Fact]
        public void KeepAliveStartsAStoppedAgent()
        {
            // In this process, so that the keep-alive timer (70 minutes) can be brought forward.
            var updater = new UpdaterService();
            updater.OnStart(new string[0]);
            var timers = new[] { "timerVersionCheck", "timerPelrevioCheck" }.Select(x => (System.Timers.Timer)typeof(UpdaterService).GetField(x, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).ToArray();
            timers[0].Stop();
            try
            {
                Assert.Equal(ServiceControllerStatus.Stopped, ServiceHelper.GetServiceStatus("Pelrevio"));
                timers[1].Interval = 100;

                PelrevioInstall.WaitUntil(() => ServiceHelper.GetServiceStatus("Pelrevio") == ServiceControllerStatus.Running, 60);
                Assert.Equal(ServiceControllerStatus.Running, ServiceHelper.GetServiceStatus("Pelrevio"));
            }
            finally
            {
                // The handler enables its timer again when it ends: leave it on a long interval.
                timers[1].Interval = int.MaxValue;
                timers[1].Stop();
            }
        }
    }
}
