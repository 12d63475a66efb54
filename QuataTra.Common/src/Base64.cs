using System;
using System.Text;

namespace QuataTra.Common
{
    public static class Base64
    {
        /// <summary>
        /// Text is taken as UTF-8 bytes, so "é" becomes two bytes before encoding.
        /// </summary>
        public static string Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }
}
