// Stand-in for the Windows assembly System.DirectoryServices.Protocols (LDAP connection and bind),
// checking the server name and the credentials against the directory kept in HostState (directory.json).
using System.Net;
using WindowsHost;

namespace System.DirectoryServices.Protocols
{
    public enum AuthType
    {
        Negotiate = 2
    }

    public class DirectoryOperationException : Exception
    {
        public DirectoryOperationException(string message) : base(message) { }
    }

    public class LdapException : Exception
    {
        public LdapException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    public class LdapSessionOptions
    {
        public bool SecureSocketLayer { get; set; }
    }

    public class LdapConnection : IDisposable
    {
        private readonly string server;

        public LdapConnection(string server)
        {
            this.server = server;
            SessionOptions = new LdapSessionOptions();
            AuthType = AuthType.Negotiate;
        }

        public LdapSessionOptions SessionOptions { get; private set; }

        public AuthType AuthType { get; set; }

        /// <summary>Binds as the current account: only the server has to answer.</summary>
        public void Bind()
        {
            CheckServer(HostState.Read());
        }

        /// <summary>Error 49 (invalid credentials) for an unknown user, a wrong password, a locked or a disabled account.</summary>
        public void Bind(NetworkCredential credential)
        {
            var dir = HostState.Read();
            CheckServer(dir);
            var user = DirectoryHost.FindLogonUser(dir, false, credential?.UserName);
            if (!DirectoryHost.CheckPassword(user, credential?.Password))
                throw new LdapException(49, "The supplied credential is invalid.");
        }

        private void CheckServer(HostDirectory dir)
        {
            if (!DirectoryHost.IsDomainOrController(dir, server))
                throw new LdapException(81, "The LDAP server is unavailable.");
        }

        public void Dispose()
        {
        }
    }
}
