using System;
using System.Security;

namespace QuataTra.Common
{
    public static class PelrevioUserFactory
    {
        /// <summary>
        /// An Azure AD user when asked for, or when the agent is configured for Azure AD and the
        /// domain is its Azure AD domain; a Windows (AD or local) user otherwise.
        /// </summary>
        public static IPelrevioUser GetPelrevioUser(string userName, SecureString password, string domain, bool isAdmin = false, bool isMSOL = false)
        {
            IPelrevioUser user;
            if (isMSOL || (AuthenticationServices.AgentMSOLConfigured && string.Equals(domain, AuthenticationServices.CurrentMSOLDomain, StringComparison.OrdinalIgnoreCase)))
                user = new PelrevioUserMSOL();
            else
                user = new PelrevioUserWindows();

            user.IsAdmin = isAdmin;
            user.Initialize(userName, password, domain);
            return user;
        }
    }
}
