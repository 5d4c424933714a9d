// Replacement for part of the Hyena library (Hyena.Json.Bson), written from the callers in src/.
// A JsonObject read from one BSON document: sub-documents become JsonObject, arrays JsonArray,
// and the other values keep the CLR type the serializer read them as.
using System.IO;

namespace Hyena.Json.Bson
{
    public class BsonObject<TSerializer> : JsonObject where TSerializer : BsonSerializer, new ()
    {
        public BsonObject (BinaryReader reader)
        {
            using (var serializer = new TSerializer ()) {
                foreach (var element in serializer.Deserialize (reader)) {
                    this [element.Name] = ToJsonValue (element.Value);
                }
            }
        }

        static object ToJsonValue (object value)
        {
            var list = value as BsonElementList;
            if (list == null) {
                return value;
            }

            if (list.IsArray) {
                var array = new JsonArray ();
                foreach (var element in list) {
                    array.Add (ToJsonValue (element.Value));
                }
                return array;
            }

            var obj = new JsonObject ();
            foreach (var element in list) {
                obj [element.Name] = ToJsonValue (element.Value);
            }
            return obj;
        }
    }
}
