/*
 * Orders playback keys: track_keys holds them as given, shuffled_track_keys holds a shuffled copy,
 * and active_track_keys points at whichever list the shuffle flag selects. CurrentIndex and
 * NextIndex index the active list. Sequence loads keys, Advance moves by direction or explicit
 * index, and the Shuffle and Repeat setters remap the indices. Keys that cannot stream are skipped
 * when stepping and read back as PlaybackKey.Empty, and state is guarded by locking track_keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Hyena;

using Selbevio.Data;

namespace Selbevio.Player
{
	public class Sequencer : IEnumerable, IEnumerable<PlaybackKey>, IList<PlaybackKey>, ICollection<PlaybackKey>
	{
		private const string TAG = "Sequencer";
		
		/// <summary>
		/// Also serves as the lock object, so it is cleared and refilled in place and never
		/// reassigned.
		/// </summary>
		private List<PlaybackKey> track_keys = new List<PlaybackKey> ();
		private List<PlaybackKey> shuffled_track_keys = new List<PlaybackKey> ();
		/// <summary>
		/// An alias of one of the two lists, not a copy. It is null until Sequence or a shuffle
		/// change sets it, which GetTrackKeyAt and GetNextIndexWithDirection check for.
		/// </summary>
		private List<PlaybackKey> active_track_keys;
		private bool shuffle;
		private RepeatMode repeat;

		bool ICollection<PlaybackKey>.IsReadOnly {
			get { return true; }
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return GetEnumerator ();
		}
		
		int IList<PlaybackKey>.IndexOf (PlaybackKey item)
		{
			throw new InvalidOperationException ();
		}
		
		void IList<PlaybackKey>.Insert (int index, PlaybackKey item)
		{
			throw new InvalidOperationException ();
		}
		
		void IList<PlaybackKey>.RemoveAt (int index)
		{
			throw new InvalidOperationException ();
		}
		
		void ICollection<PlaybackKey>.Add (PlaybackKey item)
		{
			throw new InvalidOperationException ();
		}
		
		void ICollection<PlaybackKey>.CopyTo (PlaybackKey[] array, int arrayIndex)
		{
			int i = 0;
			foreach (PlaybackKey track_key in this) {
				if (i < array.Length) {
					array[i + arrayIndex] = track_key;
					i++;
				}
			}
		}
		
		bool ICollection<PlaybackKey>.Remove (PlaybackKey item)
		{
			throw new InvalidOperationException ();
		}

		public bool Shuffle {
			get { return shuffle; }
			set {
				if (shuffle != value) {
					lock (track_keys) {
						shuffle = value;
						if (!shuffle) {
							// CurrentTrackKey is read before active_track_keys switches, so the
							// key comes from the old list and is then found in the new one.
							// IndexOf gives -1 if the key is absent, such as PlaybackKey.Empty.
							CurrentIndex = track_keys.IndexOf (CurrentTrackKey);
							active_track_keys = track_keys;
						} else {
							CurrentIndex = shuffled_track_keys.IndexOf (CurrentTrackKey);
							active_track_keys = shuffled_track_keys;
						}
						
						NextIndex = GetNextIndex ();
					}
				}
			}
		}

		public RepeatMode Repeat {
			get { return repeat; }
			set {
				if (repeat != value) {
					repeat = value;
					NextIndex = GetNextIndex ();
				}
			}
		}
		
		public int CurrentIndex { get; private set; }

		public int NextIndex { get; private set; }
		
		public void Clear ()
		{
			lock (track_keys) {
				// A CurrentIndex of -1 marks no current track. active_track_keys is not reset, but
				// it aliases a list that is cleared in place here, so it ends up empty.
				CurrentIndex = -1;
				NextIndex = 0;
				track_keys.Clear ();
				shuffled_track_keys.Clear ();
			}
		}
		
		public void Sequence (IEnumerable<PlaybackKey> trackKeys, int trackIndex)
		{
			lock (track_keys) {
				track_keys.Clear ();
				track_keys.AddRange (trackKeys);
				
				// The shuffle moves the track at trackIndex to slot 0, which is why shuffled mode
				// starts at index 0 below.
				PrepareShuffle (trackIndex);
				
				active_track_keys = shuffle ? shuffled_track_keys : track_keys;
				CurrentIndex = shuffle ? 0 : trackIndex;
				// Skips past keys that cannot stream. For example, [A unstreamable, B, C] with
				// trackIndex 0 gives CurrentIndex 1 and NextIndex 2; if no key can stream,
				// CurrentIndex ends at Count.
				while(CurrentIndex < active_track_keys.Count && !active_track_keys[CurrentIndex].CanStream) {
					++CurrentIndex;
				}
				
				NextIndex = GetNextIndex ();
			}
		}

		public PlaybackKey CurrentTrackKey {
			get { return GetTrackKeyAt (CurrentIndex); }
		}

		public PlaybackKey NextTrackKey {
			get { return GetTrackKeyAt (NextIndex); }
		}
		
		public PlaybackKey GetTrackKeyAt (int index)
		{
			lock (track_keys) {
				// Out-of-range indices such as -1 or Count, a null active list and keys that
				// cannot stream all give PlaybackKey.Empty.
				var trackToPlay = ((active_track_keys != null) && (index >= 0 && index < this.active_track_keys.Count) ? this.active_track_keys[index] : PlaybackKey.Empty);
				if(trackToPlay.CanStream) {
					return trackToPlay;
				} else {
					return PlaybackKey.Empty;	
				}
			}
		}

		public SequencerResponse Advance (SequenceDirection direction)
		{
			return Advance (direction, -1);
		}

		public SequencerResponse Advance (int trackIndex)
		{
			lock (track_keys) {
				// Any non-negative index passes while the active list is null; otherwise it must
				// be below the list's count, or Undisptachable is returned.
				return trackIndex >= 0 && (active_track_keys == null || trackIndex < active_track_keys.Count) ?
					Advance (SequenceDirection.None, trackIndex) : SequencerResponse.Undisptachable;
			}
		}
		
		private SequencerResponse Advance (SequenceDirection direction, int trackIndex)
		{
			lock (track_keys) {
				var response = SequencerResponse.Advanced;
				
				// With shuffle on, an explicit trackIndex refers to the unshuffled order, so the
				// current key's position is looked up in track_keys to compare like with like.
				int old_index = shuffle && trackIndex >= 0 ? track_keys.IndexOf (CurrentTrackKey) : CurrentIndex;
				int new_index = CurrentIndex;
				
				if (trackIndex >= 0) {
					new_index = trackIndex;
				} else if (direction != SequenceDirection.None) {
					new_index = GetNextIndexWithDirection (direction);
				}
				
				// A directional call under Repeat One also lands here, because
				// GetNextIndexWithDirection then returns CurrentIndex.
				if (new_index == old_index) {
					response = SequencerResponse.NoChange;
				} else if (new_index < 0 || new_index >= track_keys.Count) {
					// Only running past the end wraps, and only under Repeat All. For example,
					// with 3 keys, CurrentIndex 2 and Next, new_index is 3, playback restarts at
					// the first streamable key and the response stays Advanced; stepping back from
					// 0 to -1 gives EndOfSource.
					if (new_index > 0 && Repeat == RepeatMode.All) {
						CurrentIndex = 0;
						while(CurrentIndex < active_track_keys.Count && !active_track_keys[CurrentIndex].CanStream) {
							++CurrentIndex;
						}
						NextIndex = GetNextIndex ();
					} else {
						response = SequencerResponse.EndOfSource;
					}
				} else {
					// Picking a track by index while shuffled reshuffles with that track first, so
					// it becomes index 0 of a new order.
					if (shuffle && direction == SequenceDirection.None && new_index != old_index) {
						PrepareShuffle (new_index);
						CurrentIndex = 0;
					} else {
						CurrentIndex = new_index;
					}
					NextIndex = GetNextIndex ();
				}
				
				return response;
			}
		}

		private int GetNextIndex ()
		{
			return GetNextIndexWithDirection (SequenceDirection.Next);
		}

		private int GetNextIndexWithDirection (SequenceDirection direction)
		{
			if (active_track_keys == null || direction == SequenceDirection.None || direction == SequenceDirection.Current || Repeat == RepeatMode.One) {
				return CurrentIndex;
			}

			lock (track_keys) {
				int step = direction == SequenceDirection.Next ? 1 : -1;
				int offset = step;
				
				// Walks one step at a time past keys that cannot stream. If none is found, the
				// result is -1 or Count, which Advance treats as out of range. For example, [A, B,
				// C unstreamable, D] at index 1 with Next gives 3.
				while(CurrentIndex + offset < active_track_keys.Count && CurrentIndex + offset >= 0) {
					var track_key = active_track_keys[CurrentIndex + offset];
					if(track_key.CanStream) {
						break;
					} else {
						offset += step;
					}
				}
				
				return (CurrentIndex + offset);
			}
		}
		
		private void PrepareShuffle (int initialIndex)
		{
			Log.Info (TAG, "Shuffling indices with initial index={0}", initialIndex);
		
			// The result replaces shuffled_track_keys outright, so active_track_keys has to be
			// repointed below when shuffle is on.
			shuffled_track_keys = track_keys.KnuthShuffle ();

			if (initialIndex >= 0 && initialIndex < track_keys.Count) {
				var track_key = track_keys[initialIndex];
				// With duplicate keys, IndexOf finds the first match.
				shuffled_track_keys.Swap (shuffled_track_keys.IndexOf (track_key), 0);
			}
			
			if (shuffle) {
				active_track_keys = shuffled_track_keys;
			}
		}
		
		/// <summary>
		/// Count, the indexer, Contains and the enumerator all read track_keys in its original
		/// order, not the active order.
		/// </summary>
		public int Count {
			get {
				lock (track_keys) {
					return track_keys.Count;
				}
			}
		}
		
		public PlaybackKey this[int index] {
			get {
				lock (track_keys) {
					return track_keys[index];
				}
			}
			set {
				throw new InvalidOperationException ();
			}
		}
		
		public bool Contains (PlaybackKey item)
		{
			lock (track_keys) {
				return track_keys.Contains (item);
			}
		}
		
		public IEnumerator<PlaybackKey> GetEnumerator ()
		{
			// The lock is held from the first MoveNext until the enumeration ends or is disposed,
			// so other threads calling locked members wait meanwhile.
			lock (track_keys) {
				foreach (PlaybackKey track_key in track_keys) {
					yield return track_key;
				}
			}
		}
	}
}
