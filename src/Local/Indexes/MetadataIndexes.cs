/*
 * Keeps a set of in-memory lookup indexes over stored albums, artists, tracks and playlists,
 * updated through UpdateAll and RemoveAll, and persists them as BSON files in an "indexes" file
 * store. LoadFromOffline waits until that store is available, then on a pool thread tries to read
 * every index from its cached file, rebuilding all of them from the metadata store's offline keys
 * if any one fails, and finally calls back on the main thread. Each index's Changed event queues
 * it for flushing. A timer then writes snapshots of the queued indexes back to the store. The lock
 * on the indexes list guards updates, loading and the flush queue, while a separate monitor guards
 * the pending timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Hyena;
using Hyena.Json;
using Hyena.Json.Bson;

using Selbevio.Data;
using Selbevio.Local.Indexes;
using Selbevio.Local;

namespace Selbevio.Local.Indexes {
	public class MetadataIndexes {

		private const string TAG = "MetadataIndexes";
		private MetadataStore store;
		private FileStore file_store;

		public MetadataIndex Artists { get; private set; }
		public MetadataIndex AlbumsToArtists { get; private set; }
		public MetadataIndex SyncedTracks { get; private set; }
		public MetadataIndex SyncedAlbums { get; private set; }
		public MetadataIndex SyncedArtists { get; private set; }
		public MetadataIndex SyncedPlaylists { get; private set; }

		public MetadataIndex ArtistsToCollectionArtists { get; private set; }
		public MetadataIndex AlbumsToCollectionAlbums { get; private set; }

		private List<MetadataIndex> indexes;
		public bool Loaded {
			get { return loaded; }
		}
		/// <summary>
		/// Set to true only at the end of LoadIndexes and read without a lock from other threads,
		/// hence volatile.
		/// </summary>
		private volatile bool loaded;

		private readonly object index_flush_monitor = new object ();
		/// <summary>
		/// Non-null while a flush is scheduled, which keeps a second one from being queued.
		/// </summary>
		private ManualResetEvent index_flush_wait;
		/// <summary>
		/// Guarded by the lock on indexes rather than its own lock.
		/// </summary>
		private List<MetadataIndex> indexes_to_flush = new List<MetadataIndex> ();

		public MetadataIndexes (MetadataStore store)
		{
			this.store = store;
			this.loaded = false;

			// Definition must come first, because registration reads the property values by
			// reflection and skips any that are still null.
			DefineIndexes ();
			RegisterIndexes ();
		}

		/// <summary>
		/// Any further public MetadataIndex properties a subclass assigns here are found and
		/// registered automatically.
		/// </summary>
		protected virtual void DefineIndexes ()
		{
			AlbumsToArtists = new MetadataIndex<Album> ("AlbumsToArtists", album => {
				return IndexEntry.MapToOne (album, album.ArtistKey);
			});

			// For an album, maps its artist key to every album in AlbumsToArtists whose first
			// mapped entry is that artist, carrying each album's key and sort name;
			// AlbumsToArtists is passed as the dependency.
			Artists = new ArtistToAlbumsIndex ("Artists", new MetadataIndex [] { AlbumsToArtists }, source => {
				if (source is Album) {
					var artist_key = ((Album)source).ArtistKey;

					return IndexEntry.MapToMany (artist_key, AlbumsToArtists
						.Where (album => album.MappedEntries.FirstOrDefault (a => true).Key == artist_key)
						.Select (album => new IndexEntry () { Key = album.Key, SortName = album.SortName })
					);
				}

				return IndexEntry.Empty;
			});

			ArtistsToCollectionArtists = new MetadataIndex<Artist> ("ArtistsToCollectionArtists", artist => {
				// Only collection artists produce an entry, mapping the root object key to the
				// artist's own key.
				return artist is ArtistFromCollection ? IndexEntry.MapToOne (artist.RootObjectKey, artist.ObjectKey) : IndexEntry.Empty;
			});

			AlbumsToCollectionAlbums = new MetadataIndex<Album> ("AlbumsToCollectionAlbums", album => {
				return album is AlbumFromCollection ? IndexEntry.MapToOne (album.RootObjectKey, album.ObjectKey) : IndexEntry.Empty;
			});

			SyncedTracks = new MetadataIndex<Track> ("SyncedTracks", track => track.IsOfflinePlayable ? IndexEntry.MapToSelf (track) : IndexEntry.Empty);
			// Maps an album to just those of its track keys that OfflineSync reports as
			// streamable.
			SyncedAlbums = new MetadataIndex<Album> ("SyncedAlbums", album => IndexEntry.MapToMany (album, album.TrackKeys.Where (track_key => Session.OfflineSync.CanStreamTrack (track_key))));
			SyncedPlaylists = new MetadataIndex<Playlist> ("SyncedPlaylists", playlist => IndexEntry.MapToMany (playlist, playlist.TrackKeys.Where (track_key => Session.OfflineSync.CanStreamTrack (track_key))));
			// Same shape as Artists, but an album is kept only if SyncedAlbums also contains it,
			// so both indexes are dependencies.
			SyncedArtists = new ArtistToAlbumsIndex ("SyncedArtists", new MetadataIndex [] { SyncedAlbums, AlbumsToArtists }, source => {
				if (source is Album) {
					var artist_key = ((Album) source).ArtistKey;

					return IndexEntry.MapToMany (artist_key, AlbumsToArtists
						.Where (album => album.MappedEntries.FirstOrDefault (a => true).Key == artist_key && SyncedAlbums.ContainsKey (album.Key))
						.Select (album => new IndexEntry () { Key = album.Key, SortName = album.SortName })
					);
				}
				
				return IndexEntry.Empty;
			});
		}

		private void RegisterIndexes ()
		{
			// Collects non-null public properties of MetadataIndex type or a subclass and orders
			// their dependency nodes with DependencySorter; UpdateAll, RemoveAll and loading all
			// walk this order.
			indexes = new List<MetadataIndex> (DependencySorter.Sort<MetadataIndex> (GetType()
				.GetProperties (System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.FlattenHierarchy)
				.Where (prop => (prop.PropertyType == typeof(MetadataIndex) || prop.PropertyType.IsSubclassOf (typeof(MetadataIndex))) && (MetadataIndex)prop.GetValue (this, null) != null)
				.Select (prop => ((MetadataIndex)prop.GetValue (this, null)).DependencyNode)
			));

			foreach (var index in indexes) {
				index.Changed += OnIndexChanged;
			}
		}

		public void RemoveAll (ObjectKey key)
		{
			// Holding the list lock keeps removals from interleaving with loading, updates or a
			// flush snapshot.
			lock (indexes) {
				indexes.ForEach (index => index.RemoveKey (key));
			}
		}

		public void UpdateAll (ObjectModel model)
		{
			lock (indexes) {
				indexes.ForEach (index => index.Update (model));
			}
		}

		/// <summary>
		/// Requires LoadFromOffline to have assigned file_store first.
		/// </summary>
		public void RemoveIndexCache (MetadataIndex index)
		{
			file_store.Remove (index.Name);
			index.Clear ();
		}

		public void RemoveAllIndexCaches ()
		{
			file_store.Clear ();
			indexes.ForEach (index => index.Clear ());
		}

		public void LoadFromOffline (Action loadedCallback)
		{
			// The handler removes itself the first time the store reports Available, so one call
			// loads the indexes once; it is also run directly if the store is already available.
			file_store = FileStore.GetStore ("indexes");

			EventHandler file_store_state_changed = null;
			file_store_state_changed = delegate {
				lock (file_store) {
					if (!file_store.Available) {
						return;
					}

					file_store.StateChanged -= file_store_state_changed;
					file_store_state_changed = null;

					// Loading blocks on file reads, so it runs on the pool, and the callback is
					// sent back to the main thread.
					ThreadAssist.SpawnThreadPool (() => {
						LoadIndexes ();
						ThreadAssist.ProxyToMain (loadedCallback);
					});
				}
			};
			file_store.StateChanged += file_store_state_changed;

			if (file_store.Available) {
				file_store_state_changed (file_store, EventArgs.Empty);
			}
		}

		private void LoadIndexes ()
		{
			lock (indexes) {
				// Since this is constant true, the cache is always tried; the first index that
				// fails to load stops the loop and forces a full rebuild, discarding indexes
				// already read.
				const bool load_cached_indexes = true;

				bool indexes_loaded_from_cache = load_cached_indexes;
				if (load_cached_indexes) {
					using (Log.InfoTimer (TAG, "Loading indexes from cache")) {
						foreach (var index in indexes) {
							if (!LoadIndexFromCache (index)) {
								indexes_loaded_from_cache = false;
								break;
							}
						}
					}
				}

				if (!indexes_loaded_from_cache) {
					using (Log.InfoTimer (TAG, "Rebuilding all indexes from disk")) {
						RebuildAllIndexesFromDisk (store);
					}
				}

				loaded = true;
			}
		}

		internal void DebugDump ()
		{
		}

		void RebuildAllIndexesFromDisk (MetadataStore store)
		{
			// Clearing first drops any entries left by a partial cache load.
			indexes.ForEach (index => index.Clear ());
			foreach (var key in store.GetOfflineKeys ()) {
				store.GetFromOffline (key, false, o => {
					// A key whose object cannot be read is purged from every index and from
					// offline storage.
					if (o != null) {
						UpdateAll (o);
					} else {
						Log.Warning (TAG, "Failed to load stored key {0}. Removing.", key);
						RemoveAll (key);
						store.RemoveOffline (key);
					}
				});
			}
			Log.Info (TAG, "Done building indexes");
		}

		/// <summary>
		/// Reads key, sort-name and a recursive mapped-to list; other names are ignored, and an
		/// entry with an empty key becomes IndexEntry.Empty, which ReadIndex skips.
		/// </summary>
		IndexEntry ReadIndexEntry (BsonElement element)
		{
			var entry = new IndexEntry ();

			foreach (var elem in (IEnumerable<BsonElement>)element.Value) {
				switch (elem.Name) {
					case "key": entry.Key = (ObjectKey)elem.Value; break;
					case "sort-name": entry.SortName = (string)elem.Value; break;
					case "mapped-to":
						entry.MappedEntries = new LinkedList<IndexEntry> (
							((IEnumerable<BsonElement>)elem.Value)
							.Select (mapped_element => ReadIndexEntry (mapped_element)));
						break;
				}
			}

			return entry.Key == ObjectKey.Empty ? IndexEntry.Empty : entry;
		}

		void ReadIndex (BinaryReader reader, MetadataIndex index)
		{
			var serializer = new SelbevioBsonSerializer ();
			// Holds -1 until a count element arrives, so data appearing before count is rejected.
			int count = -1;

			foreach (var elem in serializer.Deserialize (reader)) {
				switch (elem.Name) {
					case "count":
						count = (int)elem.Value;
						break;
					case "data":
					if (count < 0) {
						throw new Exception ("count element in BSON stream was not before data element");
					} else {
						foreach (BsonElement index_element in (IEnumerable<BsonElement>)elem.Value) {
							var index_entry = ReadIndexEntry (index_element);
							if (!index_entry.Equals (IndexEntry.Empty)) {
								// Entries with the same key overwrite each other. For example, a
								// count of 3 with two entries sharing one key leaves 2 items,
								// which fails the check below and makes the whole load fall back
								// to a rebuild.
								index.RawIndex [index_entry.Key] = index_entry;
							}
						}

						// Sanity checking
						if (index.RawIndex.Count != count) {
							throw new Exception ("Number of items read into index does not match expected count");
						}
					}
					break;
				}
			}
		}

		bool LoadIndexFromCache (MetadataIndex index)
		{
			if (!file_store.Has (index.Name)) {
				return false;
			}

			bool success = true;
			// The stream is delivered through a callback, so this event blocks until the callback
			// or the failure path sets it, making the load synchronous.
			using (ManualResetEvent wait = new ManualResetEvent (false)) {
				try {
					file_store.GetReadOnlyStream (index.Name, (object key, Stream stream) => {
						try {
							using (BinaryReader reader = new BinaryReader (stream)) {
								ReadIndex (reader, index);
							}
						} catch (Exception e) {
							success = false;
							Log.Error (TAG, e, "Exception when deserializing index '{0}'", index.Name);
						}

						wait.Set ();
					});
				} catch (Exception e) {
					Log.Error (TAG, e, "Unable to get stream for index '{0}'", index.Name);
					success = false;
					wait.Set ();
				}

				wait.WaitOne ();
			}

			return success;
		}

		void OnIndexChanged (object o, EventArgs args)
		{
			MetadataIndex index = (MetadataIndex)o;
			lock (indexes) {
				// Each index is queued at most once no matter how often it changes.
				if (!indexes_to_flush.Contains (index)) {
					indexes_to_flush.Add (index);
				}

				QueueFlushIndexes ();
			}
		}

		void QueueFlushIndexes ()
		{
			lock (index_flush_monitor) {
				// Changes made while a flush is pending are picked up by that same flush.
				if (index_flush_wait != null) {
					return;
				}

				index_flush_wait = new ManualResetEvent (false);
				// When TimeoutManager fires, after 15 seconds unless the event is set, the flush
				// runs on the pool, and the event is then cleared so the next change schedules a
				// new one.
				TimeoutManager.Wait (index_flush_wait, (state, timedOut) => ThreadAssist.SpawnThreadPool (
					() => {
						FlushIndexes ();
						
						lock (index_flush_monitor) {
							index_flush_wait.Dispose ();
							index_flush_wait = null;
						}
					}
				), TimeSpan.FromSeconds (15));
			}
		}

		Dictionary<string, object> SnapshotIndexEntry (IndexEntry entry)
		{
			var obj = new Dictionary <string, object> () {
				{ "key", entry.Key }, { "sort-name", entry.SortName }
			};

			// Uses the same element names ReadIndexEntry expects; mapped-to is omitted when empty,
			// so reading it back leaves MappedEntries unset.
			if (entry.MappedEntries != null && entry.MappedEntries.Count > 0) {
				obj.Add ("mapped-to", new List<Dictionary<string, object>> (
					entry.MappedEntries.Select (mapped_entry => SnapshotIndexEntry (mapped_entry))
				));
			}

			return obj;
		}

		Dictionary <string, List<Dictionary<string, object>>> SnapshotIndexes ()
		{
			Dictionary <string, List<Dictionary<string, object>>> index_map;
			// Copying under the lock lets serialization and file writes happen without holding it.
			lock (indexes) {
				index_map = new Dictionary<string, List<Dictionary<string, object>>> ();
				foreach (var index in indexes_to_flush) {
					index_map.Add (index.Name, new List<Dictionary<string, object>> (
						index.RawIndex.Select (entry => SnapshotIndexEntry (entry.Value))
					));
				}
			}
			return index_map;
		}

		void FlushIndexes ()
		{
			foreach (var index in SnapshotIndexes ()) {
				try {
					file_store.GetReadWriteStream (index.Key, (n, stream) => {
						using (BinaryWriter writer = new BinaryWriter (stream)) {
							var serializer = new SelbevioBsonSerializer ();
							// The count written is the snapshot's length, which ReadIndex later
							// compares against the entries it reads; the file name is the index
							// name that LoadIndexFromCache looks up.
							serializer.Serialize (
								new object [,] {
									{ "name", index.Key },
									{ "count", index.Value.Count },
									{ "data", index.Value },
								},
								writer
							);
						}
					});
				} catch (Exception e) {
					// A failure on one index is logged, and the remaining indexes are still
					// written.
					Log.Error (TAG, e, "FlushIndexes() failed to flush index {0}", index.Key);
				}
			}
		}
	}
}
