/*
 * Maps integer type IDs to Message subclasses so that serialized messages can be rebuilt. The four
 * internal control messages are pre-registered, and user types must take IDs below the internal
 * range. A lock on the table guards both registration and creation.
 */
using System;
using System.Collections.Generic;

namespace Selbevio.Ipc
{
	public abstract class MessageFactory
	{
		public class TypeRegisterException : InvalidOperationException
		{
			public TypeRegisterException (string message, params object [] args) : base (String.Format (message, args))
			{
			}
		}
		
		public class TypeNotRegisteredException : KeyNotFoundException
		{
			public TypeNotRegisteredException (int typeId) : base (typeId.ToString ())
			{
			}
		}
		
		private Dictionary<int, Type> message_types = new Dictionary<int, Type> {
			{ HelloMessage.InternalType, typeof (HelloMessage) },
			{ GoodbyeMessage.InternalType, typeof (GoodbyeMessage) },
			{ PingMessage.InternalType, typeof (PingMessage) },
			{ PongMessage.InternalType, typeof (PongMessage) }
		};

		protected MessageFactory ()
		{
		}
		
		public void RegisterType (int typeId, Type type)
		{
			lock (message_types) {
				// Checks run in order: not a Message subclass, then duplicate ID, then range.
				if (type == null || !type.IsSubclassOf (typeof (Message))) {
					throw new TypeRegisterException ("Type for Type ID {0} is not a subclass of Message", typeId);
				} else if (message_types.ContainsKey (typeId)) {
					throw new TypeRegisterException ("Type ID {0} already registered to Type {1}", typeId, type);
				} else if (typeId < 0 || typeId >= InternalMessage.INTERNAL_TYPE_OFFSET) {
					throw new TypeRegisterException ("0 <= Type ID < {0} not satisfied", InternalMessage.INTERNAL_TYPE_OFFSET);
				}
				
				message_types.Add (typeId, type);
			}
		}
		
		protected Message CreateMessage (int typeId, int intArg1, int intArg2, string jsonData)
		{
			lock (message_types) {
				Type message_type;
				if (!message_types.TryGetValue (typeId, out message_type)) {
					throw new TypeNotRegisteredException (typeId);
				}

				// Needs a public parameterless constructor on the registered type.
				Message message = (Message)Activator.CreateInstance (message_type);
				// Catches a class whose Type property disagrees with its registered ID, e.g. ID 5
				// registered to a class that returns 6.
				if (message.Type != typeId) {
					throw new InvalidCastException ("Message TypeId mismatch");
				}

				message.IntArg1 = intArg1;
				message.IntArg2 = intArg2;
				// The setter parses the JSON, and an empty string leaves the message with no JSON
				// data.
				message.JsonString = jsonData;

				return message;
			}
		}
	}
}
