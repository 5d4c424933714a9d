// Replacement for part of the Hyena library (Hyena.Json.Bson), written from the callers in src/.
// Writes and reads BSON documents (bsonspec.org, little-endian). Values keep their CLR type:
//   string 0x02, bool 0x08, int (and smaller integers) 0x10, long/uint/ulong 0x12,
//   double/float/decimal 0x01, DateTime 0x09 (UTC milliseconds), null 0x0A,
//   enums as their underlying number (0x10, or 0x12 for 64-bit and uint enums),
//   byte[] 0x05 (generic), dictionaries, object[,] name/value pairs and
//   IEnumerable<DictionaryEntry> as documents 0x03, other enumerables as arrays 0x04.
// A subclass writes other types through WriteExtensionElement (called first for every value,
// array items included) and reads its user-defined binaries back in ParseUserDefinedBinary.
// Reading gives BsonElements; sub-documents and arrays as IEnumerable<BsonElement>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Hyena.Json.Bson
{
    public class BsonSerializer : IDisposable
    {
        const byte TypeDouble = 0x01;
        const byte TypeString = 0x02;
        const byte TypeDocument = 0x03;
        const byte TypeArray = 0x04;
        const byte TypeBinary = 0x05;
        const byte TypeBoolean = 0x08;
        const byte TypeDateTime = 0x09;
        const byte TypeNull = 0x0A;
        const byte TypeInt32 = 0x10;
        const byte TypeInt64 = 0x12;

        static readonly Encoding utf8 = new UTF8Encoding (false);

        protected BinaryWriter Writer { get; set; }

        public void Dispose ()
        {
            Writer = null;
        }

        #region Writing

        // value: an IDictionary (JsonObject...), IEnumerable<KeyValuePair<string, object>>,
        // IEnumerable<DictionaryEntry> or an object[,] of name/value pairs.
        public void Serialize (object value, BinaryWriter writer)
        {
            if (writer == null) {
                throw new ArgumentNullException ("writer");
            }

            var entries = GetDocumentEntries (value);
            if (entries == null) {
                throw new ArgumentException (string.Format ("Cannot serialize {0} as a BSON document",
                    value == null ? "null" : value.GetType ().FullName), "value");
            }

            var previous = Writer;
            Writer = writer;
            try {
                WriteDocument (null, entries, null);
                writer.Flush ();
            } finally {
                Writer = previous;
            }
        }

        // Writes a document to Writer: a top-level one when name is null, otherwise an embedded
        // document element called name. selector turns each item into its name and value
        // (null: the items are DictionaryEntry already).
        protected void WriteDocument (string name, IEnumerable items, Func<object, DictionaryEntry> selector)
        {
            if (name != null) {
                WriteElementHeader (TypeDocument, name);
            }
            WriteDocumentBody (items, selector);
        }

        protected void WriteBinaryElementHeader (string name, BsonBinaryType type, int length)
        {
            WriteElementHeader (TypeBinary, name);
            Writer.Write (length);
            Writer.Write ((byte)type);
        }

        // Hook for types BSON does not have: write the whole element and return true.
        protected virtual bool WriteExtensionElement (string name, object value)
        {
            return false;
        }

        void WriteDocumentBody (IEnumerable items, Func<object, DictionaryEntry> selector)
        {
            var outer = Writer;
            var buffer = new MemoryStream ();
            Writer = new BinaryWriter (buffer, utf8);
            try {
                foreach (var item in items) {
                    var entry = selector == null ? (DictionaryEntry)item : selector (item);
                    WriteElement (Convert.ToString (entry.Key, CultureInfo.InvariantCulture), entry.Value);
                }
                Writer.Flush ();
            } finally {
                Writer = outer;
            }

            outer.Write ((int)buffer.Length + 5);
            outer.Write (buffer.GetBuffer (), 0, (int)buffer.Length);
            outer.Write ((byte)0);
        }

        void WriteElement (string name, object value)
        {
            if (value == null) {
                WriteElementHeader (TypeNull, name);
                return;
            }

            if (WriteExtensionElement (name, value)) {
                return;
            }

            if (value is string) {
                WriteElementHeader (TypeString, name);
                var bytes = utf8.GetBytes ((string)value);
                Writer.Write (bytes.Length + 1);
                Writer.Write (bytes);
                Writer.Write ((byte)0);
            } else if (value is bool) {
                WriteElementHeader (TypeBoolean, name);
                Writer.Write ((byte)((bool)value ? 1 : 0));
            } else if (value is int || value is short || value is ushort || value is byte || value is sbyte) {
                WriteElementHeader (TypeInt32, name);
                Writer.Write (Convert.ToInt32 (value, CultureInfo.InvariantCulture));
            } else if (value is long || value is uint) {
                WriteElementHeader (TypeInt64, name);
                Writer.Write (Convert.ToInt64 (value, CultureInfo.InvariantCulture));
            } else if (value is ulong) {
                WriteElementHeader (TypeInt64, name);
                Writer.Write (unchecked ((long)(ulong)value));
            } else if (value is double || value is float || value is decimal) {
                WriteElementHeader (TypeDouble, name);
                Writer.Write (Convert.ToDouble (value, CultureInfo.InvariantCulture));
            } else if (value is Enum) {
                var underlying = Enum.GetUnderlyingType (value.GetType ());
                if (underlying == typeof (long) || underlying == typeof (ulong) || underlying == typeof (uint)) {
                    WriteElementHeader (TypeInt64, name);
                    Writer.Write (underlying == typeof (ulong)
                        ? unchecked ((long)Convert.ToUInt64 (value, CultureInfo.InvariantCulture))
                        : Convert.ToInt64 (value, CultureInfo.InvariantCulture));
                } else {
                    WriteElementHeader (TypeInt32, name);
                    Writer.Write (Convert.ToInt32 (value, CultureInfo.InvariantCulture));
                }
            } else if (value is DateTime) {
                WriteElementHeader (TypeDateTime, name);
                Writer.Write (ToUnixMilliseconds ((DateTime)value));
            } else if (value is byte []) {
                var bytes = (byte [])value;
                WriteBinaryElementHeader (name, BsonBinaryType.Generic, bytes.Length);
                Writer.Write (bytes);
            } else {
                var entries = GetDocumentEntries (value);
                if (entries != null) {
                    WriteDocument (name, entries, null);
                } else if (value is IEnumerable) {
                    WriteElementHeader (TypeArray, name);
                    WriteDocumentBody (IndexItems ((IEnumerable)value), null);
                } else {
                    throw new NotSupportedException (string.Format (
                        "Cannot write a value of type {0} (element '{1}') as BSON", value.GetType ().FullName, name));
                }
            }
        }

        void WriteElementHeader (byte type, string name)
        {
            Writer.Write (type);
            var bytes = utf8.GetBytes (name ?? string.Empty);
            if (Array.IndexOf (bytes, (byte)0) >= 0) {
                throw new ArgumentException ("BSON element names cannot contain NUL characters", "name");
            }
            Writer.Write (bytes);
            Writer.Write ((byte)0);
        }

        static IEnumerable GetDocumentEntries (object value)
        {
            if (value is IDictionary) {
                return DictionaryEntries ((IDictionary)value);
            } else if (value is object [,]) {
                return PairEntries ((object [,])value);
            } else if (value is IEnumerable<DictionaryEntry>) {
                return (IEnumerable<DictionaryEntry>)value;
            } else if (value is IEnumerable<KeyValuePair<string, object>>) {
                return PairEntries ((IEnumerable<KeyValuePair<string, object>>)value);
            }
            return null;
        }

        static IEnumerable DictionaryEntries (IDictionary dictionary)
        {
            foreach (DictionaryEntry entry in dictionary) {
                yield return entry;
            }
        }

        static IEnumerable PairEntries (object [,] pairs)
        {
            if (pairs.GetLength (1) != 2) {
                throw new ArgumentException ("BSON name/value pairs must be an object[n, 2]");
            }
            int first = pairs.GetLowerBound (0);
            for (int i = first; i <= pairs.GetUpperBound (0); i++) {
                yield return new DictionaryEntry (pairs [i, pairs.GetLowerBound (1)], pairs [i, pairs.GetLowerBound (1) + 1]);
            }
        }

        static IEnumerable PairEntries (IEnumerable<KeyValuePair<string, object>> pairs)
        {
            foreach (var pair in pairs) {
                yield return new DictionaryEntry (pair.Key, pair.Value);
            }
        }

        static IEnumerable IndexItems (IEnumerable items)
        {
            int index = 0;
            foreach (var item in items) {
                yield return new DictionaryEntry (index.ToString (CultureInfo.InvariantCulture), item);
                index++;
            }
        }

        static long ToUnixMilliseconds (DateTime value)
        {
            if (value.Kind == DateTimeKind.Local) {
                value = value.ToUniversalTime ();
            }
            long ticks = value.Ticks - DateTimeExtensions.Epoch.Ticks;
            long ms = ticks / TimeSpan.TicksPerMillisecond;
            if (ticks % TimeSpan.TicksPerMillisecond < 0) {
                ms--;
            }
            return ms;
        }

        #endregion

        #region Reading

        // Reads one document (exactly its bytes) from reader.
        public IEnumerable<BsonElement> Deserialize (BinaryReader reader)
        {
            if (reader == null) {
                throw new ArgumentNullException ("reader");
            }
            return ReadDocument (reader, false);
        }

        // Hook for binaries of subtype UserDefined; the base gives the bytes back.
        protected virtual object ParseUserDefinedBinary (byte [] bytes)
        {
            return bytes;
        }

        BsonElementList ReadDocument (BinaryReader reader, bool isArray)
        {
            int length = reader.ReadInt32 ();
            if (length < 5) {
                throw new IOException (string.Format ("Invalid BSON document length {0}", length));
            }
            var stream = reader.BaseStream;
            if (stream.CanSeek && length - 4 > stream.Length - stream.Position) {
                throw new EndOfStreamException ("BSON document is longer than its stream");
            }

            var body = ReadExactly (reader, length - 4);
            if (body [body.Length - 1] != 0) {
                throw new IOException ("BSON document is not terminated");
            }

            var elements = new BsonElementList (isArray);
            using (var body_reader = new BinaryReader (new MemoryStream (body, 0, body.Length - 1, false), utf8)) {
                var body_stream = body_reader.BaseStream;
                while (body_stream.Position < body_stream.Length) {
                    byte type = body_reader.ReadByte ();
                    string name = ReadCString (body_reader);
                    elements.Add (new BsonElement (name, ReadValue (body_reader, type, name)));
                }
            }
            return elements;
        }

        object ReadValue (BinaryReader reader, byte type, string name)
        {
            switch (type) {
            case TypeDouble:
                return reader.ReadDouble ();
            case TypeString:
                int length = reader.ReadInt32 ();
                if (length < 1) {
                    throw new IOException (string.Format ("Invalid BSON string length {0}", length));
                }
                var bytes = ReadExactly (reader, length);
                return utf8.GetString (bytes, 0, length - 1);
            case TypeDocument:
                return ReadDocument (reader, false);
            case TypeArray:
                return ReadDocument (reader, true);
            case TypeBinary:
                int binary_length = reader.ReadInt32 ();
                if (binary_length < 0) {
                    throw new IOException (string.Format ("Invalid BSON binary length {0}", binary_length));
                }
                byte subtype = reader.ReadByte ();
                var data = ReadExactly (reader, binary_length);
                if (subtype == (byte)BsonBinaryType.UserDefined) {
                    return ParseUserDefinedBinary (data);
                }
                return data;
            case TypeNull:
                return null;
            case TypeBoolean:
                return reader.ReadByte () != 0;
            case TypeDateTime:
                return FromUnixMilliseconds (reader.ReadInt64 ());
            case TypeInt32:
                return reader.ReadInt32 ();
            case TypeInt64:
                return reader.ReadInt64 ();
            }

            throw new IOException (string.Format ("Unsupported BSON element type 0x{0:x2} (element '{1}')", type, name));
        }

        static byte [] ReadExactly (BinaryReader reader, int count)
        {
            var bytes = reader.ReadBytes (count);
            if (bytes.Length != count) {
                throw new EndOfStreamException ("Truncated BSON data");
            }
            return bytes;
        }

        static string ReadCString (BinaryReader reader)
        {
            var bytes = new MemoryStream ();
            byte b;
            while ((b = reader.ReadByte ()) != 0) {
                bytes.WriteByte (b);
            }
            return utf8.GetString (bytes.GetBuffer (), 0, (int)bytes.Length);
        }

        static DateTime FromUnixMilliseconds (long ms)
        {
            long min = (DateTime.MinValue.Ticks - DateTimeExtensions.Epoch.Ticks) / TimeSpan.TicksPerMillisecond;
            long max = (DateTime.MaxValue.Ticks - DateTimeExtensions.Epoch.Ticks) / TimeSpan.TicksPerMillisecond;
            ms = Math.Max (min, Math.Min (max, ms));
            return new DateTime (DateTimeExtensions.Epoch.Ticks + ms * TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
        }

        #endregion
    }
}
