/*
 * Holds a version as a plain string, and no parsing into System.Version happens here.
 */
namespace QuataTra.Client
{
    public class APIVersionDetails
    {
        public string Version { get; set; }
    }
}
