/*
 * Maintains a set of derived lookup indexes over offline metadata objects (albums, artists,
 * tracks, playlists), keeps them current as models change, and persists them as BSON in a file
 * store. Construction defines the indexes, finds them by reflection and orders them with
 * DependencySorter, then hooks each index's Changed event to a delayed flush. LoadFromOffline
 * waits for the "indexes" storage, then on a pool thread loads every index from cache, rebuilding
 * all of them from offline objects if any cache fails, and sets Loaded. Flushes are coalesced: one
 * pending timer at a time, with the changed indexes snapshotted under the indexes lock and written
 * outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using Hyena;
using Hyena.Json.Bson;
using Hyena.Json.Bson.Writer;

using Selbevio.Common;
using Selbevio.Data;
using Selbevio.Local;

namespace Selbevio.Local.Bson
{
    public class MetadataIndexes
    {
        private const string TAG = "MetadataIndexes";

        // Dependencies
        private ObjectModels object_models;
        /// <summary>
        /// Assigned only in LoadFromOffline, so RemoveIndexCache, RemoveAllIndexCaches and flushing
        /// need that call to have happened first.
        /// </summary>
        private FileStorage file_store;

        // Lock held while index collection itself is being accessed,
        // the collection is changing, or it's not possible to make a
        // coherent flush.
        private List<MetadataIndex> indexes;

        /// <summary>
        /// Guards index_flush_wait; a non-null index_flush_wait means a flush is already scheduled.
        /// </summary>
        private readonly object index_flush_monitor = new object ();
        private List<MetadataIndex> indexes_to_flush = new List<MetadataIndex> ();
        private ManualResetEvent index_flush_wait;

        /// <summary>
        /// Written on a pool thread by LoadIndexes and read through Loaded from other threads,
        /// hence volatile.
        /// </summary>
        private volatile bool loaded;

        public MetadataIndexes (ObjectModels objectModels)
        {
            object_models = objectModels;
            loaded = false;

            // Must run before RegisterIndexes, which reads the property values by reflection and
            // skips any that are still null.
            DefineIndexes ();
            RegisterIndexes ();
        }

        public MetadataIndex Artists { get; private set; }
        public MetadataIndex AlbumsToArtists { get; private set; }
        public MetadataIndex SyncedTracks { get; private set; }
        public MetadataIndex SyncedAlbums { get; private set; }
        public MetadataIndex SyncedArtists { get; private set; }
        public MetadataIndex SyncedPlaylists { get; private set; }
        public MetadataIndex ArtistsToCollectionArtists { get; private set; }
        public MetadataIndex AlbumsToCollectionAlbums { get; private set; }

        public bool Loaded
        {
            get { return loaded; }
        }

        /// <summary>
        /// Virtual, and RegisterIndexes reflects over the runtime type, so index properties added
        /// by a subclass are registered too.
        /// </summary>
        protected virtual void DefineIndexes ()
        {
            // Indexing the offline metadata.

            AlbumsToArtists = new MetadataIndex<Album>(
                "AlbumsToArtists",
                album => IndexEntry.MapToOne (album, album.ArtistKey)
            );

            // Maps each album's ArtistKey to every album in AlbumsToArtists whose first mapped key
            // is that artist; for example, albums A1 and A2 both by artist X give the entry X →
            // [A1, A2]. It reads AlbumsToArtists, which is declared as its dependency.
            Artists = new ArtistToAlbumsIndex(
                "Artists",
                new MetadataIndex[] { AlbumsToArtists },
                artist => artist is Album ? IndexEntry.MapToMany(
                    ((Album)artist).ArtistKey,
                    AlbumsToArtists.Where(
                        album => album.MappedEntries.FirstOrDefault(
                            a => true
                        ).Key == ((Album)artist).ArtistKey
                    ).Select(
                        album => new IndexEntry() {Key = album.Key, SortName = album.SortName}
                    )
                ) : IndexEntry.Empty
            );

            // Indexing already-collected metadata (that might or might
            // not be offline).

            ArtistsToCollectionArtists = new MetadataIndex<Artist>(
                "ArtistsToCollectionArtists",
                artist => artist is ArtistFromCollection ?
                    IndexEntry.MapToOne (artist.RootObjectKey, artist.ObjectKey) : IndexEntry.Empty
            );

            // Maps the root object's key to the collection album's own key, only for
            // AlbumFromCollection instances.
            AlbumsToCollectionAlbums = new MetadataIndex<Album>(
                "AlbumsToCollectionAlbums",
                album => album is AlbumFromCollection ?
                    IndexEntry.MapToOne (album.RootObjectKey, album.ObjectKey) : IndexEntry.Empty
            );

            // Indexing offline-playable metadata.

            SyncedTracks = new MetadataIndex<Track>(
                "SyncedTracks",
                track => track.IsOfflinePlayable ? IndexEntry.MapToSelf (track) : IndexEntry.Empty
            );

            // Maps an album to those of its track keys that OfflineSync can stream when the album
            // is indexed.
            SyncedAlbums = new MetadataIndex<Album>(
                "SyncedAlbums",
                album => IndexEntry.MapToMany (
                    album,
                    album.TrackKeys.Where(
                        track_key => Session.OfflineSync.CanStreamTrack(track_key)
                    )
                )
            );

            // Same filtering as SyncedAlbums, applied to a playlist's track keys.
            SyncedPlaylists = new MetadataIndex<Playlist>(
                "SyncedPlaylists",
                playlist => IndexEntry.MapToMany (
                    playlist,
                    playlist.TrackKeys.Where(
                        track_key => Session.OfflineSync.CanStreamTrack(track_key)
                    )
                )
            );

            // Like Artists, but keeps only albums also present in SyncedAlbums, so it depends on
            // both SyncedAlbums and AlbumsToArtists.
            SyncedArtists = new ArtistToAlbumsIndex (
                "SyncedArtists",
                new MetadataIndex[] { SyncedAlbums, AlbumsToArtists },
                artist => artist is Album ? IndexEntry.MapToMany(
                    ((Album)artist).ArtistKey,
                    AlbumsToArtists.Where(
                        album => album.MappedEntries.FirstOrDefault(
                            a => true
                        ).Key == ((Album)artist).ArtistKey && SyncedAlbums.ContainsKey(album.Key)
                    ).Select(
                        album => new IndexEntry() {Key = album.Key, SortName = album.SortName}
                    )
                ) : IndexEntry.Empty
            );
        }

        private void RegisterIndexes ()
        {
            // Collects every instance property, public or not, typed MetadataIndex or a subclass
            // with a non-null value, and sorts their dependency nodes; this order is the one
            // UpdateAll, RemoveAll and LoadIndexes iterate in.
            indexes = new List<MetadataIndex>(
                DependencySorter.Sort(
                    base.GetType().GetProperties (
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.GetProperty).Where (
                        prop => (prop.PropertyType == typeof (MetadataIndex) || prop.PropertyType.IsSubclassOf (typeof (MetadataIndex)))
                            && (MetadataIndex) prop.GetValue (this, null) != null
                    ).Select (
                        prop => ((MetadataIndex)prop.GetValue (this, null)).DependencyNode
                    )
                )
            );

            foreach (var index in indexes)
            {
                // Any index change from here on feeds the coalesced flush through OnIndexChanged.
                index.Changed += new EventHandler(OnIndexChanged);
            }
        }

        public void RemoveAll (ObjectKey key)
        {
            // Taking the indexes lock keeps removals from interleaving with loading, updates or a
            // flush snapshot.
            lock (indexes)
            {
                indexes.ForEach (index => index.RemoveKey (key));
            }
        }

        public void UpdateAll (ObjectModel model)
        {
            lock (indexes)
            {
                // Each index decides from its own mapping function whether the model produces an
                // entry.
                indexes.ForEach (index => index.Update (model));
            }
        }

        public void RemoveIndexCache (MetadataIndex index)
        {
            // Deletes the persisted copy, then empties the in-memory one; no indexes lock is taken
            // here.
            file_store.Remove (index.Name);
            index.Clear ();
        }

        public void RemoveAllIndexCaches ()
        {
            file_store.Clear();
            indexes.ForEach(index => index.Clear());
        }

        /// <summary>
        /// Registers a handler that removes itself once the store reports it is available; if the
        /// store is already available the handler is invoked directly instead of waiting for
        /// StateChanged.
        /// </summary>
        public void LoadFromOffline (Action loadedCallback)
        {
            file_store = FileStorage.GetStorage ("indexes");
            EventHandler file_store_state_changed = null;
            file_store_state_changed = delegate {
                lock (file_store) {
                    // An event that leaves the store unavailable keeps the handler subscribed for
                    // a later change.
                    if (!file_store.IsAvailable) {
                        return;
                    }
                    file_store.StateChanged -= file_store_state_changed;
                    file_store_state_changed = null;

                    // Loading runs off the calling thread, and loadedCallback is posted to the
                    // main thread only after LoadIndexes returns.
                    ThreadAssist.SpawnThreadPool (() => {
                        LoadIndexes ();
                        Hyena.ThreadAssist.ProxyToMain (loadedCallback);
                    });
                }
            };

            file_store.StateChanged += file_store_state_changed;
            if (file_store.IsAvailable) {
                file_store_state_changed (file_store, EventArgs.Empty);
            }
        }

        private void LoadIndexes ()
        {
            // The lock is held for the whole load, so updates, removals and flush snapshots wait
            // until every index is loaded or rebuilt.
            lock (indexes) {
                bool load_cached_indexes = true;
                bool indexes_loaded_from_cache = true;

                if (load_cached_indexes) {
                using (Log.InfoTimer (TAG, "Loading indexes from cache")) {
                    foreach (var index in indexes) {
                        // Stops at the first index that fails; the full rebuild then clears all
                        // indexes, discarding any caches that did load.
                        if (!LoadIndexFromCache (index)) {
                            indexes_loaded_from_cache = false;
                            break;
                        }
                    }
                }
                }

                if (!indexes_loaded_from_cache) {
                    using (Log.InfoTimer (TAG, "Rebuilding all indexes from disk")) {
                        RebuildAllIndexesFromDisk (object_models);
                    }
                }

                loaded = true;
            }
        }

        // This method exists purely to make it easy to verify the state
        // of indexes in a debugger; just set a breakpoint here.
        internal void DebugDump ()
        {
        }

        /// <summary>
        /// Clears every index, then refeeds each stored offline object through UpdateAll; a key
        /// whose object comes back null is logged and removed from the indexes and the offline
        /// store. UpdateAll and RemoveAll take the indexes lock again, which a callback on the same
        /// thread can do because Monitor locks are reentrant.
        /// </summary>
        private void RebuildAllIndexesFromDisk (ObjectModels objectModels)
        {
            indexes.ForEach (index => index.Clear());

            foreach (ObjectKey key in objectModels.GetOfflineKeys())
            {
                objectModels.GetFromOffline (key, delegate (ObjectModel o) {
                    if (o != null) {
                        UpdateAll (o);
                    } else {
                        Hyena.Log.Warning (TAG, "Failed to load stored key {0}. Removing.", key);
                        RemoveAll (key);
                        objectModels.RemoveOffline (key);
                    }
                });
            }

            Hyena.Log.Info (TAG, "Done building indexes");
        }

        /// <summary>
        /// Reads an entry document with "key", "sort-name" and a recursive "mapped-to" list; other
        /// element names are ignored. An entry whose key is ObjectKey.Empty is returned as
        /// IndexEntry.Empty so ReadIndex drops it.
        /// </summary>
        private IndexEntry ReadIndexEntry (BsonElement element)
        {
            var entry = new IndexEntry ();
            foreach (BsonElement child_element in (IEnumerable<BsonElement>)element.Value) {
                switch (child_element.Name) {
                    case "key":
                        entry.Key = (ObjectKey)child_element.Value;
                        break;
                    case "sort-name":
                        entry.SortName = (string)child_element.Value;
                        break;
                    case "mapped-to":
                        entry.MappedEntries = new LinkedList<IndexEntry>(
                            ((IEnumerable<BsonElement>)child_element.Value).Select(
                                mapped_element => ReadIndexEntry (mapped_element)
                            )
                        );
                        break;
                }
            }

            return entry.Key == ObjectKey.Empty ? IndexEntry.Empty : entry;
        }

        /// <summary>
        /// The stream must contain "count" before "data"; the "name" element written by
        /// FlushIndexes is ignored. Entries are written into RawIndex by key, so duplicates
        /// overwrite each other.
        /// </summary>
        private void ReadIndex(BinaryReader reader, MetadataIndex index)
        {
            int count = -1;

            foreach (BsonElement element in new SelbevioBsonSerializer().Deserialize(reader))
            {
                switch (element.Name)
                {
                    case "count":
                        count = (int)element.Value;
                        break;
                    case "data":
                        if (count < 0) {
                            throw new Exception ("count element in BSON stream was not before data element");
                        }

                        foreach (BsonElement entry_element in (IEnumerable<BsonElement>)element.Value) {
                            var entry = ReadIndexEntry (entry_element);
                            if (!entry.Equals (IndexEntry.Empty)) {
                                index.RawIndex [entry.Key] = entry;
                            }
                        }

                        // For example, count 3 with one entry lacking a key leaves 2 entries in
                        // RawIndex, so the read throws and LoadIndexFromCache reports failure.
                        if (index.RawIndex.Count != count) {
                            throw new Exception ("Number of items read into index does not match expected count");
                        }

                        break;
                }
            }
        }

        private bool LoadIndexFromCache (MetadataIndex index)
        {
            // A missing cache file counts as failure, which forces the full rebuild.
            if (!file_store.Has (index.Name)) {
                return false;
            }

            bool success = true;
            // The stream callback may run on another thread; the event makes this method block
            // until the callback has read the stream or the request has failed.
            using (ManualResetEvent wait = new ManualResetEvent (false)) {
                try {
                    file_store.GetReadOnlyStream (index.Name, delegate (object key, Stream stream) {
                        try {
                            using (BinaryReader reader = new BinaryReader (stream)) {
                                ReadIndex(reader, index);
                            }
                        } catch (Exception ex) {
                            // A read error marks the load as failed; the event is still set
                            // afterwards so the wait cannot hang.
                            success = false;
                            Hyena.Log.Error (TAG, ex, "Exception when deserializing index '{0}'", index.Name);
                        }
                        wait.Set ();
                    });
                } catch (Exception ex) {
                    Hyena.Log.Error (TAG, ex, "Unable to get stream for index '{0}'", index.Name);
                    wait.Set ();
                }

                wait.WaitOne ();
            }

            return success;
        }

        private void OnIndexChanged (object o, EventArgs args)
        {
            var index = (MetadataIndex) o;

            // Since the set of files is usually small (a handful), it's more
            // efficient to flush all of them if any of them change. Not doing
            // so would risk having indexes in different flush states (eg, one
            // might have a conncetion to the other that was not reflected in the
            // actual data)
            lock (indexes) {
                // Each index is recorded at most once; the list decides which indexes
                // SnapshotIndexes writes.
                if (!indexes_to_flush.Contains (index)) {
                    indexes_to_flush.Add (index);
                }

                // Called while holding the indexes lock, so the lock order here is indexes, then
                // index_flush_monitor.
                QueueFlushIndexes();
            }
        }

        private void QueueFlushIndexes ()
        {
            lock (index_flush_monitor) {
                // A flush already scheduled will pick up this change, so repeated changes within
                // the window schedule only one write.
                if (index_flush_wait != null) {
                    return;
                }

                index_flush_wait = new ManualResetEvent (false);

                // When the event is signalled or 15 seconds pass, the callback flushes on a pool
                // thread, ignoring timedOut.
                TimeoutManager.Wait (
                    index_flush_wait,
                    (state, timedOut) => {
                        ThreadAssist.SpawnThreadPool (() => {
                            FlushIndexes ();
                            // Clearing index_flush_wait only after the write means changes made
                            // during a flush do not schedule another until it finishes.
                            lock (index_flush_monitor) {
                                index_flush_wait.Dispose();
                                index_flush_wait = null;
                            }
                        });
                    }, TimeSpan.FromSeconds (15));
            }
        }

        /// <summary>
        /// Converts an entry into nested dictionaries the serializer can write; "mapped-to" is left
        /// out when there are no mapped entries, which ReadIndexEntry reads back as MappedEntries
        /// left unset.
        /// </summary>
        private Dictionary<string, object> SnapshotIndexEntry (IndexEntry entry)
        {
            var outer_dict = new Dictionary<string, object> {
                {"key", entry.Key},
                {"sort-name", entry.SortName}
            };

            if (entry.MappedEntries != null && entry.MappedEntries.Count > 0) {
                outer_dict.Add ("mapped-to", new List<Dictionary<string, object>>(
                    entry.MappedEntries.Select (
                        mapped_entry => SnapshotIndexEntry (mapped_entry)
                    )
                ));
            }

            return outer_dict;
        }

        private Dictionary<string, List<Dictionary<string, object>>> SnapshotIndexes()
        {
            // Taken under the indexes lock so every written index reflects the same moment, and
            // deep-copied so the file writes can proceed without holding the lock.
            lock (indexes) {
                var indexes_to_save = new Dictionary<string, List<Dictionary<string, object>>>();
                // Avoid snapshotting all the indexes as they could be large.
                foreach (var index in indexes_to_flush) {
                    indexes_to_save.Add(
                        index.Name,
                        new List<Dictionary<string, object>>(
                            index.RawIndex.Select (
                                entry => SnapshotIndexEntry (entry.Value)
                                )
                            )
                        );
                    }
                return indexes_to_save;
            }
        }

        /// <summary>
        /// Writes each snapshot under its index name; a failure is logged and the remaining indexes
        /// are still written.
        /// </summary>
        private void FlushIndexes()
        {
            foreach (var index in SnapshotIndexes())
            {
                try {
                    file_store.GetReadWriteStream(
                        index.Key,
                        (n, stream) => {
                            using (BinaryWriter writer = new BinaryWriter(stream))
                            {
                                // The count written is the number of snapshotted entries, which
                                // ReadIndex later checks against what it reads back.
                                new SelbevioBsonSerializer().Serialize(new object[,] {
                                    {"name", index.Key},
                                    {"count", index.Value.Count},
                                    {"data", index.Value}
                                }, writer);
                            }
                        });
                } catch (Exception ex) {
                    Hyena.Log.Error (TAG, ex, "FlushIndexes() failed to flush index {0}", index.Key);
                }
            }
        }
    }
}
