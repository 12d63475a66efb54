/*
 * Nests password entries under clients: Results maps keys to client details, whose Client_Id list
 * holds APIUserClientPassword objects, each with a Data list of entries giving username, names,
 * URLs and IDs.
 */
using System.Collections.Generic;

namespace QuataTra.Client
{

    public class APIUserClientWithPasswords
    {
        public Dictionary<string, APIUserClientDetailWithPasswords> Results { get; set; }
    }

    public class APIUserClientDetailWithPasswords
    {
        public long Id { get; set; }
        public string Client_Name { get; set; }
        /// <summary>
        /// PasswordCount is stored on its own, and nothing here ties it to the number of entries in
        /// Client_Id.
        /// </summary>
        public int PasswordCount { get; set; }
        public List<APIUserClientPassword> Client_Id { get; set; }
    }

    public class APIUserClientPassword
    {
        public List<APIUserClientPasswordDetail> Data { get; set; }
    }

    public class APIUserClientPasswordDetail
    {
        public long Id { get; set; }
        public string Username { get; set; }
        public string Credential_Name { get; set; }
        public long CredentialId { get; set; }
        public string Description { get; set; }
        public string Display_URL { get; set; }
        public string Formatted_URL { get; set; }
        public string URL { get; set; }
        public long Pass_Id { get; set; }
    }
}
