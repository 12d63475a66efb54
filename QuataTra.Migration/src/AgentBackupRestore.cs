/*
 * Backs up the agent install folder and its Updater subfolder into Backup\<version>\Agent and
 * Backup\<version>\Updater. When the newest backup is older than the current version, it copies
 * that backup back over the install folders. Backup folders are ranked by reading their names as
 * versions. If none exist, the shipped backupAgent.zip is first extracted into the Backup folder.
 * The current version comes from pelrevio.exe's file version or from the caller, and restores log
 * any error and return false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using QuataTra.Services.Base;
using QuataTra.Common;
using System.Threading;

namespace QuataTra.Migration
{
    /// <summary>
    /// Taking care of the rollback for the agent if the agent rolls back.
    /// </summary>
    public class AgentBackupRestore
    {
        /// <summary>
        /// Root of the agent install; every install, backup and zip path below is built from it.
        /// </summary>
        readonly DirectoryInfo InstallDir;
        /// <summary>
        /// Version of the running agent: backups are filed under it, and restores only happen when
        /// the newest backup is lower than it.
        /// </summary>
        public Version PelrevioVersion;

        public AgentBackupRestore(DirectoryInfo installDir)
        {
            InstallDir = installDir;
            // Reads the file version of pelrevio.exe, so this throws if the exe is missing or has
            // no parseable version.
            PelrevioVersion = new Version(FileVersionInfo.GetVersionInfo(PelrevioExePath).FileVersion);
        }

        /// <summary>
        /// Skips reading pelrevio.exe, so it works even when the exe is missing or mid-replacement;
        /// the service entry points use this overload.
        /// </summary>
        public AgentBackupRestore(DirectoryInfo installDir, Version currentVersion)
        {
            InstallDir = installDir;
            PelrevioVersion = currentVersion;
        }

        public string InstallDirPelrevio => InstallDir.FullName;
        public string InstallDirUpdater => Path.Combine(InstallDir.FullName, "Updater");
        public string PelrevioExePath => Path.Combine(InstallDir.FullName, "pelrevio.exe");
        public string ShippedBackupFile => Path.Combine(InstallDir.FullName, "backupAgent.zip");

        /// <summary>
        /// Cache for the BackupDir path, filled on first read of BackupDir.
        /// </summary>
        string backupDir;

        public string BackupDir
        {
            get
            {
                // The Backup folder is created on first access, so callers can enumerate or copy
                // into it without checking it exists.
                if (string.IsNullOrEmpty(backupDir))
                {
                    backupDir = Path.Combine(InstallDirPelrevio, "Backup");
                    var di = new DirectoryInfo(backupDir);
                    if (!di.Exists)
                    {
                        di.Create();
                    }
                }
                return backupDir;
            }
        }

        public string BackupDirPelrevio(Version version)
        {
            var dir = Path.Combine(BackupDir, version.ToString(), "Agent");
            var di = new DirectoryInfo(dir);
            if (!di.Exists)
            {
                di.Create();
            }
            return dir;
        }

        public string BackupDirUpdater(Version version)
        {
            var dir = Path.Combine(BackupDir, version.ToString(), "Updater");
            var di = new DirectoryInfo(dir);
            if (!di.Exists)
            {
                di.Create();
            }
            return dir;
        }

        /// <summary>
        /// Backups up the main pelrevio files. Only one back up to current version is needed
        /// since no pelrevio files are modified with minor updates.
        /// </summary>
        public void BackupPelrevioFiles()
        {
            // GetFiles is not recursive, so subfolders such as Updater and Backup are left out;
            // Updater files are copied separately below. Copies overwrite an earlier backup made
            // for the same version.
            var files = new DirectoryInfo(InstallDirPelrevio).GetFiles();
            foreach (var f in files)
            {
                var newFileName = Path.Combine(BackupDirPelrevio(PelrevioVersion), f.Name);
                Logger.Current.InfoFormat("Backing up file {0} to {1}... ", f.FullName, newFileName);
                f.CopyTo(newFileName, true);
            }

            var filesUpdater = new DirectoryInfo(InstallDirUpdater).GetFiles();
            foreach (var f in filesUpdater)
            {
                var newFileName = Path.Combine(BackupDirUpdater(PelrevioVersion), f.Name);
                Logger.Current.InfoFormat("Backing up file {0} to {1}... ", f.FullName, newFileName);
                f.CopyTo(newFileName, true);
            }

        }

        /// <summary>
        /// Folder names that do not parse as a version rank as 0.0, so stray folders sort after
        /// real version folders.
        /// </summary>
        static Version FolderVersion(DirectoryInfo dir)
        {
            Version version;
            return Version.TryParse(dir.Name, out version) ? version : new Version();
        }

        /// <summary>
        /// Highest previous version based on the backup agent zip.
        /// </summary>
        public Version HighestPreviousVersion
        {
            get
            {
                var backupDirectory = new DirectoryInfo(BackupDir);
                var previousBackup = backupDirectory
                .GetDirectories()
                .OrderByDescending(x => FolderVersion(x))
                .FirstOrDefault();

                //this will go to a location if the install directory was wiped out.
                if (previousBackup == null)
                {
                    // With no backup folders, the shipped zip is extracted into Backup and the
                    // scan is repeated once.
                    if (ExtractBackupFolderFromShipped())
                    {
                        previousBackup = backupDirectory
                        .GetDirectories()
                        .OrderByDescending(x => FolderVersion(x))
                        .FirstOrDefault();
                        return new Version(previousBackup.Name);
                    }
                }
                else
                {
                    return new Version(previousBackup.Name);
                }

                // Null when there are no backups and the zip is absent or its extraction reported
                // failure.
                return null;
            }
        }

        bool ExtractBackupFolderFromShipped()
        {
            if (File.Exists(ShippedBackupFile))
            {
                Logger.Current.Info("No backups exists.  Extracting from backupAgent.zip file.");
                var zipper = new Compression();
                // Returns the extractor's own success flag; the zip contents are expected to
                // unpack into version-named folders.
                return zipper.ExtractArchive(ShippedBackupFile, BackupDir);
            }
            return false;
        }

        /// <summary>
        /// Same ranking as HighestPreviousVersion but without the zip fallback; it can be null, so
        /// the restores only use it after HighestPreviousVersion was non-null, which has already
        /// extracted the zip if needed.
        /// </summary>
        DirectoryInfo HighestPreviousVersionDir
        {
            get
            {
                var backupDirectory = new DirectoryInfo(BackupDir);
                var previousBackup = backupDirectory
                    .GetDirectories()
                    .OrderByDescending(x => FolderVersion(x))
                    .FirstOrDefault();
                return previousBackup;
            }
        }

        /// <summary>
        /// Restore the pelrevio folder to the previous version. This will give back the original 
        /// pelrevio.exe
        /// </summary>
        public bool RestorePreviousAgent()
        {
            try
            {
                Logger.Current.InfoFormat("Highest previous version = {0}, current version = {1}... ", HighestPreviousVersion, PelrevioVersion);
                if (HighestPreviousVersion != null && HighestPreviousVersion < PelrevioVersion)
                {
                    var pelrevioHighestPrevBackup = new DirectoryInfo(Path.Combine(HighestPreviousVersionDir.FullName, "Agent"));
                    var files = pelrevioHighestPrevBackup.GetFiles();
                    foreach (var f in files)
                    {
                        int timesAttempted = 0;
                        bool fileProcessed = false;
                        // Each file gets up to five copy attempts with a five-second pause after
                        // every failure, so a locked file can delay the restore by about 25
                        // seconds.
                        while (timesAttempted < 5 && fileProcessed == false)
                        {
                            try
                            {
                                var newFileName = Path.Combine(InstallDirPelrevio, f.Name);
                                Logger.Current.InfoFormat("Restoring file {0} to {1}... ", f.FullName, newFileName);
                                f.CopyTo(newFileName, true);
                                fileProcessed = true;
                            }
                            catch (Exception ex)
                            {
                                fileProcessed = false;
                                timesAttempted++;
                                Thread.Sleep(5000);
                                Logger.Current.Error("Attempting to retry file copy after error:" + ex.ToString());
                                if (timesAttempted>=5)
                                {
                                    // After the fifth failure the exception reaches the outer
                                    // catch: remaining files are skipped, files already copied
                                    // stay in place, and the method returns false.
                                    throw ex;
                                }
                            }
                        }

                    }
                }
                // True means either a finished restore or that no restore was needed.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Current.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Restore the updater folder to the previous version. This will give back the original 
        /// updater.exe
        /// </summary>
        public bool RestorePreviousUpdater()
        {
            // Unlike the agent restore, there is no retry here; the first failed copy stops the
            // loop and the method returns false.
            try
            {
                Logger.Current.InfoFormat("Highest previous version = {0}, current version = {1}... ", HighestPreviousVersion, PelrevioVersion);
                if (HighestPreviousVersion != null && HighestPreviousVersion < PelrevioVersion)
                {
                    var updaterHighestPrevBackup = new DirectoryInfo(Path.Combine(HighestPreviousVersionDir.FullName, "Updater"));
                    var files = updaterHighestPrevBackup.GetFiles();
                    foreach (var f in files)
                    {
                        var newFileName = Path.Combine(InstallDirUpdater, f.Name);
                        Logger.Current.InfoFormat("Restoring file {0} to {1}... ", f.FullName, newFileName);
                        f.CopyTo(newFileName, true);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Current.Error(ex);
            }
            return false;

        }

        /// <summary>
        /// Reads the registry flag on every access and logs it; true when the registry asks to
        /// revert to the previous agent.
        /// </summary>
        public bool PreventAgentUpgrade
        {
            get
            {
                var revertToPreviousAgent = ADPasswordChangeService.RegistrySettings.RevertToPreviousAgent;
                Logger.Current.InfoFormat("RevertToPreviousAgent={0} from registry.", revertToPreviousAgent);
                return revertToPreviousAgent;
            }
        }
    }
}
