/*
 * Provides the entry points that roll the Updater or the agent back to the newest backup. Each
 * builds an AgentBackupRestore with the caller's version and proceeds only if the backup version
 * differs. It then stops the service with retries, copies the backup files and starts the service
 * again. The agent path also force-kills the agent service after stopping it, and it only restarts
 * the service and signals completion when the file restore succeeded.
 */
using System;
using System.IO;
using System.Linq;

using QuataTra.Common;
using QuataTra.Services;
using QuataTra.Services.Base;

namespace QuataTra.Migration
{
    public static class Services
    {

        public static bool RevertToPreviousUpdater(DirectoryInfo agentDir, Version currentVersion)
        {
            Logger.Current.Info("Checking current version Updater against backup...");
            var backupRestore = new AgentBackupRestore(agentDir, currentVersion);
            // Only equality aborts: a missing backup (null) or a newer one still goes on to stop
            // and restart the service, even though RestorePreviousUpdater then copies nothing.
            if (currentVersion == backupRestore.HighestPreviousVersion)
            {
                Logger.Current.Info("Current version of Updater is same as backup. Aborting restore.");
                return false;
            }
            Logger.Current.InfoFormat("Current version of Updater {0} is different from backup {1}. Begining restore...", currentVersion, backupRestore.HighestPreviousVersion);
            Logger.Current.Info("Stopping Updater service...");
            // The counter only grows on failure, and the loop breaks when it passes 5. That allows
            // seven stop attempts and six five-second sleeps, about 30 seconds, and the restore
            // proceeds even if the service never stopped.
            for (int i = 0; ! ServiceHelper.StopService("PelrevioUpdater"); i++)
            {
                if (i > 5) break;
                System.Threading.Thread.Sleep(5000);
            }
            Logger.Current.Info("Restoring Updater...");
            // The success flag is ignored, so the service is restarted and true returned even when
            // file copies failed.
            backupRestore.RestorePreviousUpdater();
            Logger.Current.Info("Finished restoring Updater. Starting service...");
            ServiceHelper.StartService("PelrevioUpdater");
            return true;
        }

        /// <summary>
        /// Restore all the data from a backup. This is called from the updater once the upgrade process is started. It only installs the backup 
        /// if the versions are different.
        /// </summary>
        /// <param name="agentDir">The agent installation direction. pelrevio is installed under this directory.</param>
        /// <param name="currentVersion">The current version "pelrevio.exe" file version.</param>
        public static bool RevertToPreviousAgent(DirectoryInfo agentDir, Version currentVersion)
        {
            Logger.Current.Info("Checking current version Agent against backup...");
            var backupRestore = new AgentBackupRestore(agentDir, currentVersion);
            // As with the Updater, a null or newer backup passes this check; RestorePreviousAgent
            // then copies nothing but returns true, so the agent is still restarted.
            if (currentVersion == backupRestore.HighestPreviousVersion)
            {
                Logger.Current.Info("Current version of Agent is same as backup. Aborting restore.");
                return false;
            }
            Logger.Current.InfoFormat("Current version of Agent {0} is different from backup {1}. Begining restore...", currentVersion, backupRestore.HighestPreviousVersion);
            Logger.Current.Info("Stopping agent service...");
            for (int i = 0; !ServiceHelper.StopService("Pelrevio"); i++)
            {
                if (i > 5) break;
                Logger.Current.Info("Shutdown Agent failed. Trying again...");
                System.Threading.Thread.Sleep(5000);
            }

            // Runs whether or not the stop loop succeeded, so the process should no longer hold
            // its files when copying starts.
            AgentHelper.ForceKillAgentService();

            Logger.Current.Info("Restoring Agent...");
            // On failure the service is not started again here and false is returned.
            if (backupRestore.RestorePreviousAgent())
            {
                Logger.Current.Info("Finished restoring Agent. Starting service...");
                ServiceHelper.StartService("Pelrevio");
                // Sent after the start request so the restarted agent receives the update-complete
                // command.
                ServiceHelper.SendServiceMessage("Pelrevio", QuataTraServices.ServiceCommands.AgentUpdateComplete);
                return true;
            }

            return false;
        }
    }
}
