/*
 * Checks an FTP server for a newer release and installs it over the Pelrevio service.
 * UpdateToLatestVersion treats each folder name under the home directory that parses as a version
 * as a release, and compares the highest one with this assembly's own version. When that release
 * is newer, or the update is forced, DownloadNewVersion empties Temp\Pelrevio and Temp\Updater and
 * fills them from the release's Pelrevio/ and Updater/ folders. ApplyPelrevioUpdates then stops
 * the service, copies Temp\Pelrevio into the parent of the base directory and starts the service
 * again. Connection settings are read from appSettings on each access.
 */
using QuataTra.Common;
using QuataTra.Services.Base;
using GarbeVioUpdater;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Threading;

namespace GarbeVioUpdater
{

    public class FTPMonitor
    {

        public bool UpdateToLatestVersion(bool forceUpdate)
        {

            try
            {
                QuataTra.Common.Logger.Current.InfoFormat("Running version check...");


                string currentVersion = this.CurrentVersion.ToString();

                FTPclient ftpClient = new FTPclient(FTPServer, FTPUserName, FTPPassword);
                List<string> fdList = ftpClient.ListDirectory(FTPHomeDir);

                List<Version> Versions = new List<Version>();
                foreach (string dirName in fdList)
                {
                    Version parsedVersion;
                    if (Version.TryParse(dirName, out parsedVersion))
                    {
                        Versions.Add(parsedVersion);
                    }
                }

                if (Versions.Count == 0)
                {
                    QuataTra.Common.Logger.Current.InfoFormat("Current version is the latest {0}", currentVersion);
                    return false;
                }


                Version newVersion = Versions.OrderByDescending(x => x).First();

                if (newVersion.CompareTo(new Version(currentVersion)) > 0 | forceUpdate)
                {                    
                    // && short-circuits, so the service is only stopped and overwritten after the
                    // whole download finished without an exception.
                    if (DownloadNewVersion(newVersion) && ApplyPelrevioUpdates(newVersion))
                    {                                                
                        QuataTra.Common.Logger.Current.InfoFormat("Sending message to SyncAgent to apply updates on this service...");
                        // ApplyUpdates goes to the Pelrevio service only after both steps
                        // succeeded.
                        ServiceHelper.SendServiceMessage("Pelrevio", QuataTraServices.ServiceCommands.ApplyUpdates);
                        return true;
                    }
                }
                else
                {
                    QuataTra.Common.Logger.Current.InfoFormat("Current version is the latest {0}", currentVersion);
                }
            }
            catch(Exception ex)
            {
                QuataTra.Common.Logger.Current.ErrorFormat("An error occured updating pelrevio to latest version. {0}", ex.ToString());
            }
            return false;
        }
        #region Private Properties



        /// <summary>
        /// These settings are read on every access. A missing key makes ToString throw
        /// NullReferenceException, which the catch blocks of the calling methods log.
        /// </summary>
        public string FTPServer
        {
            get
            {
                return System.Configuration.ConfigurationManager.AppSettings["FTPServer"].ToString();
                                
            }
        }
        public string FTPUserName
        {
            get
            {
                return System.Configuration.ConfigurationManager.AppSettings["FTPUserName"].ToString();
            }
        }

        public string FTPPassword
        {
            get
            {
                return System.Configuration.ConfigurationManager.AppSettings["FTPPassword"].ToString();
            }
        }

        public string FTPHomeDir
        {
            get
            {
                return System.Configuration.ConfigurationManager.AppSettings["FTPHomeDir"].ToString();
            }
        }

