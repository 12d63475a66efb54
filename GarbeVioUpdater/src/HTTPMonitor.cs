/*
 * Updates the Pelrevio service from a package that a web API announces. UpdateToLatestVersion
 * reads the installed Pelrevio version through AgentBackupRestore and returns early when that
 * object prevents upgrades. DownloadNewVersion asks the API for an update, fetches the package
 * with GetNewAgentFile, saves and extracts it in Temp\, and deletes excluded files from
 * Temp\Pelrevio and Temp\Updater. The installed files are backed up first; ApplyPelrevioUpdates
 * then stops the service, copies Temp\Pelrevio into the parent of the base directory, records the
 * version and starts the service again. All HTTPMonitor objects share one static, lazily
 * authenticated API client.
 */
using QuataTra.Client;
using QuataTra.Common;
using QuataTra.Migration;
using QuataTra.Services.Base;
using GarbeVioUpdater;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;

using System.Net;
using System.Web;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace GarbeVioUpdater
{
    public class HTTPMonitor
    {

        /// <summary>
        /// Returns true only when a package was downloaded and applied. A blocked upgrade, no
        /// package and any exception all give false. A false from DownloadNewVersion is logged as
        /// being up to date, whatever caused it.
        /// </summary>
        public bool UpdateToLatestVersion(bool forceUpdate)
        {

            try
            {
                QuataTra.Common.Logger.Current.InfoFormat("Running version check...");
                // AgentBackupRestore is pointed at the install folder and supplies both the
                // upgrade block and the installed Pelrevio version. That installed version, not
                // this assembly's CurrentVersion, is what the API is asked about.
                AgentBackupRestore agent = new AgentBackupRestore(new DirectoryInfo(DirPelrevio));

                if (agent.PreventAgentUpgrade)
                {
                    QuataTra.Common.Logger.Current.Info("RevertToPreviousAgent is set to True.  No updating permitted.");
                    return false;
                }
                else if (!DownloadNewVersion(agent.PelrevioVersion, forceUpdate))
                {
                    QuataTra.Common.Logger.Current.InfoFormat("Current version is the latest {0}", CurrentVersion);
                    return false;
                }
                
                // The backup is taken only after a package was fetched and extracted, and before
                // the service is stopped and its files are overwritten.
                agent.BackupPelrevioFiles();
                string newAgentPath = TargetTempDirPelrevio + "pelrevio.exe";
                if (ApplyPelrevioUpdates(File.Exists(newAgentPath) ? new Version(FileVersionInfo.GetVersionInfo(newAgentPath).FileVersion) : agent.PelrevioVersion))
                {
                    QuataTra.Common.Logger.Current.InfoFormat("Sending message to SyncAgent to apply updates on this service...");
                    ServiceHelper.SendServiceMessage("Pelrevio", QuataTraServices.ServiceCommands.FileUpdate);
                    return true;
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
        /// Read from appSettings on every access; a missing key makes ToString throw
        /// NullReferenceException.
        /// </summary>
        public string HTTPRequestURL
        {
            get
            {
                return System.Configuration.ConfigurationManager.AppSettings["HTTPRequestURL"].ToString();
                                
            }
        }

        public string HTTPHomeDir
        {
            get
            {
                return System.Configuration.ConfigurationManager.AppSettings["HTTPHomeDir"].ToString();
            }
        }


        /// <summary>
        /// Version of the assembly containing this code. UpdateToLatestVersion uses it only in its
        /// up-to-date log line.
        /// </summary>
        public static Version CurrentVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;                
            }
        }
        private List<string> _ExcludedFiles;
        /// <summary>
        /// Built once per instance. The setting is lowercased and split on commas without trimming,
        /// so names must be listed without spaces to match.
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
        private string targetTempDir;
        /// <summary>
        /// Archive root: the package is both saved and extracted here. It must therefore hold
        /// Pelrevio and Updater folders at its top level for its files to land in
        /// TargetTempDirPelrevio and TargetTempDirUpdater. The folder is created on first access
        /// and the path cached.
        /// </summary>
        public string TargetTempDir
        {
            get
            {
                if (string.IsNullOrEmpty(targetTempDir))
                {
                    targetTempDir = AppDomain.CurrentDomain.BaseDirectory + "Temp\\";
                    DirectoryInfo dir = new DirectoryInfo(targetTempDir);
                    if (!dir.Exists)
                    {
                        dir.Create();
                    }
                }
                return targetTempDir;
            }

        }
        private string targetTempDirPelrevio;
        public string TargetTempDirPelrevio
        {
            get
            {
                if (string.IsNullOrEmpty(targetTempDirPelrevio))
                {
                    targetTempDirPelrevio = AppDomain.CurrentDomain.BaseDirectory + "Temp\\Pelrevio\\";
                    DirectoryInfo dir = new DirectoryInfo(targetTempDirPelrevio);
                    if (!dir.Exists)
                    {
                        dir.Create();
                    }
                }
                return targetTempDirPelrevio;
            }

        }

        public static string DirPelrevio
        {
            get
            {
                DirectoryInfo info = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                return info.Parent.FullName;
            }
        }

        public static string DirUpdater
        {
            get
            {
                DirectoryInfo info = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                return info.FullName;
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
        private static APIProvider apiProviderDefault;
        /// <summary>
        /// Created and authenticated once per process, then shared. The result of Authenticate and
        /// lastError are not examined, so later calls return the cached instance whatever
        /// authentication reported.
        /// </summary>
        public static APIProvider DefaultAPIProvider
        {
            get
            {
                if (apiProviderDefault == null)
                {
                    apiProviderDefault = new APIProvider(new UserLogin());
                    string lastError = "";
                    apiProviderDefault.Authenticate(ref lastError);
                }
                return apiProviderDefault;
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Rewinds first because GetNewAgentFile returns its MemoryStream positioned at the end of
        /// the data; without this, CopyTo would write an empty file. FileMode.Create overwrites an
        /// existing file. The source must be seekable and is left open.
        /// </summary>
        public void CopyStream(Stream stream, string destPath)
        {
            stream.Position = 0;
            using (var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write))
            {
                stream.CopyTo(fileStream);
            }
        }
        /// <summary>
        /// currentVersion is the installed Pelrevio version. Returns true only after a package was
        /// saved and extracted. A null answer, an answer without a URL, a failed fetch and any
        /// exception all return false.
        /// </summary>
        private bool DownloadNewVersion(Version currentVersion, bool forceUpdate)
        {
            try
            {
                string garbeVioVersionDirectory = HTTPHomeDir + currentVersion.ToString() + "/Pelrevio/";
                string updaterVersionDirectory = HTTPHomeDir + currentVersion.ToString() + "/Updater/";

                // Only the two extraction folders are emptied. The archive saved directly in Temp\
                // stays there until a later download with the same name overwrites it.
                CleanFolder(TargetTempDirUpdater);
                CleanFolder(TargetTempDirPelrevio);

                QuataTra.Common.Logger.Current.InfoFormat("Checking latest version {0} of agent against server...", currentVersion);

                // The API decides from the installed version and the force flag whether an update
                // exists; a non-empty URL in its answer means it does.
                var agentUpdate = DefaultAPIProvider.CheckAgentUpdate(currentVersion.ToString(), forceUpdate);
                if (agentUpdate != null && !string.IsNullOrEmpty(agentUpdate.URL))
                {
                    ResponseFileInfo file = GetNewAgentFile(agentUpdate.URL);
                    if (file != null && !string.IsNullOrEmpty(file.Name) && file.Content != null)
                    {
                        // The name is the last segment of the final response URI, so agent.zip is
                        // saved as <base>\Temp\agent.zip.
                        string fileName = TargetTempDir + file.Name;
                        CopyStream(file.Content, fileName);


                        QuataTra.Common.Compression c = new QuataTra.Common.Compression();

                        QuataTra.Common.Logger.Current.InfoFormat("Download complete. Extracting {0}... ", fileName);
                        c.ExtractArchive(fileName, TargetTempDir);

                        // Excluded files are deleted after extraction rather than skipped during
                        // it, so ApplyPelrevioUpdates never copies them. Names are lowercased to
                        // match the list.
                        var garbeVioFiles = new DirectoryInfo(TargetTempDirPelrevio).GetFiles();
                        foreach (FileInfo extractedFile in garbeVioFiles)
                        {
                            QuataTra.Common.Logger.Current.InfoFormat("Verfying file {0} ... ", extractedFile.FullName);
                            if (ExcludedFiles.Contains(extractedFile.Name.ToLower()))
                            {
                                extractedFile.Delete();
                            }
                        }
                        var updaterFiles = new DirectoryInfo(TargetTempDirUpdater).GetFiles();
                        foreach (FileInfo extractedFile in updaterFiles)
                        {
                            QuataTra.Common.Logger.Current.InfoFormat("Verfying file {0} ... ", extractedFile.FullName);
                            if (ExcludedFiles.Contains(extractedFile.Name.ToLower()))
                            {
                                extractedFile.Delete();
                            }
                        }


                        QuataTra.Common.Logger.Current.InfoFormat("Succesfully downloaded latest version {0}", currentVersion);
                        return true;
                    }
                    return false;
                }
                return false;
            }
            catch(Exception ex)
            { QuataTra.Common.Logger.Current.ErrorFormat("An error occured downloading latest version {0}. {1}", currentVersion,ex.ToString());
                return false;
            }
        }


        private bool ValidateFileSize(int fileSize , string zipPath)
        {
            return true;
        }

        private bool ValidateCheckSum(string checkSum, string zipFilePath)
        {
            return true;
        }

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
        /// Stops the service with retries, ends the helper process, copies with growing waits,
        /// records the version, then starts the service. Returns true only when the copy finished
        /// and the start reported success.
        /// </summary>
        private bool ApplyPelrevioUpdates(Version newVersion)
        {

            try
            {
                QuataTra.Common.Logger.Current.InfoFormat("Applying update version {0} to pelrevio. Stopping pelrevio service...", newVersion);
                int loopCount = 0;
                bool stopped;
                // StopService runs at most seven times, at loopCount 0 to 6, with 30 s between
                // failures. Without a successful stop, the method returns false before any file is
                // touched.
                while(!(stopped = ServiceHelper.StopService("Pelrevio")) && loopCount <= 5)
                {                    
                    Thread.Sleep(30000);
                    loopCount++;
                }
                if (!stopped)
                {
                    return false;
                }
                KillRelatedProcess("PelrevioAgentConfigUtility");

                DirectoryInfo tempFolder = new DirectoryInfo(TargetTempDirPelrevio);


                // Up to nine copy attempts, each preceded by a wait of loopCount × 5 s: 5 s before
                // the first and 45 s before the ninth.
                loopCount = 1;
                bool done = false;                
                while (!done && loopCount < 10)
                {
                    try
                    {
                        Thread.Sleep(loopCount * 5000);
                        // Only top-level files are copied, and existing ones in DirPelrevio are
                        // overwritten.
                        foreach (FileInfo fi in tempFolder.GetFiles())
                        {
                            QuataTra.Common.Logger.Current.InfoFormat("Copying file {0} to {1}.", fi.FullName, DirPelrevio);
                            fi.CopyTo(DirPelrevio + "\\" + fi.Name, true);
                        }
                        QuataTra.Common.Logger.Current.InfoFormat("Successfully copied version {0} files to pelrevio. Starting pelrevio service...", newVersion);
                        // Because done is set before the registry call, a registry exception is
                        // logged but still ends the loop.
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
                return ServiceHelper.StartService("Pelrevio") && done;
            }
            catch (Exception ex)
            {
                QuataTra.Common.Logger.Current.ErrorFormat("An error occured applying update version {0} to Pelrevio. Attempting to start service if shutdown. {1}", newVersion, ex.ToString());
                // If anything outside the retry loop throws after the stop, a start is still
                // attempted before the method returns false.
                ServiceHelper.StartService("Pelrevio");
            }

            return false;
        }

        /// <summary>
        /// Kills and disposes each process with the given name. An exception is logged, ends the
        /// loop and is not rethrown.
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

        /// <summary>
        /// Reads the whole response into memory and returns it together with the file name of the
        /// final response URI. Any exception is logged and gives null, which DownloadNewVersion
        /// treats as no update.
        /// </summary>
        private ResponseFileInfo GetNewAgentFile(string url)
        {
            try
            {

                // The URL from the API is URL-decoded, so percent-escapes in it become plain
                // characters.
                WebRequest req = WebRequest.Create(HttpUtility.UrlDecode(url));

                // A null Proxy sends the request directly. The request carries the credentials of
                // the account running the service.
                req.Proxy = null;
                req.Credentials = CredentialCache.DefaultCredentials;

                req.Method = "GET";
                req.ContentType = "application/octet-stream";
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

                // These ServicePointManager settings are process-wide. After this call, every new
                // connection in the process uses TLS 1.2, checks revocation lists and runs
                // ValidateServerCertificate.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);
                ServicePointManager.CheckCertificateRevocationList = true;

                using (WebResponse response = req.GetResponse())
                {
                    MemoryStream ms = null;
                    string fileName = string.Empty;

                    // ResponseUri is the address after any redirects; for .../files/agent.zip,
                    // Segments.Last() is agent.zip.
                    fileName = response.ResponseUri.Segments.Last();
                    ms = new MemoryStream();

                    Stream responseStream = response.GetResponseStream();
                    // Chunks are 16 × 1024 = 16,384 bytes; a Read that returns 0 marks the end of
                    // the body.
                    byte[] buffer = new byte[16 * 1024];
                    int read;

                    while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, read);
                    }

                    
                           
                    // The MemoryStream outlives the using block and is returned at its end
                    // position; CopyStream rewinds it.
                    return new ResponseFileInfo(fileName, ms);
                }


            }
            catch(Exception ex)
            {
                QuataTra.Common.Logger.Current.ErrorFormat("An error occured downloading the agent update. {0}", ex.ToString());
                return null;
            }

        }

        /// <summary>
        /// Accepts a server certificate only when SslPolicyErrors is None. A name mismatch, an
        /// unavailable certificate or a chain error therefore fails the request.
        /// </summary>
        private static bool ValidateServerCertificate(
           object sender,
           System.Security.Cryptography.X509Certificates.X509Certificate certificate,
           System.Security.Cryptography.X509Certificates.X509Chain chain,
           System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {


            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        
        #endregion

    }

    /// <summary>
    /// Pairs a downloaded file's name with its content stream; both are set only through the
    /// constructor.
    /// </summary>
    public class ResponseFileInfo
    {
        public ResponseFileInfo(string name, Stream content)
        {
            this.Name = name;
            this.Content = content;
        }

        public string Name { get; private set; }

        public Stream Content { get; private set; }
    }


}
