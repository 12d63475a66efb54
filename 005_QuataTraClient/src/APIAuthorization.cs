namespace QuataTra.Client
{
    /// <summary>
    /// A client authorization: its id and token.
    /// </summary>
    public class APIAuthorization : APIBase
    {
        public APIAuthorizationDetail Results { get; set; }
    }

    public class APIAuthorizationDetail
    {
        public string Client_id { get; set; }
        public string Token { get; set; }
    }
}
