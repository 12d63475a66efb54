/*
 * Returns the single saved APIPassword as Credential, along with the base success, code and
 * message.
 */
using QuataTra.Client.v2;

namespace QuataTra.Client.v2
{
    public class APIV2PasswordSaveReturn : APIV2BaseResponse
    {
        public APIPassword Credential { get; set; }
    }
}
