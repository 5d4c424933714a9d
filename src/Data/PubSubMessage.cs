/*
 * Value type for a versioned event message with event and name strings, convertible to and from
 * JSON using the keys version, event and name. Equality compares all three fields, and the hash
 * combines them with a multiply-by-31-then-XOR step, counting null strings as 0.
 */
using System;

using Hyena.Json;

using Selbevio.Net.Secret;

namespace Selbevio.Data {
	public struct PubSubMessage {
		/// <summary>
		/// Empty equals any default message, which has version 0 and null strings.
		/// </summary>
		public static PubSubMessage Empty = new PubSubMessage ();
		public PubSubMessage (int version, string eventName, string name)
		{
			this.version = version;
			event_name = eventName;
			this.name = name;
		}

		string event_name;
		public string EventName {
			get { return event_name; }
		}

		int version;
		public int Version {
			get { return version; }
		}

		string name;
		public string Name {
			get { return name; }
		}

		public override int GetHashCode ()
		{
			int result = (event_name != null) ? event_name.GetHashCode () : 0;
			result = result * 31 ^ version.GetHashCode ();
			result = result * 31 ^ ((name != null) ? name.GetHashCode () : 0);
			return result;
		}

		public override bool Equals (object obj)
		{
			if (obj is PubSubMessage) {
				PubSubMessage pubSubMessage = (PubSubMessage)obj;
				return version == pubSubMessage.version && name == pubSubMessage.name && event_name == pubSubMessage.event_name;
			}
			return false;
		}

		public static implicit operator PubSubMessage (JsonObject json)
		{
			// Absent keys give 0 or null, so a JSON object with none of these keys converts to a
			// value equal to Empty.
			return new PubSubMessage (json.GetValueOrDefault<int> ("version"), json.GetValueOrDefault<string> ("event"), json.GetValueOrDefault<string> ("name"));
		}

		public static explicit operator JsonObject (PubSubMessage message)
		{
			var jsonObject = new JsonObject ();
			jsonObject.Add ("version", message.version);
			jsonObject.Add ("event", message.event_name);
			jsonObject.Add ("name", message.name);
			return jsonObject;
		}

		public static bool operator == (PubSubMessage a, PubSubMessage b)
		{
			return a.Equals (b);
		}

		public static bool operator != (PubSubMessage a, PubSubMessage b)
		{
			return !a.Equals (b);
		}
	}
}