        public Version CurrentVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;                
            }
        }
        private List<string> _ExcludedFiles;
        /// <summary>
        /// Built once per instance and lowercased so it matches lowercased file names. Entries are
        /// not trimmed, so "a.dll, b.dll" holds " b.dll", which matches no file.
        /// </summary>
        public List<string> ExcludedFiles
        {
            get
            {
                if (_ExcludedFiles == null)
                {
                    string[] s = System.Configuration.ConfigurationManager.AppSettings["ExcludedFiles"].ToString().ToLower().Split(',');

                    _ExcludedFiles = s.ToList();
                }
                return _ExcludedFiles;
            }
        }
        private string targetTempDirPelrevio;
        /// <summary>
        /// The path is computed and the folder created on first access, then cached. The trailing
        /// backslash lets callers append a file name directly.
        /// </summary>
        public string TargetTempDirPelrevio
        {
            get
            {
                if (string.IsNullOrEmpty(targetTempDirPelrevio))
                {
                    targetTempDirPelrevio = AppDomain.CurrentDomain.BaseDirectory + "Temp\\Pelrevio\\";
                    DirectoryInfo dir = new DirectoryInfo(targetTempDirPelrevio); 
                    if(!dir.Exists)
                    {
                        dir.Create();
                    }
                }
                return targetTempDirPelrevio;
            }

        }
        
        /// <summary>
        /// Install folder, which is the parent of the base directory: a base directory of
        /// C:\App\Updater\ gives C:\App.
        /// </summary>
        public string DirPaspportal
        {
            get
            {
                DirectoryInfo info = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                return info.Parent.FullName;
            }
        }
        private string targetTempDirUpdater;
        public string TargetTempDirUpdater
        {
            get
            {
                if (string.IsNullOrEmpty(targetTempDirUpdater))
                {
                    targetTempDirUpdater = AppDomain.CurrentDomain.BaseDirectory + "Temp\\Updater\\";
                    DirectoryInfo dir = new DirectoryInfo(targetTempDirUpdater);
                    if (!dir.Exists)
                    {
                        dir.Create();
                    }

                }
                return targetTempDirUpdater;
            }

        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Returns false if cleaning, listing or any download throws. The temp folders may then
        /// hold part of the release, but nothing is applied.
        /// </summary>
        private bool DownloadNewVersion(Version newVersion)
        {
            try
            {
                FTPclient ftpClient = new FTPclient(FTPServer, FTPUserName, FTPPassword);

                string garbeVioVersionDirectory = FTPHomeDir + newVersion.ToString() + "/Pelrevio/";
                string updaterVersionDirectory = FTPHomeDir + newVersion.ToString() + "/Updater/";


                // ApplyPelrevioUpdates copies everything in Temp\Pelrevio, so emptying both
                // folders first keeps files from an earlier release out of that set.
                CleanFolder(TargetTempDirUpdater);
                CleanFolder(TargetTempDirPelrevio);


                QuataTra.Common.Logger.Current.InfoFormat("Downloading latest version {0} of updater...", newVersion);
                var updaterFiles = ftpClient.ListDirectoryDetail(updaterVersionDirectory).GetFiles("");

                foreach (FTPfileInfo file in updaterFiles)
                {
                    // An excluded file is never written to the temp folder, so its installed copy
                    // is left untouched.
                    if (!ExcludedFiles.Contains(file.Filename.ToLower()))
                    {
                        QuataTra.Common.Logger.Current.InfoFormat("Downloading file {0} to {1}.", file.Filename, TargetTempDirUpdater);
                        ftpClient.Download(file, TargetTempDirUpdater + file.Filename, true);
                    }
                    else
                    {
                        QuataTra.Common.Logger.Current.InfoFormat("File {0} is marked for exclusion. Skipping...", file.Filename);
                    }
                }

                QuataTra.Common.Logger.Current.InfoFormat("Downloading latest version {0} of pelrevio...", newVersion);
                var garbeVioFiles = ftpClient.ListDirectoryDetail(garbeVioVersionDirectory).GetFiles("");

                foreach (FTPfileInfo file in garbeVioFiles)
                {
                    if (!ExcludedFiles.Contains(file.Filename.ToLower()))
                    {
                        QuataTra.Common.Logger.Current.InfoFormat("Downloading file {0} to {1}.", file.Filename, TargetTempDirPelrevio);
                        ftpClient.Download(file, TargetTempDirPelrevio + file.Filename, true);
                    }
                    else
                    {
                        QuataTra.Common.Logger.Current.InfoFormat("File {0} is marked for exclusion. Skipping...", file.Filename);
                    }
                }

                QuataTra.Common.Logger.Current.InfoFormat("Succesfully downloaded latest version {0}", newVersion);
            }
            catch(Exception ex)
            { QuataTra.Common.Logger.Current.ErrorFormat("An error occured downloading latest version {0}. {1}", newVersion,ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Empties path but keeps the folder itself. Files go first; each subfolder is then emptied
        /// by recursion before Delete(), which fails on a non-empty folder when called without the
        /// recursive flag. Errors are logged and rethrown, so DownloadNewVersion returns false.
        /// </summary>
        private void CleanFolder(string path)
        {
            try
            {

                System.IO.DirectoryInfo tempFolder = new DirectoryInfo(path);

                foreach (FileInfo fi in tempFolder.GetFiles())
                {
                    QuataTra.Common.Logger.Current.InfoFormat("Deleting old file {0} ...", fi.FullName);
                    fi.Delete();
                }

                foreach (DirectoryInfo di in tempFolder.GetDirectories())
                {
                    CleanFolder(di.FullName);
                    QuataTra.Common.Logger.Current.InfoFormat("Deleting old folder {0} ...", di.FullName);
                    di.Delete();

                }
            }
            catch(Exception ex)
            {
                QuataTra.Common.Logger.Current.ErrorFormat("An error occured cleaning folder {0}. {1}", path, ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Returns true only if the service stopped, the copy finished and the start reported
        /// success. Once the stop has succeeded, a service start is attempted on every path out of
        /// the method.
        /// </summary>
        private bool ApplyPelrevioUpdates(Version newVersion)
        {

            try
            {
                QuataTra.Common.Logger.Current.InfoFormat("Applying update version {0} to pelrevio. Stopping pelrevio service...", newVersion);
                int loopCount = 0;
                bool stopped;
                // StopService runs before loopCount is tested, so it is called up to seven times
                // (loopCount 0 to 6). Each of the first six failures is followed by a 30 s wait,
                // three minutes in all. Without a successful stop, the method returns before any
                // file is touched.
                while(!(stopped = ServiceHelper.StopService("Pelrevio")) && loopCount <= 5)
                {                    
                    Thread.Sleep(30000);
                    loopCount++;
                }
                if (!stopped)
                {
                    return false;
                }
                // Every process with this name is ended after the stop and before any files are
                // overwritten.
                KillRelatedProcess("PelrevioAgentConfigUtility");

                DirectoryInfo tempFolder = new DirectoryInfo(TargetTempDirPelrevio);


                // Attempt n waits n × 5 s first. That allows up to nine attempts, with waits from
                // 5 s to 45 s and 225 s in all.
                loopCount = 1;
                bool done = false;                
                while (!done && loopCount < 10)
                {
                    try
                    {
                        Thread.Sleep(loopCount * 5000);
                        // Only top-level files are copied, and existing ones are overwritten. A
                        // retry copies the whole set again.
                        foreach (FileInfo fi in tempFolder.GetFiles())
                        {
                            QuataTra.Common.Logger.Current.InfoFormat("Copying file {0} to {1}.", fi.FullName, DirPaspportal);
                            fi.CopyTo(DirPaspportal + "\\" + fi.Name, true);
                        }
                        QuataTra.Common.Logger.Current.InfoFormat("Successfully copied version {0} files to pelrevio. Starting pelrevio service...", newVersion);
                        // done is set before the registry call, so an exception there is logged
                        // but still ends the loop as a success.
                        done = true;

                        QuataTra.Common.Logger.Current.InfoFormat("Attempting to update registry with version {0}...", newVersion);
                        RegHelper.UpdateInstallerDisplayVersion(newVersion);

                    }
                    catch(Exception ex)
                    {
                        QuataTra.Common.Logger.Current.ErrorFormat("An error occured applying update version {0} to Pelrevio. Attempting to update the service again. {1}", newVersion, ex.ToString());
                        loopCount++;
                    }
                }
                // StartService is evaluated first, so the service is started even when done is
                // false.
                return ServiceHelper.StartService("Pelrevio") && done;
            }
            catch (Exception ex)
            {
                QuataTra.Common.Logger.Current.ErrorFormat("An error occured applying update version {0} to Pelrevio. Attempting to start service if shutdown. {1}", newVersion, ex.ToString());
                ServiceHelper.StartService("Pelrevio");
            }
            return false;
        }

        /// <summary>
        /// Kills and disposes each process with this name. An exception is logged, not rethrown,
        /// and ends the loop at that process.
        /// </summary>
        private void KillRelatedProcess(string processName)
        {
            try
            {
                QuataTra.Common.Logger.Current.InfoFormat("Attempting to shutdown pelrevio related process {0}...", processName);
                Process[] runningProcess = Process.GetProcessesByName(processName);
                
               
                foreach ( Process process in runningProcess )
                {        
                    using (process)
                    {
                        process.Kill();
                    }
                }
                 
            }
            catch (Exception ex)
            {
                QuataTra.Common.Logger.Current.ErrorFormat("Failed to kill related process {0}. {1}", processName, ex.ToString());
            }
        }
        #endregion

    }

}
