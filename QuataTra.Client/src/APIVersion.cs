/*
 * Wraps an APIVersionDetails result, whose single Version string is kept as text, with the APIBase
 * fields.
 */
namespace QuataTra.Client
{
    public class APIVersion : APIBase
    {
        public APIVersionDetails Results { get; set; }
    }
}
