using Microsoft.Win32;
using QuataTra.Common;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace InterAgent.NetworkService
{
    /// <summary>
    /// Primary / secondary agent settings, kept in the registry under HKLM\SOFTWARE\Pelrevio (the
    /// shared key of each secondary domain controller under its SharedKeys subkey).
    /// </summary>
    public static class ServiceSettings
    {
        private const string REGKEY_PELREVIO = AuthenticationServices.SYRENIA_KEYPATH;
        private const string REGKEY_SHAREDKEYS = REGKEY_PELREVIO + @"\SharedKeys";

        /// <summary>
        /// The registry's value; before one is stored, the ISPRIMARY install argument (true when not given).
        /// </summary>
        public static bool IsPrimaryAgent
        {
            get { return Boolean.Parse((Registry.GetValue(REGKEY_PELREVIO, "IsPrimaryAgent", null) ?? CmdArgs.GetArgument(CmdArgs.ArgKey.ISPRIMARY) ?? "true").ToString()); }
            set { Registry.SetValue(REGKEY_PELREVIO, "IsPrimaryAgent", value.ToString()); }
        }

        /// <summary>
        /// The primary agent's address as installed; this machine's own address when not set.
        /// </summary>
        public static IPAddress PrimaryAgentIP
        {
            get
            {
                var ip = Registry.GetValue(REGKEY_PELREVIO, "PrimaryAgentIP", null) as string;
                if (!string.IsNullOrEmpty(ip))
                    return IPAddress.Parse(ip);

                return Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)) ?? IPAddress.Loopback;
            }
        }

        public static int PrimaryAgentPort
        {
            get { return int.Parse((Registry.GetValue(REGKEY_PELREVIO, "PrimaryAgentPort", null) ?? "0").ToString()); }
        }

        /// <summary>
        /// The folder holding the agent's MSI, ending with a path separator; the agent's folder when not set.
        /// </summary>
        public static string MSILocation
        {
            get { return (Registry.GetValue(REGKEY_PELREVIO, "MSILocation", null) ?? AppDomain.CurrentDomain.BaseDirectory).ToString(); }
        }

        public static string InstallationFolder
        {
            get { return (Registry.GetValue(REGKEY_PELREVIO, "InstallationFolder", null) ?? AppDomain.CurrentDomain.BaseDirectory).ToString(); }
        }

        /// <summary>
        /// This agent's own shared key, as a secondary agent is started with it.
        /// </summary>
        public static string SharedKey
        {
            get
            {
                var key = Registry.GetValue(REGKEY_PELREVIO, "SharedKey", null) as string;
                return string.IsNullOrEmpty(key) ? null : SharedKeyProtection.Unprotect(key);
            }
            set { Registry.SetValue(REGKEY_PELREVIO, "SharedKey", SharedKeyProtection.Protect(value)); }
        }

        /// <summary>
        /// Keeps the secondary agent's name, authorization id and the primary's base address.
        /// </summary>
        public static void InstallSecondaryAgentConfig(string agentName, string authID, string baseUrl)
        {
            Registry.SetValue(REGKEY_PELREVIO, "SecondaryID", agentName ?? string.Empty);
            Registry.SetValue(REGKEY_PELREVIO, "AuthID", authID ?? string.Empty);
            Registry.SetValue(REGKEY_PELREVIO, "PrimaryBaseUrl", baseUrl ?? string.Empty);
        }

        /// <summary>
        /// The decrypted shared key of a domain controller, or null when it has none.
        /// </summary>
        public static string GetSecondaryAgentSharedKey(string domainControllerName)
        {
            var key = Registry.GetValue(REGKEY_SHAREDKEYS, domainControllerName.ToUpperInvariant(), null) as string;
            return string.IsNullOrEmpty(key) ? null : SharedKeyProtection.Unprotect(key);
        }

        public static bool AddSecondaryAgentSharedKey(string domainControllerName, string sharedKey)
        {
            try
            {
                Registry.SetValue(REGKEY_SHAREDKEYS, domainControllerName.ToUpperInvariant(), SharedKeyProtection.Protect(sharedKey));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("Unable to save the shared key of {0}. {1}", domainControllerName, ex.Message);
                return false;
            }
        }
    }
}
