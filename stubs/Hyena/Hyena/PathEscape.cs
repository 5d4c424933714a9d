// Replacement for part of the Hyena library (Banshee's utility library), written from the callers in src/.
// PathEscape.EscapeFilename: turns a store name or key into one safe file name (no directory separators). Characters
// that are not letters, digits, '-', '_', '.' or ' ' are written as %XX of their UTF-8 bytes, so different names
// stay different; "", "." and ".." are escaped as well.
using System;
using System.Text;

namespace Hyena
{
    public static class PathEscape
    {
        public static string EscapeFilename (this string name)
        {
            if (name == null) {
                throw new ArgumentNullException ("name");
            }
            if (name.Length == 0) {
                return "%";
            }
            if (name == "." || name == "..") {
                return name.Replace (".", "%2E");
            }

            var builder = new StringBuilder (name.Length);
            foreach (var rune in name.EnumerateRunes ()) {
                if (rune.IsAscii && (Rune.IsLetterOrDigit (rune) || rune.Value == '-' || rune.Value == '_' ||
                    rune.Value == '.' || rune.Value == ' ')) {
                    builder.Append ((char)rune.Value);
                } else if (!rune.IsAscii && Rune.IsLetterOrDigit (rune)) {
                    builder.Append (rune.ToString ());
                } else {
                    var bytes = new byte [rune.Utf8SequenceLength];
                    rune.EncodeToUtf8 (bytes);
                    foreach (var b in bytes) {
                        builder.Append ('%').Append (b.ToString ("X2"));
                    }
                }
            }
            return builder.ToString ();
        }
    }
}
