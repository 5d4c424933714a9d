// Replacement for part of the Hyena library (Hyena.Json), written from the callers in src/.
// A JSON array: a list of parsed JSON values; ToString () gives the JSON text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace Hyena.Json
{
    public class JsonArray : List<object>
    {
        public JsonArray ()
        {
        }

        public override string ToString ()
        {
            var writer = new StringWriter (CultureInfo.InvariantCulture);
            JsonText.WriteValue (writer, this);
            return writer.ToString ();
        }
    }
}
