/*
 * Pushes the agent out to the other domain controllers of the current domain from the machine
 * running this code. GetDomainControllerInfos resolves each controller's addresses. The install
 * and update passes skip any address that also belongs to this host, back up the target's registry
 * values, remove any existing agent with a remote wmic call, and then run
 * AgentNetworkInstaller.exe with arguments built by GetArgs and GetCommandInstallArguements. A
 * target counts as done only when a second wmic query finds the product there, and the first
 * address that succeeds ends the attempts for that controller. GetSharedKey reads each
 * controller's shared key from ServiceSettings, or generates and stores one.
 */
using ADPasswordChangeService;
using InterAgent.NetworkService;
using Microsoft.Win32.TaskScheduler;
using QuataTra.Client;
using QuataTra.Common;
using QuataTra.Common.Client;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;

namespace GarbeVio
{
    public class SecondaryAgentInstaller
    {
        /// <summary>
        /// Parsed from app settings on every get rather than kept in a field. Only a parse failure
        /// falls back, so a value such as "-5" parses and is returned unchanged.
        /// </summary>
        public static int SecondaryAgentCheckSeconds
        {
            get
            {
                // A missing setting or an unparseable one both give 120.
                string strSecondaryAgentCheckSeconds = (ConfigurationManager.AppSettings["SecondaryAgentCheckSeconds"] == null) ? "120" : ConfigurationManager.AppSettings["SecondaryAgentCheckSeconds"].ToString();
                int intSecondaryAgentCheckSeconds = 120;
                if (!int.TryParse(strSecondaryAgentCheckSeconds, out intSecondaryAgentCheckSeconds))
                    intSecondaryAgentCheckSeconds = 120;

                return intSecondaryAgentCheckSeconds;
            }
        }
        /// <summary>
        /// This token replaces each double quote in the API-key JSON and in the org key, so neither
        /// value can close the KEY="value" quoting in the installer command line.
        /// </summary>
        private static string QuoteReplacement = "~QuotationMarkReplacement~";
        /// <summary>
        /// Every static method here shares this one logger, so progress and failures from all
        /// controllers end up in the same log.
        /// </summary>
        private static FileLogger SecondaryAgentInstallLogger = new FileLogger("SecondaryAgentInstaller");

