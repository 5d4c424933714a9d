/*
 * Immutable value holding an ObjectKey, a sequencer index and a streaming flag. Equality, hashing
 * and the JSON conversions all cover the same three fields.
 */
using System;

using Hyena.Json;

using Selbevio.Player;

namespace Selbevio.Data {
	// Uniquely identifies a playback object beyond a mere ObjectKey
	public struct PlaybackKey {
		ObjectKey object_key;
		int sequencer_index;
		bool can_stream;

		public PlaybackKey (ObjectKey key, int index, bool canStream = true)
		{
			object_key = key;
			sequencer_index = index;
			can_stream = canStream;
		}

		public static readonly PlaybackKey Empty = new PlaybackKey ();

		public ObjectKey ObjectKey { get { return object_key; } }
		public int SequencerIndex { get { return sequencer_index; } }
		public bool CanStream { get { return can_stream; } }

		public override string ToString ()
		{
			return string.Format ("{0}:{1}:{2}", ObjectKey, SequencerIndex, CanStream);
		}

		public override bool Equals (object obj)
		{
			if (obj is PlaybackKey) {
				var key = (PlaybackKey)obj;
				return key.ObjectKey == ObjectKey
					&& key.SequencerIndex == SequencerIndex
					&& key.CanStream == CanStream;
			}
			return false;
		}

		public override int GetHashCode ()
		{
			int result = ObjectKey.GetHashCode ();
			// Since * binds tighter than ^, each step is (result * 31) ^ next field.
			result = result * 31 ^ SequencerIndex.GetHashCode ();
			result = result * 31 ^ CanStream.GetHashCode ();
			return result;
		}

		public static bool operator == (PlaybackKey a, PlaybackKey b)
		{
			return a.Equals (b);
		}

		public static bool operator != (PlaybackKey a, PlaybackKey b)
		{
			return !a.Equals (b);
		}

		/// <summary>
		/// The conversion drops the index and the flag, so two unequal PlaybackKeys can become
		/// equal ObjectKeys.
		/// </summary>
		public static implicit operator ObjectKey (PlaybackKey key)
		{
			return key.ObjectKey;
		}

		public static explicit operator JsonObject (PlaybackKey key)
		{
			var o = new JsonObject ();
			o.Add ("ObjectKey", key.ObjectKey.ToString ());
			o.Add ("SequencerIndex", key.SequencerIndex);
			o.Add ("CanStream", key.CanStream);
			return o;
		}

		/// <summary>
		/// Missing fields fall back to index 0 and CanStream false, unlike the constructor's
		/// default of true; the key string becomes an ObjectKey through that type's conversion from
		/// string.
		/// </summary>
		public static implicit operator PlaybackKey (JsonObject json)
		{
			return new PlaybackKey (
				json.GetValueOrDefault<string> ("ObjectKey"),
				json.GetValueOrDefault<int> ("SequencerIndex"),
				json.GetValueOrDefault<bool> ("CanStream"));
		}
	}
}
