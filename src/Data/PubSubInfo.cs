/*
 * Read-only view over a JSON object with servers, topic and token entries, which are read once in
 * the constructor. Equality and hashing compare the serialized text of the wrapped object, so two
 * objects with the same content and key order are equal.
 */
using System;

using Hyena.Json;

namespace Selbevio.Data {
	public struct PubSubInfo {
		readonly JsonObject json_object;
		public PubSubInfo (JsonObject jsonObject)
		{
			// jsonObject must be non-null, because its values are read here; Empty, the default
			// value, holds a null object and null fields.
			json_object = jsonObject;
			server_list = json_object.GetValueOrDefault<JsonArray> ("servers");
			user_topic = json_object.GetValueOrDefault<string> ("topic");
			token = json_object.GetValueOrDefault<string> ("token");
		}

		public static readonly PubSubInfo Empty = default (PubSubInfo);

		string token;
		public string Token {
			get { return token; }
		}

		string user_topic;
		public string UserTopic {
			get { return user_topic; }
		}

		JsonArray server_list;
		public JsonArray ServerList {
			get { return server_list; }
		}

		public override int GetHashCode ()
		{
			return json_object != null ? json_object.ToString ().GetHashCode () : 0;
		}

		public override bool Equals (object obj)
		{
			if (obj is PubSubInfo) {
				PubSubInfo info = (PubSubInfo)obj;
				string other_json = null;
				if (info.json_object != null) {
					other_json = info.json_object.ToString ();
				}
				string this_json = null;
				if (json_object != null) {
					this_json = json_object.ToString ();
				}
				return this_json == other_json;
			}
			return false;
		}

		public static bool operator == (PubSubInfo a, PubSubInfo b)
		{
			return a.Equals (b);
		}

		public static bool operator != (PubSubInfo a, PubSubInfo b)
		{
			return !a.Equals (b);
		}

		/// <summary>
		/// Returns the wrapped object itself, not a copy, so later changes to it affect equality
		/// but not the fields already read.
		/// </summary>
		public static explicit operator JsonObject (PubSubInfo info)
		{
			return info.json_object;
		}

		public static implicit operator PubSubInfo (JsonObject json)
		{
			return new PubSubInfo (json);
		}
	}
}
