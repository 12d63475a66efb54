using QuataTra.Client.Common;

namespace QuataTra.Client.Database.Entities
{
    /// <summary>
    /// Org Authentication record
    /// </summary>
    public class OrganizationAuthenticationEntity : Entity
    {
        // Encryption provider
        public AESClientEncryptor encryptionProvider;

        // constructor
        public OrganizationAuthenticationEntity() : base()
        {
            // Each record carries its own encryptor instance, created before any property is set.
            encryptionProvider = new AESClientEncryptor();
        }

        // Display information in admin page DataGrid
        // Email
        [EntityVisual("Email", true, 1)]
        public string Email { get; set; }

        // Password
        public string Password { get; set; }

        // Passphrase for api secret
        public string Passphrase { get; set; }

        // Api key and secret
        public string KeySecret { get; set; }

        // Domain for Api key
        public string Domain { get; set; }

        // New api key unpacked
        public string NewKey { get; set; }

        // New api secret unpacked
        public string Secret { get; set; }

        /// <summary>
        /// Server control for server information column
        /// </summary>
        [EntityVisual("Server", true, 2)]
        public ServerEntity Server { get; set; }

        /// <summary>
        /// Encrypt our entity for database storage.
        /// If passing the entity to the GUI its recommended to Decrypt after this is called.
        /// </summary>
        public void Encrypt()
        {
            // Email, Password and Passphrase are encrypted unconditionally, so calling Encrypt
            // twice double-encrypts them.
            this.Email = this.encryptionProvider.Encrypt(this.Email);
            this.Password = this.encryptionProvider.Encrypt(this.Password);
            this.Passphrase = this.encryptionProvider.Encrypt(this.Passphrase);

            // A missing key/secret is refilled from APIDatastore before encryption, so Encrypt can
            // still leave it empty if no keys are stored.
            if (string.IsNullOrEmpty(this.KeySecret))
                this.KeySecret = GetNewAPIKeySecret();

            if (!string.IsNullOrEmpty(this.KeySecret))
            {
                // Trailing NUL padding is stripped from the ciphertext before storage.
                this.KeySecret = this.encryptionProvider.Encrypt(this.KeySecret).TrimEnd('\0');
            }
            if (!string.IsNullOrEmpty(this.Domain))
            {
                this.Domain = this.encryptionProvider.Encrypt(this.Domain).TrimEnd('\0');
            }

        }

        /// <summary>
        /// Decrypt our entity for user viewing/editing.
        /// If sending to database, please Encrypt before.
        /// </summary>
        public void Decrypt()
        {
            // Decrypted values can carry trailing NUL padding, which is trimmed from each field.
            this.Email = encryptionProvider.Decrypt(this.Email).TrimEnd('\0');
            this.Password = encryptionProvider.Decrypt(this.Password).TrimEnd('\0');
            this.Passphrase = encryptionProvider.Decrypt(this.Passphrase).TrimEnd('\0');

            // Create api key if having problems. If created, we do not need to decrypt or see if we'll have keysecret further down.
            if (!string.IsNullOrEmpty(this.KeySecret))
            {
                // A stored value without the "||" separator cannot be split, so it is replaced by
                // freshly read keys.
                this.KeySecret = encryptionProvider.Decrypt(this.KeySecret).TrimEnd('\0');

                // Lets check if we have the separator, should be doing this everywhere.
                if (!this.KeySecret.Contains("||"))
                    KeySecret = GetNewAPIKeySecret();
            }
            else
            {
                // An empty stored value is replaced too; if APIDatastore returns null it stays
                // empty and the split below is skipped.
                this.KeySecret = GetNewAPIKeySecret();
            }

            // Check again that keysecret isnt empty
            if (!string.IsNullOrEmpty(this.KeySecret))
            {
                // Split up the key secret
                this.NewKey = this.KeySecret.Substring(0, this.KeySecret.IndexOf("||"));
                // Splits on the first "||": "abc||xyz" gives NewKey "abc" and Secret "xyz".
                this.Secret = this.KeySecret.Substring(this.KeySecret.IndexOf("||") + 2, this.KeySecret.Length - (this.KeySecret.IndexOf("||") + 2));
            }

            // Get domain
            if (!string.IsNullOrEmpty(this.Domain))
            {
                // Domain may be stored encrypted or plain, so the encryption check decides whether
                // to decrypt before sanitizing.
                if (encryptionProvider.IsEncrypted(this.Domain))
                {
                    this.Domain = OrganizationAuthenticationEntity.SanitizeDomain(encryptionProvider.Decrypt(this.Domain).TrimEnd('\0'));
                }
                else
                {
                    this.Domain = OrganizationAuthenticationEntity.SanitizeDomain(this.Domain.TrimEnd('\0'));
                }
            }
        }

        /// <summary>
        /// Sanitize domain name in the case of bad user input.
        /// </summary>
        /// <param name="domain">Domain to sanitize</param>
        /// <returns></returns>
        public static string SanitizeDomain(string domain)
        {
            return
                domain.Replace(" ", "")
                .Replace("\\", "")
                .Replace("/", "")
                .Replace(":", "")
                .Replace("*", "")
                .Replace("?", "")
                .Replace("'", "")
                .Replace("<", "")
                .Replace(">", "")
                .Replace("|", "");
        }

        // Create a new Api key if its missing
        private string GetNewAPIKeySecret()
        {
            // NewKey and Secret are set as a side effect whenever keys are found.
            APIKeys keys = APIDatastore.ReadAPIInfo();
            if (keys != null)
            {
                this.NewKey = keys.Key;
                this.Secret = keys.Secret;
                // The "||" joiner must match the separator that Decrypt searches for.
                return this.NewKey + "||" + this.Secret;
            }
            return string.Empty;
        }
    }
}
