/*
 * Holds the domain, email, passphrase and password strings for one login.
 */
namespace QuataTra.Client
{
    public class UserLogin
    {
        public string Domain { get; set; }
        public string Email { get; set; }
        public string Passphrase { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// True only when all four fields are null or empty; for example, setting Email alone makes
        /// it false.
        /// </summary>
        public bool IsEmpty => string.IsNullOrEmpty(Domain) && string.IsNullOrEmpty(Email) && string.IsNullOrEmpty(Passphrase) && string.IsNullOrEmpty(Password);
    }
}
