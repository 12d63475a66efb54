using System;
using System.Security.Cryptography;
using System.Text;

namespace QuataTra.Client.Database.Entities
{
    /// <summary>
    /// Server Entity information
    /// - Name : Name to be displayed in the UI
    /// - State : State to be displayed in the UI
    /// - Domain : Webservice host address
    /// - Hash : Hash (Unique) for servers
    /// </summary>
    public class ServerEntity : Entity
    {
        /// <summary>
        /// Holds the host already mapped by GetAPIServerFromWebServiceHost.
        /// </summary>
        private string _domain;

        [EntityVisual("Name", true, 1)]
        public string Name { get; set; }

        [EntityVisual("State", true, 2)]
        public string State { get; set; }

        [EntityVisual("Domain", true, 3)]
        public string Domain
        {
            get
            {
                // Mapping is applied on both set and get; a mapped API host maps to itself, so the
                // second pass leaves it unchanged.
                return GetAPIServerFromWebServiceHost(this._domain);
            }
            set
            {
                this._domain = GetAPIServerFromWebServiceHost(value);
            }
        }

        // For enforcing distinct servers in database
        public int Hash { get; set; }

        // Generate a new hash
        public void CreateHash()
        {
            string hashFormat = "{0}{1}{2}";
            // The first four bytes of the text's SHA-256, the same in every process and framework
            // build, so stored hashes match hashes computed later.
            using (SHA256 sha = SHA256.Create())
            {
                this.Hash = BitConverter.ToInt32(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Format(hashFormat, this.Name, this.State, this.Domain))), 0);
            }
        }

        // Display name
        public override string ToString()
        {
            return this.Name;
        }

        private string GetAPIServerFromWebServiceHost(string webserviceHost)
        {
            // Known web service hosts map to their API host; any other value, including null,
            // passes through unchanged.
            string apiHost = null;
            switch (webserviceHost)
            {

                case "sbw.vault-service.example":
                    apiHost = "staging-api.vault-service.example";
                    break;
                case "caw.vault-service.example":
                    apiHost = "ca-api.vault-service.example";
                    break;
                case "usw.vault-service.example":
                    apiHost = "us-api.vault-service.example";
                    break;
                default:
                    apiHost = webserviceHost;
                    break;
            }

            return apiHost;
        }
    }
}
