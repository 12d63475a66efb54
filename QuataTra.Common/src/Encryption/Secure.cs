/*
 * Converts between plain strings and read-only SecureString instances, and null passes through
 * both ways unchanged. ReadSecureString copies the secret into an unmanaged Unicode buffer, builds
 * a managed string from it, and zeroes and frees that buffer in a finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace QuataTra.Common.Encryption
{
    public static class Secure
    {
        public static SecureString GetSecureString(string text)
        {
            if (text == null)
                return null;

            var secure = new SecureString();
            foreach (char c in text)
                secure.AppendChar(c);

            secure.MakeReadOnly();
            return secure;
        }

        public static string ReadSecureString(this SecureString secure)
        {
            if (secure == null)
                return null;

            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}
