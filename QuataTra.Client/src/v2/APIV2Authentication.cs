/*
 * Holds an authentication reply: MFA key and type, an int Status, legacy, access and refresh
 * tokens, encrypted passphrase, expiry, client name and organization ID.
 */
namespace QuataTra.Client.v2
{
    public class APIV2Authentication : APIV2BaseResponse
    {
        public string Mfa_key { get; set; }
        public string Mfa_type { get; set; }
        public int Status { get; set; }
        public string Legacy_token { get; set; }
        public string Access_token { get; set; }
        public string Refresh_token { get; set; }
        public string Encrypted_passphrase { get; set; }
        /// <summary>
        /// The expiry is kept as raw text, and no date parsing happens here.
        /// </summary>
        public string Expiry_time { get; set; }
        public string Client_name { get; set; }
        public long Organization_id { get; set; }
    }
}
