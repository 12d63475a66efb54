/*
 * Carries one client's credential set: client ID and name, key and secret, an MFA key, the
 * passphrase in encrypted and plain form, and three tokens with an optional expiry.
 */
using System;

namespace QuataTra.Client
{
    public class APIKeys : APIBase
    {
        public long Client_Id { get; set; }
        public string Client_Name { get; set; }
        public string Key { get; set; }
        public string Secret { get; set; }
        public string MFA_Key { get; set; }
        public string EncryptedPassphrase { get; set; }
        public string Passphrase { get; set; }
        public string ClientToken { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// Nullable, so null means no expiry has been set, which is distinct from
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? TokenExpires { get; set; }
    }
}
