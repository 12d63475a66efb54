using QuataTra.Common;

namespace QuataTra.Client.Common
{
    /// <summary>
    /// Encrypts and decrypts with AES-256 using the built-in IV and key constants.
    /// </summary>
    public class AESClientEncryptor
    {
        private const string DEFAULT_KEY = "<AES_KEY_BASE64>";
        private const string DEFAULT_IV = "<AES_IV_BASE64>";
        private const string DEFAULT_HASH = "<DEFAULT_HASH_BASE64>";

        public string Key { get; set; }

        public AESClientEncryptor()
        {
            this.Key = DEFAULT_HASH;
        }

        /// <summary>
        /// Both ends must use the same IV and key constants to read each other's text.
        /// </summary>
        public string Encrypt(string decryptedString)
        {
            return AESEncryption.Encrypt(decryptedString, DEFAULT_IV, DEFAULT_KEY, AESType.AES256);
        }

        public string Decrypt(string encryptedString)
        {
            return AESEncryption.Decrypt(encryptedString, DEFAULT_IV, DEFAULT_KEY, AESType.AES256);
        }

        public bool IsEncrypted(string text)
        {
            return AESEncryption.IsEncrypted(text);
        }
    }
}
