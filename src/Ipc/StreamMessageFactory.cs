/*
 * Serializes messages as fixed-order binary records and rebuilds them through the base registry.
 * Read must consume the fields in exactly the order Write emits them.
 */
using System;
using System.IO;

namespace Selbevio.Ipc
{
	public class StreamMessageFactory : MessageFactory
	{
		public StreamMessageFactory ()
		{
		}
		
		public Message Read (BinaryReader reader)
		{
			var type = reader.ReadInt32 ();
			var timestamp = new DateTime (reader.ReadInt64 (), DateTimeKind.Utc);
            var ownerName = reader.ReadString ();
			var intArg1 = reader.ReadInt32 ();
			var intArg2 = reader.ReadInt32 ();
			var jsonData = reader.ReadString ();
			
			var message = CreateMessage (type, intArg1, intArg2, jsonData);
			message.Timestamp = timestamp;
            message.OwnerName = ownerName;
			return message;
		}
		
		public void Write (BinaryWriter writer, Message message)
		{
			writer.Write (message.Type);
			// Writes the time of writing, not the message's Timestamp, so rewriting a record
			// restamps it.
			writer.Write (DateTime.UtcNow.Ticks);
            // BinaryWriter rejects a null string, so OwnerName must be set first, as the queue's
            // Enqueue does.
            writer.Write (message.OwnerName);
			writer.Write (message.IntArg1);
			writer.Write (message.IntArg2);
			
			// Missing JSON is stored as an empty string, which reads back as no JSON data.
			writer.Write (message.JsonString ?? String.Empty);
		}
	}
}
