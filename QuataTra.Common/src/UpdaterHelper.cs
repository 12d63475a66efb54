using QuataTra.Client.Common;
using QuataTra.Common.Encryption;
using QuataTra.Services.Base;
using System;
using System.IO;
using System.Management;
using System.Security;

namespace QuataTra.Common
{
    /// <summary>
    /// The agent's side of a change of its own logon account: the agent cannot change the account it
    /// runs as, so it leaves the new credentials in Updater\Creds.obj and asks the updater service to
    /// apply them (AgentHelper.UpdateAgentCredentials).
    /// </summary>
    public static class UpdaterHelper
    {
        /// <summary>
        /// True once this process has handed a new logon account to the updater.
        /// </summary>
        public static bool LogonAccountUpdated { get; private set; }

        /// <summary>
        /// True when the agent service logs on as this user ("user", "DOMAIN\user" or "user@domain").
        /// </summary>
        public static bool IsAgentLogonAccount(string userName)
        {
            try
            {
                using (var service = new ManagementObject(new ManagementPath(string.Format("Win32_Service.Name='{0}'", QuataTraServices.QuataTraService))))
                {
                    return string.Equals(AccountName(Convert.ToString(service["StartName"])), AccountName(userName), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("Unable to read the logon account of the agent service. {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the three encrypted lines of Creds.obj (login, domain, password) for the updater and
        /// sends it the password update command.
        /// </summary>
        public static bool UpdateLogonAccount(string userName, SecureString password, string domain)
        {
            try
            {
                var cltEncryptor = new AESClientEncryptor();
                string updaterDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater");
                Directory.CreateDirectory(updaterDir);
                File.WriteAllLines(Path.Combine(updaterDir, QuataTraServices.QuataTraMsgFile), new[]
                {
                    cltEncryptor.Encrypt(userName), cltEncryptor.Encrypt(domain), cltEncryptor.Encrypt(password.ReadSecureString())
                });

                bool sent = ServiceHelper.SendServiceMessage(QuataTraServices.QuataTraServiceUpdater, QuataTraServices.ServiceCommands.PasswordUpdate);
                LogonAccountUpdated |= sent;
                return sent;
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("Unable to update the agent logon account {0}. {1}", userName, ex);
                return false;
            }
        }

        private static string AccountName(string name)
        {
            name = name ?? string.Empty;
            name = name.Substring(name.LastIndexOf('\\') + 1);
            int at = name.IndexOf('@');
            return at < 0 ? name : name.Substring(0, at);
        }
    }
}
