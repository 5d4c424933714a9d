// Replacement for part of the Hyena library (Hyena.Json), written from the callers in src/
// (src/ApplicationProcess.cs writes its JSON log lines with these helpers).
using System;
using System.IO;
using System.Text;
using System.Globalization;

namespace Hyena.Json
{
    public abstract class SerializerBase
    {
        // A UTF-8 writer (no byte order mark) that formats numbers with the invariant culture.
        protected StreamWriter CreateJsonStreamWriter (Stream stream)
        {
            return new JsonStreamWriter (stream);
        }

        // Writes value as a quoted, escaped JSON string (null as null).
        protected void SerializeString (TextWriter writer, string value)
        {
            JsonText.WriteString (writer, value);
        }

        private class JsonStreamWriter : StreamWriter
        {
            public JsonStreamWriter (Stream stream) : base (stream, new UTF8Encoding (false))
            {
            }

            public override IFormatProvider FormatProvider {
                get { return CultureInfo.InvariantCulture; }
            }
        }
    }
}
