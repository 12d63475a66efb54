/*
 * Reads an encrypted login, domain and password from a file beside the executable, applies them to
 * the "Pelrevio" Windows service, then starts the service and sends it a recheck command. Separate
 * helpers stop, force-kill and restart the same service. Failures in the credential update and
 * force-kill paths are logged rather than thrown.
 */
using QuataTra.Common;
using QuataTra.Services.Base;
using System;
using System.Diagnostics;
using System.IO;

namespace QuataTra.Services
{
    public class AgentHelper
    {
        public static void UpdateAgentCredentials()
        {
            try
            {
                string login = string.Empty;
                string domain = string.Empty;
                System.Security.SecureString secureString;

                using (var reader = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + "\\Creds.obj"))
                {
                    var cltEncryptor = new QuataTra.Client.Common.AESClientEncryptor();
                    // The file must hold login, domain and password on its first three lines, in
                    // that order; each line is decrypted and trailing null characters are trimmed.
                    login = cltEncryptor.Decrypt(reader.ReadLine()).TrimEnd((char)0);
                    domain = cltEncryptor.Decrypt(reader.ReadLine()).TrimEnd((char)0);
                    secureString = QuataTra.Common.Encryption.Secure.GetSecureString(cltEncryptor.Decrypt(reader.ReadLine()).TrimEnd((char)0));
                }

                Logger.Current.Info("Updating agent credentials...");
                if (QuataTra.Services.Base.ServiceHelper.ChangeServiceCredentials("Pelrevio", login, secureString, domain))
                {
                    Logger.Current.Info("Restarting agent...");
                    // The recheck command is sent only when the start call reports success.
                    if (ServiceHelper.StartService("Pelrevio"))
                        ServiceHelper.SendServiceMessage("Pelrevio", QuataTra.Common.QuataTraServices.ServiceCommands.RecheckAccess);
                }
                else
                {
                    Logger.Current.Info("Failed to update agent credentials...");
                }
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("Error updating agent credentials {0}", ex);
            }
        }

        public static void ForceKillAgentService()
        {
            try
            {
                // The catch sits outside the loop, so one failed Kill leaves any remaining
                // processes running.
                foreach (var agentProcess in Process.GetProcessesByName("Pelrevio"))
                {
                    agentProcess.Kill();
                    // Each kill adds a five-second wait, so three processes cost about fifteen
                    // seconds.
                    System.Threading.Thread.Sleep(5000);
                }
            }
            catch(Exception ex)
            {
                Logger.Current.ErrorFormat("Failed to force kill agent {0}", ex);
            }
        }

        public static bool RestartAgent()
        {
            Logger.Current.Info("Stopping agent  service...");
            // This loop exits as soon as a stop succeeds; otherwise it tries six times (i = 0 to
            // 5) with five sleeps, about 25 seconds in all.
            for (int i = 0; !ServiceHelper.StopService("Pelrevio"); i++)
            {
                if (i >= 5)
                    break;

                System.Threading.Thread.Sleep(5000);
            }

            // Kills any "Pelrevio" process still running after the stop attempts, so the start
            // below runs whether or not the service stopped cleanly.
            ForceKillAgentService();
            return ServiceHelper.StartService("Pelrevio");
        }
    }
}