        /// <summary>
        /// Installs on each controller whether or not an agent is already there. The try wraps the
        /// whole run, so an exception from the domain lookup, DNS or a registry backup stops all
        /// remaining controllers and is only logged.
        /// </summary>
        public static void InstallSecondaryAgents(bool isMassAgentUpdate = false)
        {
            try
            {
                SecondaryAgentInstallLogger.Info("Starting install of secondary domain controllers...");

                List<DomainControllerInfo> allDomainControllerInfo = GetDomainControllerInfos();
                Domain currentDomain = Domain.GetCurrentDomain();
                // These are the addresses of this machine's fully qualified name. Any controller
                // address in this list is skipped, so the host running the installer is not
                // targeted through it.
                List<IPAddress> primaryIPList = GetHostIPs(Environment.MachineName + "." + currentDomain.Name);

                foreach (DomainControllerInfo domainControllerInfo in allDomainControllerInfo)
                {
                    // Each address of the controller is tried in turn. The break after a
                    // successful install stops further addresses for this controller only, and the
                    // outer loop moves on to the next controller.
                    foreach (IPAddress address in domainControllerInfo.NICList)
                    {
                        if (!primaryIPList.Contains(address))
                        {
                            string serializedResults = null;
                            SecondaryAgentInstallLogger.Info($"Backing up Pelrevio Registry Entries on {domainControllerInfo.Hostname}");
                            ADPasswordChangeService.RegistrySettings.BackupRemoteRegistryValues(domainControllerInfo.Hostname, out serializedResults);
                            SecondaryAgentInstallLogger.Info(serializedResults);

                            // The result is ignored here, so the install goes ahead whether or not
                            // there was anything to remove.
                            UninstallPelrevio(address);

                            string secondaryID = domainControllerInfo.Hostname;

                            // A false result means the args were incomplete, the installer wrote
                            // to stderr, or the product was not found afterwards. It falls through
                            // to the same controller's next address, which repeats the backup and
                            // the uninstall.
                            if (InstallPelrevio(address, secondaryID, isMassAgentUpdate))
                            {
                                break;
                            }
                        }
                    }
                }
                SecondaryAgentInstallLogger.Info("Finished install of secondary domain controllers.");
            }
            catch (Exception ex)
            {
                SecondaryAgentInstallLogger.Info("Error while install secondary agents, contact you IT provider. " + ex);
            }
        }
        /// <summary>
        /// Unlike InstallSecondaryAgents, this pass only touches addresses where the agent is
        /// already present. It reinstalls only when the uninstall reports success, so a controller
        /// without the agent is left alone.
        /// </summary>
        public static void UpdateCurrentSecondaryAgents(bool isMassAgentUpdate = false)
        {
            try
            {
                SecondaryAgentInstallLogger.Info("Starting update of secondary domain controllers...");

                List<DomainControllerInfo> allDomainControllerInfo = GetDomainControllerInfos();
                Domain currentDomain = Domain.GetCurrentDomain();
                List<IPAddress> primaryIPList = GetHostIPs(Environment.MachineName + "." + currentDomain.Name);

                foreach (DomainControllerInfo domainControllerInfo in allDomainControllerInfo)
                {
                    SecondaryAgentInstallLogger.Info("Checking " + domainControllerInfo.Hostname + " for Pelrevio Agent to update");
                    foreach (IPAddress address in domainControllerInfo.NICList)
                    {
                        if (!primaryIPList.Contains(address))
                        {
                            SecondaryAgentInstallLogger.Info("Attempting to update on " + address?.ToString());
                            if (IsPelrevioInstalled(address))
                            {
                                string serializedResults = null;
                                SecondaryAgentInstallLogger.Info($"Backing up Pelrevio Registry Entries on {domainControllerInfo.Hostname}");
                                ADPasswordChangeService.RegistrySettings.BackupRemoteRegistryValues(domainControllerInfo.Hostname, out serializedResults);
                                SecondaryAgentInstallLogger.Info(serializedResults);

                                if (UninstallPelrevio(address))
                                {
                                    string secondaryID = domainControllerInfo.Hostname;

                                    // The break follows the same rule as the install pass: once
                                    // one address succeeds, no further addresses of this
                                    // controller are tried.
                                    if (InstallPelrevio(address, secondaryID, isMassAgentUpdate))
                                    {
                                        break;
                                    }
                                }
                            }

                        }
                    }
                }
                SecondaryAgentInstallLogger.Info("Finished update of secondary domain controllers.");
            }
            catch (Exception ex)
            {
                SecondaryAgentInstallLogger.Info("Error while update secondary agents, contact you IT provider. " + ex);
            }
        }

