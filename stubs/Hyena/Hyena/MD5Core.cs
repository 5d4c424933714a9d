// Replacement for part of the Hyena library (Banshee's utility library), written from the callers in src/.
// MD5Core.GetHashString: the MD5 of a string's UTF-8 bytes as 32 lower-case hex digits (UserEventLog transaction ids).
using System;
using System.Security.Cryptography;
using System.Text;

namespace Hyena
{
    public static class MD5Core
    {
        public static string GetHashString (string input)
        {
            if (input == null) {
                throw new ArgumentNullException ("input");
            }
            return Convert.ToHexStringLower (MD5.HashData (Encoding.UTF8.GetBytes (input)));
        }
    }
}
