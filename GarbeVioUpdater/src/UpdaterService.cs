/*
 * Drives the updater from two timers and from service control commands. One timer runs an HTTP
 * version check a minute after start, then PollingMinutes after each check ends. The other tries
 * to start the Pelrevio service every 70 minutes. Each timer handler disables its own timer while
 * it runs and holds its own lock; the password-update command shares lockPelrevio with the service
 * check. Custom commands restart, force-update or revert the agent, or update its credentials when
 * the registry marks this machine as the primary agent.
 */
using QuataTra.Client;
using QuataTra.Common;
using QuataTra.Migration;
using QuataTra.Services;
using QuataTra.Services.Base;
using GarbeVioUpdater;
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Security.Principal;
using System.Threading;

namespace GarbeVioUpdater
{
    public class UpdaterService
    {
        /// <summary>
        /// Static timers created in OnStart. Each handler switches Enabled off and back on, so a
        /// run never overlaps the next tick.
        /// </summary>
        private static System.Timers.Timer timerVersionCheck;
        private static System.Timers.Timer timerPelrevioCheck;
        /// <summary>
        /// lockVersionCheck serializes version checks. lockPelrevio keeps the credential update and
        /// the service start check from running at the same time.
        /// </summary>
        private static object lockVersionCheck = new object();
        private static object lockPelrevio = new object();
        private const string REGKEY_PELREVIO = @"HKEY_LOCAL_MACHINE\SOFTWARE\Pelrevio";

        public UpdaterService()
        {
            QuataTra.Common.Logger.Init();
        }


        public void OnStart(string[] args)
        {
            QuataTra.Common.Logger.Current.InfoFormat("Starting Pelrevio Agent Updater Service, version {0}...", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);

            try
            {
                // 60,000 ms puts the first version check one minute after start; PerformOperations
                // then replaces the interval.
                timerVersionCheck = new System.Timers.Timer(60000.0);
                timerVersionCheck.Elapsed += new System.Timers.ElapsedEventHandler(this.PerformOperations);
                timerVersionCheck.Start();

                // 4,200,000 ms is 70 minutes between attempts to start the Pelrevio service.
                timerPelrevioCheck = new System.Timers.Timer(4200000.0);
                timerPelrevioCheck.Elapsed += new System.Timers.ElapsedEventHandler(this.VerifyPelrevioRunning);
                timerPelrevioCheck.Start();

                // Records this updater's own assembly version through RegHelper at every start.
                RegHelper.UpdateInstallerDisplayVersion(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);

                QuataTra.Common.Logger.Current.InfoFormat("Finished startup sequence...");
            }
            catch (Exception ex)
            {
                QuataTra.Common.Logger.Current.InfoFormat("Error starting updater service {0}", ex);

            }

        }

        public void OnStop()
        {
            QuataTra.Common.Logger.Current.InfoFormat("Shutting down Pelrevio Updater Service, version {0}...", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);                       
        }

        /// <summary>
        /// The int is cast to the command enum, and values without a case are ignored. The delayed
        /// commands sleep 3 s on the calling thread before acting.
        /// </summary>
        public void OnCustomCommand(int command)
        {
            try
            {
                switch ((QuataTraServices.ServiceCommands)command)
                {
                    case QuataTraServices.ServiceCommands.FileUpdate:
                        QuataTra.Common.Logger.Current.Info("Version update detected.  Pelrevio service will be updated and restart now.");
                        break;
                    case QuataTraServices.ServiceCommands.PasswordUpdate:
                        // A missing IsPrimaryAgent value counts as primary; on any other machine
                        // this command does nothing.
                        if (IsPrimaryAgent)
                        {
                            lock (lockPelrevio)
                            {
                                QuataTra.Common.Logger.Current.Info("Password update detected.  Pelrevio service will be updated and restart now.");
                                AgentHelper.UpdateAgentCredentials();
                            }
                        }              
                        break;
                    case QuataTraServices.ServiceCommands.RestartAgentWithDelay:
                        QuataTra.Common.Logger.Current.Info("Restart Agent Command received.  Pelrevio service will be restarted in 3 seconds.");
                        Thread.Sleep(3000);
                        AgentHelper.RestartAgent();
                        break;
                    case QuataTraServices.ServiceCommands.ForceFileUpdateWithDelay:
                        QuataTra.Common.Logger.Current.Info("Force Agent Update Command received.  Pelrevio service will updated in 3 seconds.");
                        Thread.Sleep(3000);
                        // forceUpdate true reaches the API check, but PreventAgentUpgrade still
                        // stops the update.
                        HTTPMonitor updater = new HTTPMonitor();
                        updater.UpdateToLatestVersion(true);
                        break;
                    case QuataTraServices.ServiceCommands.RevertToPreviousAgent:
                        QuataTra.Common.Logger.Current.Info("Revert to Previous Agent Command received.  Pelrevio service will reverted in 3 seconds.");
                        Thread.Sleep(3000);
                        // Reverts the install folder, passing the installed version that
                        // AgentBackupRestore reports for it.
                        QuataTra.Migration.Services.RevertToPreviousAgent(new DirectoryInfo(HTTPMonitor.DirPelrevio), new AgentBackupRestore(new DirectoryInfo(HTTPMonitor.DirPelrevio)).PelrevioVersion);
                        break;
                }

            }
            catch (Exception ex)
            {
                QuataTra.Common.Logger.Current.ErrorFormat("Error processing updater command. {0}", ex);
            }
        }

