// Replacement for part of the Hyena library (Hyena.Json), written from the callers in src/.
// A JSON object: a string-keyed dictionary whose values are the parsed JSON values
// (JsonObject, JsonArray, string, long, double, bool or null), with typed getters that
// convert the stored value to the type the caller asks for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace Hyena.Json
{
    public class JsonObject : Dictionary<string, object>
    {
        public JsonObject ()
        {
        }

        // A missing key reads as null: callers cast the result and check it for null
        // (UserEventLog, SelbevioServiceException) rather than catching an exception.
        public new object this [string key] {
            get {
                object value;
                return key != null && base.TryGetValue (key, out value) ? value : null;
            }
            set { base [key] = value; }
        }

        public static JsonObject FromString (string json)
        {
            var result = new Deserializer (json).Deserialize () as JsonObject;
            if (result == null) {
                throw new FormatException ("JSON text is not an object");
            }
            return result;
        }

        // Gets the value of key converted to T. T = object (also `out dynamic`) gives the raw value.
        public bool TryGetValue<T> (string key, out T value)
        {
            object raw;
            if (key != null && base.TryGetValue (key, out raw)) {
                if (typeof (T) == typeof (object)) {
                    value = (T)raw;
                    return true;
                }

                object converted;
                if (JsonValueConverter.TryConvert (raw, typeof (T), out converted)) {
                    value = (T)converted;
                    return true;
                }
            }

            value = default (T);
            return false;
        }

        public T GetValueOrDefault<T> (string key)
        {
            T value;
            return TryGetValue<T> (key, out value) ? value : default (T);
        }

        // The first of the keys that is present (not null, and convertible to T) wins.
        public T GetValueOrFallback<T> (T fallback, params string [] keys)
        {
            if (keys != null) {
                foreach (var key in keys) {
                    T value;
                    if (TryGetValue<T> (key, out value)) {
                        return value;
                    }
                }
            }
            return fallback;
        }

        public override string ToString ()
        {
            var writer = new StringWriter (CultureInfo.InvariantCulture);
            JsonText.WriteValue (writer, this);
            return writer.ToString ();
        }
    }
}
