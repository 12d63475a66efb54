namespace QuataTra.Client
{
    /// <summary>
    /// A client authorization.
    /// </summary>
    public class APIAuthorization
    {
    }
}
