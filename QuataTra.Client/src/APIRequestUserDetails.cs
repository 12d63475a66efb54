/*
 * Holds a user's passphrase, key and secret strings plus a TwoFactor flag; APIRequestUser carries
 * it as Results.
 */
namespace QuataTra.Client
{
    public class APIRequestUserDetails
    {
        public string Passphrase { get; set; }
        public string Key { get; set; }
        public string Secret { get; set; }
        public bool TwoFactor { get; set; }
    }
}
