/*
 * Parses the process command line once, in a static constructor, into a table of fixed option
 * keys, and hands the values out through GetArgument. Each option is passed as KEY=value. The
 * first argument that starts with that prefix wins, and an option that was not passed is stored as
 * null. Two values are adjusted as they are loaded: an empty organisation key falls back to the
 * passphrase, and an extract path that names a folder gets a default file name added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace QuataTra.Common
{
    public class CmdArgs
    {
        public enum ArgKey { APIKEYS, ORGKEY, DOMAIN, DOMAINUSER, DOMAINPASSWORD, EXTRACTFILEPATH, ZIPFILEPASSWORD, PASSPHRASE, PRIMARYIP, PRIMARYPORT, SHAREDKEY, SECONDARYID, ISPRIMARY, AUTH_ID };
        /// <summary>
        /// Filled only by the static constructor. It holds an entry for every ArgKey member, with
        /// null where the option was not passed.
        /// </summary>
        private static Dictionary<ArgKey, string> diArgs;

        public static string GetArgument(ArgKey argKey)
        {
            // This lookup cannot miss, because the constructor adds all fourteen keys. Callers
            // must still handle a null value.
            return diArgs[argKey];
        }

        static CmdArgs()
        {
            diArgs = new Dictionary<ArgKey, string>();
            Func<string, string> getArgumentValue = (option) =>
            {
                // Element 0, the program path, is skipped. The trailing '=' in each prefix keeps
                // 'DOMAIN=' from matching an argument such as 'DOMAINUSER=corp'.
                var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
                return args
                .Where(s => s.StartsWith(option))
                .Select(s => s.Substring(option.Length))
                .FirstOrDefault();
            };

            diArgs.Add(ArgKey.APIKEYS, getArgumentValue("APIKEYS="));
            // PASSPHRASE must be added before ORGKEY, because SanitizeOrgKey reads it through
            // GetArgument while the table is still being built.
            diArgs.Add(ArgKey.PASSPHRASE, getArgumentValue("PASSPHRASE="));
            diArgs.Add(ArgKey.ORGKEY, SanitizeOrgKey(getArgumentValue("ORGKEY=")));
            diArgs.Add(ArgKey.DOMAIN, getArgumentValue("DOMAIN="));
            diArgs.Add(ArgKey.DOMAINUSER, getArgumentValue("DOMAINUSER="));
            diArgs.Add(ArgKey.DOMAINPASSWORD, getArgumentValue("DOMAINPASSWORD="));
            diArgs.Add(ArgKey.EXTRACTFILEPATH, SanitizeExtractFilePath(getArgumentValue("EXTRACTFILEPATH=")));
            diArgs.Add(ArgKey.ZIPFILEPASSWORD, getArgumentValue("ZIPFILEPASSWORD="));
            diArgs.Add(ArgKey.PRIMARYIP, getArgumentValue("PRIMARYIP="));
            diArgs.Add(ArgKey.PRIMARYPORT, getArgumentValue("PRIMARYPORT="));
            diArgs.Add(ArgKey.SHAREDKEY, getArgumentValue("SHAREDKEY="));
            diArgs.Add(ArgKey.SECONDARYID, getArgumentValue("SECONDARYID="));
            diArgs.Add(ArgKey.ISPRIMARY, getArgumentValue("ISPRIMARY="));
            diArgs.Add(ArgKey.AUTH_ID, getArgumentValue("AUTH_ID="));
        }

        public static string SanitizeOrgKey(string inputOrgKey)
        {
            string orgKey = inputOrgKey; 
            if(string.IsNullOrEmpty(inputOrgKey))
            {
                orgKey = GetArgument(ArgKey.PASSPHRASE);
            }
            return orgKey;
        }

        public static string SanitizeCountry(string inputCountry)
        {
            string country = inputCountry;
            // Dots are stripped before comparing, so 'u.s.' and 'U.S.A.' also become 'United
            // States'. Expects non-null input.
            if (inputCountry.ToUpper().Replace(".", "") == "USA" || inputCountry.ToUpper().Replace(".", "") == "US")
            {
                country = "United States";
            }

            // Title-casing leaves words that are all capitals unchanged, so 'canada' becomes
            // 'Canada' but 'CANADA' stays as it is.
            country = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(country);
            return country;
        }

        public const string DEFAULT_FILENAME = "PasswordBackup.csv";
        public static string SanitizeExtractFilePath(string inputPath)
        {
            //Just handle windows paths for now
            if (!string.IsNullOrEmpty(inputPath))
            {
                string path = inputPath.Replace("\"", ""); //need to remove trailing escape quotes if passed in

                FileInfo fInfo = new FileInfo(path);
                // For 'C:\Backups\' the Name is empty, and for 'C:\Backups' the Extension is
                // empty. Both become 'C:\Backups\PasswordBackup.csv', while 'C:\out\list.csv' is
                // kept as given.
                if (string.IsNullOrEmpty(fInfo.Name) || string.IsNullOrEmpty(fInfo.Extension))  //receiving a dir path, add default file name
                {
                    path = Path.Combine(path, DEFAULT_FILENAME);
                }
                return path;
            }
            // Null or empty input yields null, not the default file name.
            return null;
        }
    }
}
