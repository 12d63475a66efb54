using QuataTra.Migration;
using QuataTra.Services.Base;
using System;
using System.IO;
using System.IO.Compression;
using System.ServiceProcess;
using Xunit;

namespace QuataTra.Tests
{
    /// <summary>
    /// QuataTra.Migration on a temporary copy of the built agent and updater (PelrevioInstall).
    /// </summary>
    public class MigrationTests : IDisposable
    {
        private readonly PelrevioInstall install = new PelrevioInstall();
        private readonly Version current = new Version(2, 0, 0, 0);

        public void Dispose()
        {
            install.Dispose();
        }

        private string Backup(string version, string part)
        {
            string dir = Path.Combine(install.Dir, "Backup", version, part);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "release.txt"), version);
            return dir;
        }

        private string Installed(string file)
        {
            return File.ReadAllText(Path.Combine(install.Dir, file));
        }

        [Fact]
        public void BackupPelrevioFilesCopiesAgentAndUpdaterUnderTheAgentVersion()
        {
            var agent = new AgentBackupRestore(new DirectoryInfo(install.Dir));

            agent.BackupPelrevioFiles();

            Assert.Equal(install.AgentVersion, agent.PelrevioVersion);
            Assert.True(File.Exists(Path.Combine(install.Dir, "Backup", agent.PelrevioVersion.ToString(), "Agent", "pelrevio.exe")));
            Assert.True(File.Exists(Path.Combine(install.Dir, "Backup", agent.PelrevioVersion.ToString(), "Updater", "GarbeVioUpdater.exe")));
        }

        [Fact]
        public void HighestPreviousVersionComesFromTheShippedZipWhenNoBackupExists()
        {
            string shipped = Path.GetDirectoryName(Path.GetDirectoryName(Backup("1.5.0.0", "Agent")));
            Directory.Move(shipped, Path.Combine(install.Host, "shipped"));
            ZipFile.CreateFromDirectory(Path.Combine(install.Host, "shipped"), Path.Combine(install.Dir, "backupAgent.zip"));

            // Reading HighestPreviousVersion is expected to unpack the zip into Backup, which the
            // next assert checks on disk.
            Assert.Equal(new Version(1, 5, 0, 0), new AgentBackupRestore(new DirectoryInfo(install.Dir), current).HighestPreviousVersion);
            Assert.True(File.Exists(Path.Combine(install.Dir, "Backup", "1.5.0.0", "Agent", "release.txt")));
        }

        [Fact]
        public void RestorePreviousAgentCopiesTheHighestOlderBackupOnly()
        {
            Backup("1.0.0.0", "Agent");
            Backup("1.5.0.0", "Agent");
            // A folder whose name is not a version sits beside the real backups and must not stop
            // the restore.
            Directory.CreateDirectory(Path.Combine(install.Dir, "Backup", "old"));

            Assert.True(new AgentBackupRestore(new DirectoryInfo(install.Dir), current).RestorePreviousAgent());
            Assert.Equal("1.5.0.0", Installed("release.txt"));

            // A backup that is not older than the running version is left alone.
            File.Delete(Path.Combine(install.Dir, "release.txt"));
            Assert.True(new AgentBackupRestore(new DirectoryInfo(install.Dir), new Version(1, 5, 0, 0)).RestorePreviousAgent());
            Assert.False(File.Exists(Path.Combine(install.Dir, "release.txt")));
        }

        [Fact]
        public void RestorePreviousUpdaterCopiesTheBackupIntoTheUpdaterFolder()
        {
            Backup("1.5.0.0", "Updater");

            Assert.True(new AgentBackupRestore(new DirectoryInfo(install.Dir), current).RestorePreviousUpdater());

            Assert.Equal("1.5.0.0", Installed(Path.Combine("Updater", "release.txt")));
        }

        [Fact]
        public void RevertToPreviousUpdaterStopsRestoresAndRestartsTheUpdaterService()
        {
            Backup("1.5.0.0", "Updater");
            Assert.True(ServiceHelper.StartService("PelrevioUpdater"));
            // Process id taken before the revert, so the last assert can tell that the service was
            // restarted rather than left running.
            int pid = install.Service("PelrevioUpdater").ProcessId;

            // False when no backup is older than the given version; here the only backup equals
            // it.
            Assert.False(QuataTra.Migration.Services.RevertToPreviousUpdater(new DirectoryInfo(install.Dir), new Version(1, 5, 0, 0)));
            Assert.True(QuataTra.Migration.Services.RevertToPreviousUpdater(new DirectoryInfo(install.Dir), current));

            Assert.Equal("1.5.0.0", Installed(Path.Combine("Updater", "release.txt")));
            Assert.Equal(ServiceControllerStatus.Running, ServiceHelper.GetServiceStatus("PelrevioUpdater"));
            Assert.NotEqual(pid, install.Service("PelrevioUpdater").ProcessId);
        }
    }
}
