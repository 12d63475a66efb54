/*
 * Holds one Hash string, which APIRegister carries as its Results value.
 */
namespace QuataTra.Client
{
    public class APIRegisterDetails
    {
        public string Hash { get; set; }
    }
}
