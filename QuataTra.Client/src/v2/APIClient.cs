namespace QuataTra.Client.v2
{
    public class APIClient
    {
    }
}
