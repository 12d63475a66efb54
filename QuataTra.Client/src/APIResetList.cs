namespace QuataTra.Client
{
    /// <summary>
    /// A reply that carries one pending password reset.
    /// </summary>
    public class APIResetList : APIBase
    {
        public APIResetPassword Reset { get; set; }
    }

    public class APIResetListOnly : APIBase
    {
        public APIResetList Results { get; set; }
    }

    /// <summary>
    /// A user whose password is to be reset; Password is the temporary password sent back.
    /// </summary>
    public class APIResetPassword
    {
        public long Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
