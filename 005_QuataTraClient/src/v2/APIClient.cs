namespace QuataTra.Client.v2
{
    public class APIClient
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }
}
