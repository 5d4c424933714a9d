// Replacement for part of the Hyena library (Hyena.Json.Bson), written from the callers in src/.
// One element read from a BSON document. Sub-documents and arrays have as Value an
// IEnumerable<BsonElement> (array elements are named "0", "1", ...).
using System.Collections.Generic;

namespace Hyena.Json.Bson
{
    public class BsonElement
    {
        internal BsonElement (string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    // The elements of a sub-document or an array, as read
    internal sealed class BsonElementList : List<BsonElement>
    {
        public BsonElementList (bool isArray)
        {
            IsArray = isArray;
        }

        public bool IsArray { get; private set; }
    }
}
