// Replacement for part of the Hyena library (Hyena.Json), written from the callers in src/.
// Writes values as compact JSON text (used by JsonObject/JsonArray.ToString and SerializerBase).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace Hyena.Json
{
    internal static class JsonText
    {
        public static void WriteValue (TextWriter writer, object value)
        {
            if (value == null) {
                writer.Write ("null");
            } else if (value is string) {
                WriteString (writer, (string)value);
            } else if (value is bool) {
                writer.Write ((bool)value ? "true" : "false");
            } else if (value is Enum) {
                var number = Convert.ChangeType (value, Enum.GetUnderlyingType (value.GetType ()), CultureInfo.InvariantCulture);
                writer.Write (((IFormattable)number).ToString (null, CultureInfo.InvariantCulture));
            } else if (value is double || value is float) {
                double d = Convert.ToDouble (value, CultureInfo.InvariantCulture);
                if (double.IsNaN (d) || double.IsInfinity (d)) {
                    writer.Write ("null");
                } else {
                    writer.Write (value is float
                        ? ((float)value).ToString ("R", CultureInfo.InvariantCulture)
                        : d.ToString ("R", CultureInfo.InvariantCulture));
                }
            } else if (value is char) {
                WriteString (writer, value.ToString ());
            } else if (value.GetType ().IsPrimitive || value is decimal) {
                writer.Write (((IFormattable)value).ToString (null, CultureInfo.InvariantCulture));
            } else if (value is DateTime) {
                WriteString (writer, ((DateTime)value).ToString ("o", CultureInfo.InvariantCulture));
            } else if (value is byte []) {
                WriteString (writer, Convert.ToBase64String ((byte [])value));
            } else if (value is IDictionary) {
                writer.Write ('{');
                bool first = true;
                foreach (DictionaryEntry entry in (IDictionary)value) {
                    WriteMember (writer, ref first, Convert.ToString (entry.Key, CultureInfo.InvariantCulture), entry.Value);
                }
                writer.Write ('}');
            } else if (value is IEnumerable<KeyValuePair<string, object>>) {
                writer.Write ('{');
                bool first = true;
                foreach (var pair in (IEnumerable<KeyValuePair<string, object>>)value) {
                    WriteMember (writer, ref first, pair.Key, pair.Value);
                }
                writer.Write ('}');
            } else if (value is IEnumerable) {
                writer.Write ('[');
                bool first = true;
                foreach (var item in (IEnumerable)value) {
                    if (!first) {
                        writer.Write (',');
                    }
                    first = false;
                    WriteValue (writer, item);
                }
                writer.Write (']');
            } else {
                // ObjectKey, Uri, TimeSpan, Guid...: their text
                WriteString (writer, Convert.ToString (value, CultureInfo.InvariantCulture));
            }
        }

        static void WriteMember (TextWriter writer, ref bool first, string name, object value)
        {
            if (!first) {
                writer.Write (',');
            }
            first = false;
            WriteString (writer, name);
            writer.Write (':');
            WriteValue (writer, value);
        }

        public static void WriteString (TextWriter writer, string value)
        {
            if (value == null) {
                writer.Write ("null");
                return;
            }

            writer.Write ('"');
            foreach (char c in value) {
                switch (c) {
                case '"': writer.Write ("\\\""); break;
                case '\\': writer.Write ("\\\\"); break;
                case '\b': writer.Write ("\\b"); break;
                case '\f': writer.Write ("\\f"); break;
                case '\n': writer.Write ("\\n"); break;
                case '\r': writer.Write ("\\r"); break;
                case '\t': writer.Write ("\\t"); break;
                default:
                    if (c < 0x20 || c == '\u2028' || c == '\u2029') {
                        writer.Write ("\\u");
                        writer.Write (((int)c).ToString ("x4", CultureInfo.InvariantCulture));
                    } else {
                        writer.Write (c);
                    }
                    break;
                }
            }
            writer.Write ('"');
        }
    }
}
