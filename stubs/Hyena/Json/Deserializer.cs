// Replacement for part of the Hyena library (Hyena.Json), written from the callers in src/.
// Parses JSON text (System.Text.Json does the reading): objects become JsonObject, arrays
// JsonArray, strings string, true/false bool, null null, integral numbers long (double
// when they do not fit in a long) and other numbers double.
using System;
using System.Text.Json;

namespace Hyena.Json
{
    public class Deserializer
    {
        static readonly JsonDocumentOptions options = new JsonDocumentOptions {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
            MaxDepth = 256
        };

        private byte [] input_bytes;
        private string input_text;

        public Deserializer (byte [] input)
        {
            if (input == null) {
                throw new ArgumentNullException ("input");
            }
            input_bytes = input;
        }

        internal Deserializer (string input)
        {
            if (input == null) {
                throw new ArgumentNullException ("input");
            }
            input_text = input;
        }

        public object Deserialize ()
        {
            JsonDocument document;
            if (input_text != null) {
                document = JsonDocument.Parse (input_text, options);
            } else {
                var bytes = new ReadOnlyMemory<byte> (input_bytes);
                // Skip a UTF-8 byte order mark
                if (bytes.Length >= 3 && input_bytes [0] == 0xEF && input_bytes [1] == 0xBB && input_bytes [2] == 0xBF) {
                    bytes = bytes.Slice (3);
                }
                document = JsonDocument.Parse (bytes, options);
            }

            using (document) {
                return ToValue (document.RootElement);
            }
        }

        static object ToValue (JsonElement element)
        {
            switch (element.ValueKind) {
            case JsonValueKind.Object:
                var obj = new JsonObject ();
                foreach (var property in element.EnumerateObject ()) {
                    obj [property.Name] = ToValue (property.Value);
                }
                return obj;
            case JsonValueKind.Array:
                var array = new JsonArray ();
                foreach (var item in element.EnumerateArray ()) {
                    array.Add (ToValue (item));
                }
                return array;
            case JsonValueKind.String:
                return element.GetString ();
            case JsonValueKind.Number:
                long integer;
                if (element.TryGetInt64 (out integer)) {
                    return integer;
                }
                return element.GetDouble ();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
            }
        }
    }
}
