/*
 * Base for the v2 reply types: a success flag, an int code and a message.
 */
namespace QuataTra.Client.v2
{
    public class APIV2BaseResponse
    {
        public bool Success { get; set; }
        public int Code { get; set; }
        public string Message { get; set; }
    }
}
