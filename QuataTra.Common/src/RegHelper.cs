/*
 * Reads and writes the DisplayVersion value of uninstall registry entries for two installer
 * product codes, always through the 64-bit registry view. Each method opens HKEY_LOCAL_MACHINE,
 * builds the subkey path from the uninstall path and a product code, and swallows any error.
 */
using Microsoft.Win32;
using System;

namespace QuataTra.Common
{
    public class RegHelper
    {
        public const string UNINSTALL_KEYPATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string PELREVIO_PRODUCTCODE = @"{2B15E9E5-FB06-409F-B78D-F65C7F5B3850}"; //Pelrevio ProductCode
        public const string PELREVIO_EXTRACTOR_PRODUCTCODE = @"{2955C7E6-A559-441F-BCEA-E79F700C04FC}"; // Pelrevio Extractor ProductCode
        public const string REGVERSION_KEY = "DisplayVersion";

        public static void UpdateInstallerDisplayVersion(Version newVersion)
        {
            try
            {
                // Registry64 makes a 32-bit process reach the same key a 64-bit one does, rather
                // than the redirected WOW6432Node copy. The Replace strips the
                // "HKEY_LOCAL_MACHINE\" prefix because the base key already is that hive, leaving
                // "SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" followed by the product
                // code.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var reg = baseKey.CreateSubKey((UNINSTALL_KEYPATH + "\\" + PELREVIO_PRODUCTCODE).Replace(Registry.LocalMachine.ToString() + "\\", "")))
                {
                    if (reg != null)
                    {
                        // CreateSubKey above creates the entry if it is missing; the Version
                        // object is stored in its string form.
                        reg.SetValue(REGVERSION_KEY, newVersion);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns an empty string when the key is absent, when the value is absent (its null
        /// throws on ToString and is caught), or on any other error.
        /// </summary>
        public static string GetDisplayVersion()
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var reg = baseKey.OpenSubKey((UNINSTALL_KEYPATH + "\\" + PELREVIO_PRODUCTCODE).Replace(Registry.LocalMachine.ToString() + "\\", "")))
                {
                    if (reg != null)
                    {
                        return reg.GetValue(REGVERSION_KEY).ToString();
                    }
                }

                return "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Same as UpdateInstallerDisplayVersion, but for the entry under the second product code.
        /// </summary>
        public static void UpdateExtractorDisplayVersion(Version newVersion)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var reg = baseKey.CreateSubKey((UNINSTALL_KEYPATH + "\\" + PELREVIO_EXTRACTOR_PRODUCTCODE).Replace(Registry.LocalMachine.ToString() + "\\", "")))
                {
                    if (reg != null)
                    {
                        reg.SetValue(REGVERSION_KEY, newVersion);
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
