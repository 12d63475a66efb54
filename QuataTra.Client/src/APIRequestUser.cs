/*
 * Wraps one APIRequestUserDetails result, holding passphrase, key, secret and a TwoFactor flag,
 * with the APIBase status fields.
 */
namespace QuataTra.Client
{
    public class APIRequestUser : APIBase
    {
        public APIRequestUserDetails Results { get; set; }
    }
}
