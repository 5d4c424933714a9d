// Replacement for part of the Hyena library (Hyena.Net), written from its callers in src/
// (OAuthCallbackListener.cs, SelbevioSecretService.cs) and the OAuth classes of this library.

using System;
using System.Text;

namespace Hyena.Net
{
    public static class HttpUtilities
    {
        const string token_chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        const string hex = "0123456789ABCDEF";

        // A random string of letters and digits, safe in URL paths and OAuth nonces
        public static string NextTokenString (Random random, int length)
        {
            if (random == null) {
                throw new ArgumentNullException ("random");
            }

            var builder = new StringBuilder (length);
            for (int i = 0; i < length; i++) {
                builder.Append (token_chars[random.Next (token_chars.Length)]);
            }
            return builder.ToString ();
        }

        // Percent-encodes the UTF-8 bytes of value, keeping only the RFC 3986 unreserved
        // characters (A-Z a-z 0-9 - . _ ~); the form needed by OAuth 1.0a signatures and
        // accepted by form-urlencoded bodies and query strings.
        public static string UrlEncode (string value)
        {
            if (String.IsNullOrEmpty (value)) {
                return String.Empty;
            }

            var builder = new StringBuilder (value.Length);
            foreach (byte b in Encoding.UTF8.GetBytes (value)) {
                if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') ||
                    b == '-' || b == '.' || b == '_' || b == '~') {
                    builder.Append ((char)b);
                } else {
                    builder.Append ('%');
                    builder.Append (hex[b >> 4]);
                    builder.Append (hex[b & 0xf]);
                }
            }
            return builder.ToString ();
        }

        // Reverses UrlEncode; also reads '+' as a space, as form bodies and query strings may
        internal static string UrlDecode (string value)
        {
            if (String.IsNullOrEmpty (value)) {
                return String.Empty;
            }
            return Uri.UnescapeDataString (value.Replace ('+', ' '));
        }
    }
}
