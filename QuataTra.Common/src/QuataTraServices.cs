/*
 * Holds names shared between processes: service and process names, the credential file location,
 * custom service control codes and the paths of the API info files in the application base
 * directory. ResetAPIFiles removes those files.
 */
using System;
using System.IO;

namespace QuataTra.Common 
{
    public static class QuataTraServices
    {
        public const string QuataTraService = "Pelrevio";
        public const string QuataTraServiceUpdater = "PelrevioUpdater";
        public const string QuataTraMsgPath = @"\Updater\Creds.obj";
        public const string QuataTraMsgFile = "Creds.obj";
        public const string ADPasswordChangeService = "ADPasswordChangeService";
        public const string QuataTraProcessName = "PelrevioAgentConfigUtility";

        /// <summary>
        /// Windows custom service control codes must lie between 128 and 255, which is why these
        /// values start at 128.
        /// </summary>
        public enum ServiceCommands { FileUpdate = 128, PasswordUpdate = 129, RestartAgentWithDelay = 130, ForceFileUpdateWithDelay = 131, RevertToPreviousAgent = 132, RecheckAccess = 133, AgentUpdateComplete = 134 };

        public static string QuataTraAPIClientFile
        {
            get {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Client.Api.nfo");
            }
        }

        public static string QuataTraAPIOrgFile
        {
            get {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Org.Api.nfo");
            }
        }

        /// <summary>
        /// Resolved against the AppDomain base directory on each read, so these paths follow the
        /// host's install folder rather than the current directory.
        /// </summary>
        public static string QuataTraAPIBaseFile
        {
            get {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, QuataTraAPIBaseFileName);
            }
        }

        private const string QuataTraAPIBaseFileName = "Api.nfo";

        /// <summary>
        /// Deletes each of the three files if it is present; missing files are skipped, so repeated
        /// calls have no further effect.
        /// </summary>
        public static void ResetAPIFiles()
        {
            if (File.Exists(QuataTraAPIClientFile))
                File.Delete(QuataTraAPIClientFile);

            if (File.Exists(QuataTraAPIOrgFile))
                File.Delete(QuataTraAPIOrgFile);

            if (File.Exists(QuataTraAPIBaseFile))
                File.Delete(QuataTraAPIBaseFile);
        }
    }
}
