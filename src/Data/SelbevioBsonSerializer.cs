/*
 * Extends the BSON serializer with ObjectKey, ObjectType, Uri and TimeSpan values, each stored as
 * a user-defined binary element. Each payload begins with a four-byte marker and a one-byte kind
 * tag, five bytes in all, followed by the value bytes. When reading, a user-defined binary without
 * the marker is returned as raw bytes.
 */
using System;
using System.Text;
using System.IO;

using Hyena.Json.Bson;

namespace Selbevio.Data {
	public class SelbevioBsonSerializer : BsonSerializer {
		/// <summary>
		/// The tags start at 176 and count up, so TimeSpan is 179; renumbering them would make
		/// existing data fail to parse.
		/// </summary>
		private enum SelbevioBinaryType : byte {
			ObjectKey = 176,
			ObjectType,
			Uri,
			TimeSpan
		}

		static int selbevio_header = 1330201682;
		static int selbevio_header_size = 5;

		void WriteSelbevioData (SelbevioBinaryType type, string name, byte[] bytes)
		{
			// The declared length covers the five-byte prefix plus the payload, so an eight-byte
			// TimeSpan gives 13.
			WriteBinaryElementHeader (name, BsonBinaryType.UserDefined, bytes.Length + selbevio_header_size);
			Writer.Write (selbevio_header);
			Writer.Write ((byte)type);
			Writer.Write (bytes);
		}

		long ReadInt64 (byte[] bytes)
		{
			return BitConverter.ToInt64 (bytes, selbevio_header_size);
		}

		void WriteInt64 (SelbevioBinaryType type, string name, long value)
		{
			WriteSelbevioData (type, name, BitConverter.GetBytes (value));
		}

		string ReadString (byte[] bytes)
		{
			return Encoding.UTF8.GetString (bytes, selbevio_header_size, bytes.Length - selbevio_header_size);
		}

		void WriteString (SelbevioBinaryType type, string name, string value)
		{
			// Null and empty strings both write an empty payload, so both read back as an empty
			// string.
			WriteSelbevioData (type, name, string.IsNullOrEmpty (value) ? new byte[0] : Encoding.UTF8.GetBytes (value));
		}

		Uri ReadUri (byte[] bytes)
		{
			// The first payload byte is 1 for an absolute URI, and any other value means relative;
			// the text starts after that byte.
			return new Uri (Encoding.UTF8.GetString (bytes, selbevio_header_size + 1, bytes.Length - selbevio_header_size - 1), bytes[selbevio_header_size] == 1 ? UriKind.Absolute : UriKind.Relative);
		}

		void WriteUri (string name, Uri value)
		{
			// Absolute URIs store AbsoluteUri, while relative ones keep OriginalString.
			WriteString (SelbevioBinaryType.Uri, name, (value.IsAbsoluteUri) ? ("\u0001" + value.AbsoluteUri) : ("\0" + value.OriginalString));
		}

		protected override bool WriteExtensionElement (string name, object value)
		{
			if (value is ObjectKey) {
				WriteString (SelbevioBinaryType.ObjectKey, name, value.ToString ());
			} else if (value is ObjectType) {
				WriteString (SelbevioBinaryType.ObjectType, name, value.ToString ());
			} else if (value is Uri) {
				WriteUri (name, (Uri)value);
			} else if (value is TimeSpan) {
				WriteInt64 (SelbevioBinaryType.TimeSpan, name, ((TimeSpan)value).Ticks);
			} else {
				// Returning false leaves the value to the base serializer.
				return false;
			}
			return true;
		}

		protected override object ParseUserDefinedBinary (byte[] bytes)
		{
			if (bytes.Length < selbevio_header_size || BitConverter.ToInt32 (bytes, 0) != selbevio_header) {
				return bytes;
			}
			SelbevioBinaryType selbevioBinaryType = (SelbevioBinaryType)bytes[4];
			switch (selbevioBinaryType) {
			case SelbevioBinaryType.ObjectKey:
				return (ObjectKey)ReadString (bytes);
			case SelbevioBinaryType.ObjectType:
				return (ObjectType)ReadString (bytes);
			case SelbevioBinaryType.Uri:
				return ReadUri (bytes);
			case SelbevioBinaryType.TimeSpan:
				return TimeSpan.FromTicks (ReadInt64 (bytes));
			}
			throw new IOException (string.Format ("Invalid SELBEVIO BSON UserDefined binary type: {0}", selbevioBinaryType));
		}
	}
}
