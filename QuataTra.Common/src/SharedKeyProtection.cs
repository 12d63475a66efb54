using QuataTra.Client.Common;
using System;
using System.Security.Cryptography;

namespace InterAgent.NetworkService
{
    /// <summary>
    /// The keys a primary agent shares with each secondary agent: made at random, kept encrypted.
    /// </summary>
    public static class SharedKeyProtection
    {
        public static string GenerateSharedKey()
        {
            var key = new byte[32];
            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(key);
            }
            return BitConverter.ToString(key).Replace("-", string.Empty);
        }

        public static string Protect(string sharedKey)
        {
            return new AESClientEncryptor().Encrypt(sharedKey);
        }

        public static string Unprotect(string protectedKey)
        {
            return new AESClientEncryptor().Decrypt(protectedKey).TrimEnd('\0');
        }
    }
}