        /// <summary>
        /// GetArgs fills this value bag and GetCommandInstallArguements turns it into installer
        /// text. SuccessfullyRetrievedArgs is the field callers check before launching anything.
        /// GetArgs never sets IsPrimary, so in the manual layout it prints as "ISPRIMARY=False".
        /// </summary>
        public struct CommandLineArgs
        {
            public bool SuccessfullyRetrievedArgs;
            public bool IsPrimary;
            public string MSILocation;
            public string MSIFileName;
            public string APIKeys;
            public string PelrevioOrgKey;
            public string Domain;
            public string TargetIP;
            public string TargetDir;
            public string InstallType;
            public string PrimaryIP;
            public string PrimaryPort;
            public string InstallLocation;
            public string SharedKey;
            public string SecondaryID;
            public Enum CopyCommandType;
        }
        public enum CopyCommandType
        {
            Modal,
            Clipboard,
        }

        
        /// <summary>
        /// Collects every value the installer needs and checks each one. Each missing piece is
        /// logged in turn instead of stopping at the first, so a single log run shows all the gaps.
        /// The struct is returned even when SuccessfullyRetrievedArgs is false, holding whatever
        /// was filled in.
        /// </summary>
        public static CommandLineArgs GetArgs(string tragetIP, string sharedKey, string domainControllerName, bool isMassAgentUpdate)
        {
            CommandLineArgs cmdArgs = new CommandLineArgs();

            cmdArgs.SuccessfullyRetrievedArgs = true; // set to false by any error below

            cmdArgs.TargetIP = tragetIP;

            cmdArgs.SharedKey = sharedKey;
            if (string.IsNullOrEmpty(cmdArgs.SharedKey))
            {
                SecondaryAgentInstallLogger.Info("The shared key is empty.");
                cmdArgs.SuccessfullyRetrievedArgs = false;
            }

            cmdArgs.SecondaryID = domainControllerName;
            if (string.IsNullOrEmpty(cmdArgs.SecondaryID))
            {
                SecondaryAgentInstallLogger.Info("The secondary agent id is empty.");
                cmdArgs.SuccessfullyRetrievedArgs = false;
            }

            // Secondary controllers always get the listener-only install type.
            cmdArgs.InstallType = "ListenerOnly";

            cmdArgs.PrimaryIP = ServiceSettings.PrimaryAgentIP.ToString();
            if (string.IsNullOrEmpty(cmdArgs.PrimaryIP))
            {
                SecondaryAgentInstallLogger.Info("The Primary Agent IP is empty.");
                cmdArgs.SuccessfullyRetrievedArgs = false;
            }

            cmdArgs.PrimaryPort = ServiceSettings.PrimaryAgentPort.ToString();
            if (string.IsNullOrEmpty(cmdArgs.PrimaryPort))
            {
                SecondaryAgentInstallLogger.Info("The Primary Agent Port is empty.");
                cmdArgs.SuccessfullyRetrievedArgs = false;
            }

            // MSILocation from settings is joined to the file name as plain text, so it must end
            // with a path separator. For example, "C:\Agent\" gives "C:\Agent\Pelreviox64.msi".
            cmdArgs.MSILocation = ServiceSettings.MSILocation + "Pelreviox64.msi";

            // The existence check runs on this machine, because AgentNetworkInstaller.exe reads
            // the MSI from here.
            if (!File.Exists(cmdArgs.MSILocation))
            {
                SecondaryAgentInstallLogger.Info("Was unable to find MSI at location " + cmdArgs.MSILocation);
                cmdArgs.SuccessfullyRetrievedArgs = false;
            }

            cmdArgs.TargetDir = ServiceSettings.InstallationFolder;

            // Every double quote in the JSON is swapped for QuoteReplacement before Base64.Encode,
            // and APIKEYS carries the encoded text.
            var jsonSerializeString = APIKeyDatastore.Stringify(null);
            cmdArgs.APIKeys = Base64.Encode(jsonSerializeString.Replace(@"""", QuoteReplacement));

            // The key and secret are checked against the datastore fields directly, not against
            // the encoded APIKeys value.
            if (string.IsNullOrEmpty(APIKeyDatastore.Keys.Key))
            {
                SecondaryAgentInstallLogger.Info("Could not retrieve client key.");
                cmdArgs.SuccessfullyRetrievedArgs = false;
            }

            if (string.IsNullOrEmpty(APIKeyDatastore.Keys.Secret))
            {
                SecondaryAgentInstallLogger.Info("Could not retrieve client secrect.");
                cmdArgs.SuccessfullyRetrievedArgs = false;
            }

            // A null passphrase stays null through the ?. operator and is then reported as empty
            // below.
            cmdArgs.PelrevioOrgKey = APIKeyDatastore.Keys.Passphrase?.Replace(@"""", QuoteReplacement);
            if (string.IsNullOrEmpty(cmdArgs.PelrevioOrgKey))
            {
                SecondaryAgentInstallLogger.Info("Pelrevio Organization Key is empty.");
                cmdArgs.SuccessfullyRetrievedArgs = false;
            }

            cmdArgs.Domain = APIKeyDatastore.DomainName;
            if (string.IsNullOrEmpty(cmdArgs.Domain))
            {
                SecondaryAgentInstallLogger.Info("Domain Controller Domain Name is empty.");
                cmdArgs.SuccessfullyRetrievedArgs = false;
            }

            return cmdArgs;
        }

        /// <summary>
        /// Returns true only when the installer wrote nothing to stderr and a follow-up wmic query
        /// finds the product on the target. The caller treats false as a signal to try the
        /// controller's next address.
        /// </summary>
        private static bool InstallPelrevio(System.Net.IPAddress ipAddress, string domainControllerName, bool isMassAgentUpdate)
        {
            SecondaryAgentInstallLogger.Info("Attempting to Install Pelrevio Agent on " + domainControllerName);

            // This is null when settings could not be read or saved. GetArgs then flags the empty
            // key, and the method returns false before launching anything.
            string sharedKey = GetSharedKey(domainControllerName);

            var cmdArgs = GetArgs(ipAddress.ToString(), sharedKey, domainControllerName, isMassAgentUpdate);

            // The arguments are logged with secrets masked before the validity check, so a failed
            // attempt still records which values were present.
            SecondaryAgentInstallLogger.Info("Retrieved commandArgs: " + GetCommandInstallArguements(cmdArgs, networkInstall: true, redactSensitiveInfo: true));
            

            if (!cmdArgs.SuccessfullyRetrievedArgs)
            {
                SecondaryAgentInstallLogger.Info("Unable to retrieve the needed information to install the secondary agent.");
                return false;
            }
            var process = new Process();
            var startInfo = new ProcessStartInfo();
            process.StartInfo = startInfo;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "AgentNetworkInstaller.exe";

            // The unmasked arguments go only to the child process and are never written to the
            // log.
            process.StartInfo.Arguments = GetCommandInstallArguements(cmdArgs, networkInstall:true, redactSensitiveInfo: false);
            SecondaryAgentInstallLogger.Info("Sending to IP: " + ipAddress.ToString());
            SecondaryAgentInstallLogger.Info("Using MSI: " + cmdArgs.MSILocation);
            
            process.Start();
            // Stdout is drained in the background and stderr is read to its end before the wait,
            // so the child never blocks on a full pipe.
            process.BeginOutputReadLine();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            process.Dispose();
            error = error.Trim('\r', '\n', ' ');
            bool safeQuit = String.IsNullOrEmpty(error);
            // Success is decided by querying the target after the installer exits. The installer's
            // exit code is not read.
            bool success = IsPelrevioInstalled(ipAddress);

            if (!success)
            {
                if (!safeQuit)
                {
                    SecondaryAgentInstallLogger.Info("Error on install ==> " + error);
                }
                SecondaryAgentInstallLogger.Info($"Failed to install Pelrevio Agent. Please run the Pelrevio utility and insert {domainControllerName} into the domain controller name to recieve the command line install command to be ran on the Secondary Controller");
            }
            else
            {
                SecondaryAgentInstallLogger.Info("Successfully installed Pelrevio Agent.");

                // After a successful install, a listener address still set to loopback is switched
                // to the primary agent's IP. Any other value is left as it is.
                if(RegistrySettings.OriginalADListenerAddress == "127.0.0.1")
                {
                    RegistrySettings.OriginalADListenerAddress = ServiceSettings.PrimaryAgentIP.ToString();
                }
            }

            return safeQuit && success;
        }
        /// <summary>
        /// Returns the key already stored for the controller. On first use it generates a key and
        /// saves it before returning it, so later runs reuse the same key. Any failure, including a
        /// failed save, returns null instead of throwing.
        /// </summary>
        public static string GetSharedKey(string domainControllerName)
        {
            try
            {
                string sharedKey = ServiceSettings.GetSecondaryAgentSharedKey(domainControllerName);

                string decryptedSharedKey = "";
                // if not found, generate it, save it and return it.
                if (String.IsNullOrEmpty(sharedKey))
                {

                    decryptedSharedKey = SharedKeyProtection.GenerateSharedKey();

                    if (!ServiceSettings.AddSecondaryAgentSharedKey(domainControllerName, decryptedSharedKey))
                    {
                        Logger.Current.InfoFormat("Error retrieving shared key for dc={0}.", domainControllerName);
                        return null;
                    }
                }
                else
                {
                    decryptedSharedKey = sharedKey;
                }

                return decryptedSharedKey;
            }
            catch (Exception ex)
            {
                Logger.Current.InfoFormat("Error retrieving shared key for dc={0}. {1}", domainControllerName, ex);
                return null;
            }
        }
        /// <summary>
        /// Builds the installer argument string in one of four fixed layouts. The network layout
        /// wraps every value in plain double quotes for AgentNetworkInstaller.exe, and its redacted
        /// form replaces ORGKEY, SHAREDKEY and APIKEYS with asterisks. The manual layout writes
        /// escaped \" only around TARGETDIR and APIKEYS, leaves the other values bare, and carries
        /// ISPRIMARY in place of the install type, target IP and MSI path.
        /// </summary>
        public static string GetCommandInstallArguements(CommandLineArgs cmdArgs, bool networkInstall, bool redactSensitiveInfo = false)
        {
            if (networkInstall)
            {
                if (redactSensitiveInfo)
                {
                    return $"INSTALLTYPE=\"{cmdArgs.InstallType}\" TARGETIP=\"{cmdArgs.TargetIP}\" MSILOCATION=\"{cmdArgs.MSILocation}\" TARGETDIR=\"{cmdArgs.TargetDir}\" ORGKEY=\"*****\" DOMAIN=\"{cmdArgs.Domain}\" PRIMARYIP=\"{cmdArgs.PrimaryIP}\" PRIMARYPORT=\"{cmdArgs.PrimaryPort}\" SHAREDKEY=\"*****\" SECONDARYID=\"{cmdArgs.SecondaryID}\" APIKEYS=\"*****\"";
                }
                else
                {
                    return $"INSTALLTYPE=\"{cmdArgs.InstallType}\" TARGETIP=\"{cmdArgs.TargetIP}\" MSILOCATION=\"{cmdArgs.MSILocation}\" TARGETDIR=\"{cmdArgs.TargetDir}\" ORGKEY=\"{cmdArgs.PelrevioOrgKey}\" DOMAIN=\"{cmdArgs.Domain}\" PRIMARYIP=\"{cmdArgs.PrimaryIP}\" PRIMARYPORT=\"{cmdArgs.PrimaryPort}\" SHAREDKEY=\"{cmdArgs.SharedKey}\" SECONDARYID=\"{cmdArgs.SecondaryID}\" APIKEYS=\"{cmdArgs.APIKeys}\"";
                }
            }
            else // Manual install, add escape characters.
            {
                if (redactSensitiveInfo)
                {
                    return $"ISPRIMARY={cmdArgs.IsPrimary} TARGETDIR=\\\"{cmdArgs.TargetDir}\\\" ORGKEY=***** DOMAIN={cmdArgs.Domain} PRIMARYIP={cmdArgs.PrimaryIP} PRIMARYPORT={cmdArgs.PrimaryPort} SHAREDKEY={cmdArgs.SharedKey} SECONDARYID={cmdArgs.SecondaryID} APIKEYS=\\\"*****\\\"";
                }
                else
                {
                    return $"ISPRIMARY={cmdArgs.IsPrimary} TARGETDIR=\\\"{cmdArgs.TargetDir}\\\" ORGKEY={cmdArgs.PelrevioOrgKey} DOMAIN={cmdArgs.Domain} PRIMARYIP={cmdArgs.PrimaryIP} PRIMARYPORT={cmdArgs.PrimaryPort} SHAREDKEY={cmdArgs.SharedKey} SECONDARYID={cmdArgs.SecondaryID} APIKEYS=\\\"{cmdArgs.APIKeys}\\\"";
                }
            }
        }
        /// <summary>
        /// Runs wmic through cmd against the target address and calls uninstall on the product
        /// named "Pelrevio Agent". It counts as success only if the process started, stderr is
        /// empty after trimming, and the exit code is 0.
        /// </summary>
        private static bool UninstallPelrevio(System.Net.IPAddress ipAddress)
        {
            var process = new Process();
            var startInfo = new ProcessStartInfo();
            process.StartInfo = startInfo;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "cmd";
            process.StartInfo.Arguments = $"/c wmic /node:{ipAddress.ToString()} product where name=\"Pelrevio Agent\" call uninstall";

            var result = process.Start();
            process.WaitForExit();
            string error = process.StandardError.ReadToEnd();
            error = error.Trim('\r', '\n', ' ');
            bool success = result && String.IsNullOrEmpty(error) && process.ExitCode == 0;
            process.Dispose();

            return success;
        }
        /// <summary>
        /// Uses the same wmic query shape as UninstallPelrevio but only reads IdentifyingNumber.
        /// The product counts as present when wmic exits with 0 and writes nothing to stderr.
        /// </summary>
        private static bool IsPelrevioInstalled(System.Net.IPAddress ipAddress)
        {
            var process = new Process();
            var startInfo = new ProcessStartInfo();
            process.StartInfo = startInfo;
            startInfo.CreateNoWindow = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.FileName = "cmd";
            process.StartInfo.Arguments = $"/c wmic /node:{ipAddress.ToString()} product where name=\"Pelrevio Agent\" get IdentifyingNumber";

            var result = process.Start();
            process.WaitForExit();
            string error = process.StandardError.ReadToEnd();
            error = error.Trim('\r', '\n', ' ');

            bool success = result && String.IsNullOrEmpty(error) && process.ExitCode == 0;
            process.Dispose();
            return success;
        }
        /// <summary>
        /// Returns one entry per controller in the current domain, with its name resolved through
        /// DNS. IPv4-mapped IPv6 addresses are dropped, so the address list compares cleanly with
        /// the host list from GetHostIPs.
        /// </summary>
        public static List<DomainControllerInfo> GetDomainControllerInfos()
        {
            var returnList = new List<DomainControllerInfo>();
            var domain = Domain.GetCurrentDomain();

            using (domain)
            {
                foreach (DomainController domainController in domain.DomainControllers)
                {
                    // rootDSE and dnsHostname are read for each controller but never used.
                    System.DirectoryServices.DirectoryEntry rootDSE = new System.DirectoryServices.DirectoryEntry("LDAP://rootDSE");
                    string dnsHostname = rootDSE.Properties["dnsHostname"].Value.ToString();
                    rootDSE.Dispose();
                    var ipaddresses = GetHostIPs(domainController.Name).Where(x => !x.IsIPv4MappedToIPv6).ToList();

                    var dc = new DomainControllerInfo() { Hostname = domainController.Name, NICList = ipaddresses };

                    returnList.Add(dc);
                    
                }
            }
            return returnList;
        }
        /// <summary>
        /// Hostname is the controller name from Active Directory. It also serves as the secondary
        /// ID and as the lookup name for the shared key.
        /// </summary>
        public class DomainControllerInfo
        {
            public string Hostname;
            public List<System.Net.IPAddress> NICList;
        }
        /// <summary>
        /// Dns.GetHostAddresses throws when a name cannot be resolved, and callers here let that
        /// exception propagate to their outer catch.
        /// </summary>
        public static List<IPAddress> GetHostIPs(string hostName)
        {
            return Dns.GetHostAddresses(hostName).ToList();
        }
    }
}
