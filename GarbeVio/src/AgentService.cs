using System;
using System.Configuration;
using System.IO;
using System.Threading;
using InterAgent.NetworkService;
using QuataTra.Common;
using QuataTra.Common.Client;
using QuataTra.Services.Base;
using Constants = QuataTra.Common.Constants;

namespace GarbeVio
{
    /// <summary>
    /// The agent: keeps the install keys, authenticates with the server and runs the credential
    /// check of every integration type on a timer; a primary agent also installs and updates the
    /// secondary agents.
    /// </summary>
    public class AgentService : IAgentService
    {
        private readonly object cycleLock = new object();
        private Timer cycleTimer;
        private Timer secondaryAgentTimer;

        public static int CredentialCheckIntervalSeconds
        {
            get { return int.Parse(ConfigurationManager.AppSettings["CredentialCheckIntervalSeconds"] ?? "300"); }
        }

        /// <summary>
        /// The arguments are the twelve install values that the configuration utility passes (client
        /// id, client name, encrypted passphrase, key, secret, passphrase, datacenter, domain, client
        /// token, access token, refresh token, token expiry), a secondary agent's shared key alone, or
        /// none to use the stored keys.
        /// </summary>
        public void OnStart(string[] args)
        {
            Logger.Current.InfoFormat("Starting agent v{0}...", CredentialCheck.AppVersion);

            if (args != null && args.Length == 1)
            {
                ServiceSettings.SharedKey = args[0];
                Logger.Current.Info("Started as a secondary agent.");
                return;
            }

            if (args != null && args.Length == 12)
            {
                APIKeyDatastore.Keys.EncryptedPassphrase = args[2];
                APIKeyDatastore.Keys.Key = args[3];
                APIKeyDatastore.Keys.Secret = args[4];
                APIKeyDatastore.Keys.Passphrase = args[5];
                APIKeyDatastore.Keys.ClientToken = args[8];
                APIKeyDatastore.Keys.AccessToken = args[9];
                APIKeyDatastore.Keys.RefreshToken = args[10];
                APIKeyDatastore.Keys.TokenExpires = DateTime.Parse(args[11]);
                APIKeyDatastore.ClientId = long.Parse(args[0]);
                APIKeyDatastore.ClientName = args[1];
                APIKeyDatastore.Datacenter = args[6];
                APIKeyDatastore.DomainName = args[7];
                Logger.Current.InfoFormat("Install keys stored for client {0}.", args[1]);

                // A primary agent installs the agent on the other domain controllers once after its install.
                if (ServiceSettings.IsPrimaryAgent)
                    secondaryAgentTimer = new Timer(state => SecondaryAgentInstaller.InstallSecondaryAgents(), null, SecondaryAgentInstaller.SecondaryAgentCheckSeconds * 1000, Timeout.Infinite);
            }

            if (Authenticate())
                StartCycles();
        }

        public void OnStop()
        {
            if (cycleTimer != null)
            {
                cycleTimer.Dispose();
                cycleTimer = null;
            }
            if (secondaryAgentTimer != null)
            {
                secondaryAgentTimer.Dispose();
                secondaryAgentTimer = null;
            }

            // Waits for a cycle that is still running.
            lock (cycleLock)
            {
                Logger.Current.Info("Agent stopped.");
            }
        }

        public void OnCustomCommand(int command)
        {
            switch ((QuataTraServices.ServiceCommands)command)
            {
                case QuataTraServices.ServiceCommands.FileUpdate:
                    ApplyUpdaterFiles();
                    break;
                case QuataTraServices.ServiceCommands.RecheckAccess:
                    if (Authenticate() && cycleTimer == null)
                        StartCycles();
                    break;
                case QuataTraServices.ServiceCommands.AgentUpdateComplete:
                    Logger.Current.InfoFormat("Agent update complete. Running agent v{0}.", CredentialCheck.AppVersion);
                    if (ServiceSettings.IsPrimaryAgent)
                        ThreadPool.QueueUserWorkItem(state => SecondaryAgentInstaller.UpdateCurrentSecondaryAgents(true));
                    break;
                default:
                    Logger.Current.InfoFormat("Unknown service command {0}.", command);
                    break;
            }
        }

        public void RunAsConsole(string[] args)
        {
            OnStart(args);
            Console.WriteLine("The agent is running. Press Enter to stop.");
            Console.ReadLine();
            OnStop();
        }

        private bool Authenticate()
        {
            string errorMsg = null;
            if (CredentialCheck.DefaultAPIProviderKeys.Authenticate(ref errorMsg))
            {
                Logger.Current.InfoFormat("Agent authorized on {0}.", APIKeyDatastore.Datacenter);
                return true;
            }

            Logger.Current.ErrorFormat("Agent could not authenticate on {0}. {1}", APIKeyDatastore.Datacenter, errorMsg);
            return false;
        }

        private void StartCycles()
        {
            int interval = CredentialCheckIntervalSeconds * 1000;
            cycleTimer = new Timer(RunCycle, null, 0, interval);
        }

        private void RunCycle(object state)
        {
            // A cycle that outlasts the interval is not overlapped by the next one.
            if (!Monitor.TryEnter(cycleLock))
                return;

            try
            {
                foreach (Constants.PasswordIntegration integrationType in Enum.GetValues(typeof(Constants.PasswordIntegration)))
                {
                    CredentialCheck.Run(integrationType);
                }
            }
            finally
            {
                Monitor.Exit(cycleLock);
            }
        }

        /// <summary>
        /// The updater leaves its own new files in Updater/Temp/Updater when it updates the agent;
        /// they are copied over the updater while it is stopped.
        /// </summary>
        private void ApplyUpdaterFiles()
        {
            string updaterDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater");
            DirectoryInfo newFiles = new DirectoryInfo(Path.Combine(updaterDir, "Temp", "Updater"));

            if (!newFiles.Exists || newFiles.GetFiles().Length == 0)
            {
                Logger.Current.Info("No updater files to apply.");
                return;
            }

            Logger.Current.Info("Applying updater files. Stopping updater service...");
            ServiceHelper.StopService(QuataTraServices.QuataTraServiceUpdater);

            try
            {
                foreach (FileInfo file in newFiles.GetFiles())
                {
                    Logger.Current.InfoFormat("Copying file {0} to {1}.", file.FullName, updaterDir);
                    file.CopyTo(Path.Combine(updaterDir, file.Name), true);
                }
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("An error occured applying the updater files. {0}", ex);
            }

            Logger.Current.Info("Starting updater service...");
            ServiceHelper.StartService(QuataTraServices.QuataTraServiceUpdater);
        }
    }
}
