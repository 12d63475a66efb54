using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuataTra.Client;
using QuataTra.Common;
using QuataTra.Common.Client;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using VaultApi;
using Xunit;

namespace QuataTra.Tests
{
    /// <summary>
    /// A fresh host state folder holding the sample directory, set as WINDOWS_HOST_DIR; the keys of the
    /// vault seed's client 101; the program settings the tests need.
    /// </summary>
    public static class TestHost
    {
        internal const string Key = "K7F3Q9ZL2M8X", Secret = "S4X9V2B7N1C6Q3W8E5R0", OrgKey = "Example-Org-Key-2025", Phrase = "7d1f0c5e9a2b4c6d8e0f1a3b5c7d9e1f";

        public static string Prepare()
        {
            string dir = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory.json"), Path.Combine(dir, "directory.json"));
            Environment.SetEnvironmentVariable("WINDOWS_HOST_DIR", dir);
            return dir;
        }

        /// <summary>
        /// A program's base directory ends with a separator, and the code appends file names to it;
        /// the test host's lacks it.
        /// </summary>
        internal static void ProgramBase()
        {
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(AppDomain.CurrentDomain);
            if (!setup.ApplicationBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                setup.ApplicationBase += Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The programs read these from their App.config; here they go into the test host's config file
        /// in bin/. Once System.Web is in use, Mono reads settings through its web configuration, which
        /// sees a program's own config file but not a test domain's: the client configuration, reading
        /// the file afresh, is put back.
        /// </summary>
        internal static void Settings(string value, params string[] keys)
        {
            string error = null;
            foreach (string key in keys)
                Assert.True(AppConfig.UpdateAppSetting(Path.ChangeExtension(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, null), key, value, ref error), error);
            System.Web.HttpUtility.ParseQueryString("load=web");
            Type client = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
            typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Activator.CreateInstance(client, true));
        }
    }

    /// <summary>
    /// The vault stand-in on a free loopback port, with a fresh state (its seed: client 101 of
    /// organization 1) in a temporary folder that Dispose deletes.
    /// </summary>
    internal sealed class TestVault : IDisposable
    {
        private readonly VaultServer server = new VaultServer();
        public readonly string StatePath = Path.Combine(Path.GetTempPath(), "vault-" + Guid.NewGuid().ToString("N"), "state.json");
        public readonly string Datacenter;

        /// <param name="moreAddresses">"host:port" addresses the vault answers on as well.</param>
        public TestVault(params string[] moreAddresses)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server.Start(port, StatePath, moreAddresses);
            Datacenter = "127.0.0.1:" + port;
        }

        /// <summary>Read through the server, as the tests' file reads would make its writes fail.</summary>
        public JObject State()
        {
            return server.State();
        }

        public void Change(Action<JObject> change)
        {
            server.State(change);
        }

        public JObject Credential(long id)
        {
            return (JObject)State()["credentials"].First(x => (long)x["id"] == id);
        }

        /// <summary>The keys as a configured agent keeps them (as the configuration utility leaves them).</summary>
        public void StoreKeys(string domain = "example.local", APIKeys keys = null)
        {
            keys = keys ?? new APIKeys { Key = TestHost.Key, Secret = TestHost.Secret, Passphrase = TestHost.OrgKey, EncryptedPassphrase = TestHost.Phrase };
            APIKeyDatastore.FromString(JsonConvert.SerializeObject(new { Keys = keys, Datacenter, ClientId = 101, DomainName = domain }));
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(Path.GetDirectoryName(StatePath), true);
        }
    }

    /// <summary>
    /// Keeps the HKLM\SOFTWARE\Pelrevio values (and its shared keys) that a test changes and puts them
    /// back; adds the Windows version values APIProvider reads when the machine has none.
    /// </summary>
    internal sealed class PelrevioRegistry : IDisposable
    {
        internal const string Pelrevio = @"HKEY_LOCAL_MACHINE\SOFTWARE\Pelrevio";
        private const string Windows = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private readonly System.Collections.Generic.Dictionary<string, object> saved;
        private readonly string[] sharedKeys;
        private readonly bool addedWindows;

        public PelrevioRegistry()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Pelrevio"))
                saved = key.GetValueNames().ToDictionary(n => n, n => key.GetValue(n));
            using (RegistryKey shared = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Pelrevio\SharedKeys"))
                sharedKeys = shared == null ? new string[0] : shared.GetValueNames();
            if (Registry.GetValue(Windows, "ProductName", null) == null)
            {
                Registry.SetValue(Windows, "ProductName", "Windows Server 2019 Standard");
                Registry.SetValue(Windows, "ReleaseId", "1809");
                addedWindows = true;
            }
        }

        public void Dispose()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Pelrevio"))
            {
                foreach (string name in key.GetValueNames().Where(n => !saved.ContainsKey(n)))
                    key.DeleteValue(name);
                foreach (var value in saved)
                    key.SetValue(value.Key, value.Value);
                using (RegistryKey shared = key.OpenSubKey("SharedKeys", true))
                {
                    foreach (string name in shared == null ? new string[0] : shared.GetValueNames().Except(sharedKeys).ToArray())
                        shared.DeleteValue(name);
                }
                key.Flush();
            }
            if (addedWindows)
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);
        }
    }
}