        public void RunCheck()
        {
            try
            {
                QuataTra.Common.Logger.Current.Info("Starting version check...");
                HTTPMonitor updater = new HTTPMonitor();                
                updater.UpdateToLatestVersion(false);
                QuataTra.Common.Logger.Current.Info("Waiting for next version check cycle.  Polling interval minutes = " + PollingMinutes);
                
            }
            catch (Exception ex)
            {
                QuataTra.Common.Logger.Current.ErrorFormat("Error updating agent files {0}", ex);
            }
        }

        /// <summary>
        /// A missing or non-numeric setting gives 60. The value must be between 1 and 35,791.
        /// PerformOperations multiplies it by 60,000 in int arithmetic, so 35,792 wraps negative,
        /// and a timer interval of zero or less is rejected.
        /// </summary>
        public int PollingMinutes
        {
            get
            {
                string pollMins = (ConfigurationManager.AppSettings["HTTPPollIntervalMinutes"] == null ? "60" : ConfigurationManager.AppSettings["HTTPPollIntervalMinutes"].ToString());
                int mins = 60;
                return int.TryParse(pollMins, out mins) ? mins : 60;
            }
        }

        private void PerformOperations(object sender, EventArgs e)
        {
            timerVersionCheck.Enabled = false;
            lock (lockVersionCheck)
            {
                this.RunCheck();
                // The interval is set while the timer is disabled, so the next check comes
                // PollingMinutes after this one ended; 60 minutes gives 3,600,000 ms.
                timerVersionCheck.Interval = this.PollingMinutes * 60 * 1000;

                timerVersionCheck.Enabled = true;
            }
        }

        /// <summary>
        /// The result of StartService is taken as the running state: true is logged as running,
        /// false as a failed start.
        /// </summary>
        private void VerifyPelrevioRunning(object sender, EventArgs e)
        {
            timerPelrevioCheck.Enabled = false;
            lock (lockPelrevio)
            {
                QuataTra.Common.Logger.Current.Info("Verifying Pelrevio service is running...");

                if (ServiceHelper.StartService("Pelrevio"))
                {
                    QuataTra.Common.Logger.Current.Info("Pelrevio service is running.");
                }
                else
                {
                    QuataTra.Common.Logger.Current.Warn("Pelrevio service is not running and failed to start it. Check Pelrevio service and logs for more info.");
                }

                timerPelrevioCheck.Enabled = true;
            }
        }
        
        /// <summary>
        /// Registry.GetValue returns the "true" default when the value is missing and null when the
        /// key is missing, hence the ??. Boolean.Parse accepts true or false in any letter case;
        /// anything else, such as 1, throws FormatException, which OnCustomCommand logs.
        /// </summary>
        private bool IsPrimaryAgent
        {
            get
            {
                return Boolean.Parse((Microsoft.Win32.Registry.GetValue(REGKEY_PELREVIO, "IsPrimaryAgent", "true") ?? "true").ToString());
            }
        }
    }
}
