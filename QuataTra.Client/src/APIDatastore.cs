/*
 * Stores a client's API credentials in a file named Api.nfo in the application's base directory
 * and reads them back, with each value encrypted by AESClientEncryptor on its own line. The line
 * order is client id, client name, key, secret, passphrase. PersistNewAPIKeys writes that order
 * and ReadAPIInfo reads it back, so the two must change together. Each member catches its
 * exceptions, logs them and returns null or false instead of throwing.
 */
using QuataTra.Client.Common;
using QuataTra.Common;
using System;
using System.IO;

namespace QuataTra.Client
{
    public class APIDatastore
    {
        public static APIKeys ReadAPIInfo()
        {
            try
            {
                var path = AppDomain.CurrentDomain.BaseDirectory + @"\" + "Api.nfo";
                APIKeys apiKeys;
                if (!File.Exists(path))
                {
                    // Not registered.
                    return null;
                }
                apiKeys = new APIKeys();
                using (StreamReader sr = new StreamReader(path))
                {
                    // Every decrypted value has trailing NUL characters trimmed before use, so
                    // they never reach long.Parse or the stored strings.
                    AESClientEncryptor encryptor = new AESClientEncryptor();
                    // Client ID.
                    apiKeys.Client_Id = long.Parse(encryptor.Decrypt(sr.ReadLine())
                        .TrimEnd((char)0));
                    // Client name.
                    var client_Name = sr.ReadLine();
                    // An empty name line leaves Client_Name unset. The other lines are decrypted
                    // without checks, so a file that is too short or damaged throws into the catch
                    // below.
                    if (!string.IsNullOrEmpty(client_Name))
                    {
                        apiKeys.Client_Name = encryptor.Decrypt(client_Name).TrimEnd((char)0);
                    }
                    // Encrypted API Key
                    apiKeys.Key = encryptor.Decrypt(sr.ReadLine()).TrimEnd((char)0);
                    // Encrypted API Secret
                    apiKeys.Secret = encryptor.Decrypt(sr.ReadLine()).TrimEnd((char)0);
                    // Encrypted Passphrase
                    apiKeys.EncryptedPassphrase = encryptor.Decrypt(sr.ReadLine()).TrimEnd((char)0);
                }
                return apiKeys;
            }
            catch (Exception ex)
            {
                // A file that cannot be read, decrypted or parsed yields null, the same result as
                // having no file at all.
                Logger.Current.ErrorFormat("Error retrieving new API keys {0}", ex);
                return null;
            }
        }

        public static bool DeleteAPIKeyFile()
        {
            try
            {
                Logger.Current.InfoFormat("Deleting API keys...");
                var path = AppDomain.CurrentDomain.BaseDirectory + "Api.nfo";

                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                // Also returns true when no file existed, since the goal of having no key file is
                // met.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("An error occured deleting new API Keys. {0}", ex.ToString());
                return false;
            }
        }

        public static bool PersistNewAPIKeys(APIKeys apiKey)
        {
            try
            {
                Logger.Current.InfoFormat("Persisting API keys...");
                var path = AppDomain.CurrentDomain.BaseDirectory + "Api.nfo";
                // apiKey is checked before the writer opens the file, so a null apiKey or Key
                // leaves an existing file as it is.
                if(apiKey != null && apiKey.Key != null)
                {
                    using (StreamWriter sw = new StreamWriter(path))
                    {
                        AESClientEncryptor encryptor = new AESClientEncryptor();
                        // Lines are written in the order ReadAPIInfo expects.
                        sw.WriteLine(encryptor.Encrypt(apiKey.Client_Id.ToString()));
                        sw.WriteLine(encryptor.Encrypt(apiKey.Client_Name));
                        sw.WriteLine(encryptor.Encrypt(apiKey.Key));
                        sw.WriteLine(encryptor.Encrypt(apiKey.Secret));
                        sw.WriteLine(encryptor.Encrypt(apiKey.EncryptedPassphrase));
                        // Returning inside the using block still disposes the writer, which
                        // flushes the file before the caller sees true.
                        return true;
                    }
                }
                // Reached only when apiKey or its Key is null, in which case nothing is written.
                return false;
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("An error occured persisting new API Keys. {0}", ex.ToString());
                return false;
            }
        }

        public static bool IsAPIKeyPersisted
        {
            get
            {
                try
                {
                    var path = AppDomain.CurrentDomain.BaseDirectory + "Api.nfo";
                    if (!File.Exists(path))
                    {
                        return false;
                    }
                    // A file that exists but fails to decode, or decodes without a Key, reports
                    // false.
                    APIKeys apiKey = ReadAPIInfo();
                    return apiKey != null && apiKey.Key != null;
                }
                catch (Exception ex)
                {
                    Logger.Current.ErrorFormat("An error occured checking persisted keys. {0}", ex.ToString());
                    return false;
                }
            }
        }
    }
}
