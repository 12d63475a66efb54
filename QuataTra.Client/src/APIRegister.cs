/*
 * Wraps an APIRegisterDetails result, which holds a single Hash string, with the APIBase fields.
 */
namespace QuataTra.Client
{
    public class APIRegister : APIBase
    {
        public APIRegisterDetails Results { get; set; }
    }
}
