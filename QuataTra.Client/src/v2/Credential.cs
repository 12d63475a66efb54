/*
 * Holds one credential listing entry with client, names, URLs, IDs, notes, and vault, TOTP and AD
 * flags; five computed Is*NotEmpty properties report which optional fields carry a value.
 */
namespace QuataTra.Client.v2
{
    public class Credential
    {
        public long Id { get; set; }
        public long Client_Id { get; set; }
        public string Username { get; set; }
        public string Client_Name { get; set; }
        public string Credential_Name { get; set; }
        public long CredentialId { get; set; }
        public string Description { get; set; }
        public string Display_URL { get; set; }
        public string Formatted_URL { get; set; }
        public string URL { get; set; }
        public long Pass_Id { get; set; }
        public long Folder_Id { get; set; }
        public string Notes { get; set; }
        public bool IsVault { get; set; }
        public bool Is_Company_Vault { get; set; }
        public bool Totp { get; set; }
        public short AD { get; set; }
        public bool ClientADSyncOn { get; set; }
        /// <summary>
        /// Null and empty text both give false here, and the same rule applies to Notes, Username
        /// and Credential_Name below.
        /// </summary>
        public bool IsURLNotEmpty => !string.IsNullOrEmpty(URL);
        /// <summary>
        /// Folder_Id 0 counts as no folder and gives false, while any other value, negative
        /// included, gives true.
        /// </summary>
        public bool IsFolderNotEmpty => Folder_Id != 0;
        public bool IsNotesNotEmpty => !string.IsNullOrEmpty(Notes);
        public bool IsUserNotEmpty => !string.IsNullOrEmpty(Username);
        public bool IsTypeNotEmpty => !string.IsNullOrEmpty(Credential_Name);
    }
}
