using Microsoft.Win32;
using Newtonsoft.Json;
using QuataTra.Client;
using QuataTra.Client.Common;

namespace QuataTra.Common.Client
{
    /// <summary>
    /// The current API keys, datacenter and client identity. They are kept encrypted in the
    /// registry (HKLM\SOFTWARE\Pelrevio), so the agent and the updater share them; every setter
    /// and Save write them back.
    /// </summary>
    public static class APIKeyDatastore
    {
        private const string RegistryPath = @"SOFTWARE\Pelrevio";
        private const string RegistryValue = "APIKeys";
        private static Store current;

        private class Store
        {
            public APIKeys Keys = new APIKeys();
            public string Datacenter;
            public long ClientId;
            public string ClientName;
            public string DomainName;
            public string OrganizationId;
        }

        private static Store Current
        {
            get { return current ?? (current = Load()); }
        }

        public static APIKeys Keys { get { return Current.Keys; } }
        public static string Datacenter { get { return Current.Datacenter; } set { Current.Datacenter = value; Save(); } }
        public static long ClientId { get { return Current.ClientId; } set { Current.ClientId = value; Save(); } }
        public static string ClientName { get { return Current.ClientName; } set { Current.ClientName = value; Save(); } }
        public static string DomainName { get { return Current.DomainName; } set { Current.DomainName = value; Save(); } }
        public static string OrganizationId { get { return Current.OrganizationId; } set { Current.OrganizationId = value; Save(); } }

        /// <summary>
        /// True when the registry holds a key.
        /// </summary>
        public static bool IsAPIKeyPersisted
        {
            get { return !string.IsNullOrEmpty(Load().Keys.Key); }
        }

        /// <summary>
        /// The given keys (the current ones when null) with the datacenter and client identity, as JSON.
        /// </summary>
        public static string Stringify(APIKeys keys)
        {
            Store store = Current;
            return JsonConvert.SerializeObject(new Store() { Keys = keys ?? store.Keys, Datacenter = store.Datacenter, ClientId = store.ClientId, ClientName = store.ClientName, DomainName = store.DomainName, OrganizationId = store.OrganizationId });
        }

        /// <summary>
        /// Takes the keys and identity from Stringify's JSON and keeps them.
        /// </summary>
        public static void FromString(string json)
        {
            current = Parse(json);
            Save();
        }

        private static void Save()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryPath))
            {
                key.SetValue(RegistryValue, new AESClientEncryptor().Encrypt(Stringify(null)));
            }
        }

        private static Store Load()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryPath))
            {
                string value = key == null ? null : key.GetValue(RegistryValue) as string;
                if (string.IsNullOrEmpty(value))
                {
                    return new Store();
                }
                return Parse(new AESClientEncryptor().Decrypt(value).TrimEnd('\0'));
            }
        }

        private static Store Parse(string json)
        {
            Store store = JsonConvert.DeserializeObject<Store>(json);
            store.Keys = store.Keys ?? new APIKeys();
            return store;
        }
    }
}
