/*
 * Keeps object models in a local file store keyed by ObjectKey, keeps a set of metadata indexes
 * over them, and fetches models from the web service when they are not held locally. The
 * constructor hooks the file store and offline audio readiness events on the main thread, and both
 * routes end in LoadIndexesWhenReady, which builds the indexes only when both stores are ready.
 * Get and GetRemote feed missing keys into a batching queue whose handler OnProcessKeys downloads
 * models and writes each through StoreOffline. StoreOffline serializes a model to bytes and
 * updates the indexes, so the indexes follow what is written locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Net;
using System.IO;
using Selbevio.Local.Indexes;
using Hyena.Collections;
using Selbevio.Net.Secret;
using Hyena;

namespace Selbevio.Local
{
    public class MetadataStore
    {
        private const string TAG = "MetadataStore";

        private FileStore file_store;

        /// <summary>
        /// Queue of keys waiting for a remote fetch, filled by GetRemote and handled by
        /// OnProcessKeys.
        /// </summary>
        private RandomProcessableQueue<ObjectKey> key_processing_queue;

        /// <summary>
        /// When false, LoadIndexesWhenReady returns at once, so Indexes stays null and
        /// OfflineAvailable stays false.
        /// </summary>
        private bool enable_indexes;

        /// <summary>
        /// Null until LoadIndexesWhenReady finds both stores ready, then replaced by a fresh
        /// instance each time that happens.
        /// </summary>
        public MetadataIndexes Indexes
        {
            get;
            private set;
        }

        public bool OfflineAvailable
        {
            // True only when the file store is available and the indexes are non-null and have
            // finished loading.
            get { return file_store.Available && Indexes != null && Indexes.Loaded; }
        }

        /// <summary>
        /// Raised after LoadFromOffline finishes its callback, which happens again each time the
        /// indexes are rebuilt.
        /// </summary>
        public event Action OfflineStateChanged;

        public MetadataStore (bool enableIndexes = true)
        {
            enable_indexes = enableIndexes;

            file_store = FileStore.GetStore ("metadata");

            // Batch size is set to 50, and OnProcessKeys is the handler given each batch.
            key_processing_queue = new RandomProcessableQueue<ObjectKey> (OnProcessKeys) { BatchSize = 50 };

            // Do initialization on main thread so that OfflineStore is guaranteed to have been initialized.
            ThreadAssist.ProxyToMainAlways(() => {
                // OfflineSync may be null here, in which case only the file store event can later
                // trigger an index load.
                if (Session.OfflineSync != null) {
                    Session.OfflineSync.Audio.ReadyStateChanged += LoadIndexesWhenReady;
                }
                
                file_store.StateChanged += OnFileStoreStateChanged;
                // Called once directly so that stores that are already ready load indexes without
                // waiting for an event.
                LoadIndexesWhenReady ();
            });
        }

        private void OnFileStoreStateChanged (object sender, EventArgs e)
        {
            Log.Info (TAG, "MetadataStore.Available: {0}", file_store.Available);
            LoadIndexesWhenReady ();
        }

        private void LoadIndexesWhenReady ()
        {
            if (!enable_indexes) {
                return;
            }

            // All three conditions must hold at once. If either store becomes ready later, its
            // event calls this method again.
            if (Session.OfflineSync != null && Session.OfflineSync.Audio.IsReady && file_store.Available) {
                Log.Info (TAG, "Loading indexes");
                Indexes = new MetadataIndexes (this);
                Indexes.LoadFromOffline (() =>  {
                    // The handler is copied to a local before the null check so that it cannot
                    // become null between the check and the call.
                    var cb = OfflineStateChanged;
                    if (cb != null) {
                        cb ();
                    }
                });
            } else {
                Log.Warning (TAG, "Deferring index load until audiostore and filestore are ready");
            }
        }

        public void RemoveAllData ()
        {
            // The file data is cleared first. Index caches are cleared only if the indexes were
            // ever built.
            file_store.Clear ();
            if (Indexes != null) {
                Indexes.RemoveAllIndexCaches ();
            }
        }

        // Indexable Item Methods

        public IEnumerable<ObjectKey> GetOfflinePlayableKeys () 
        {
            // Get all keys that can be played offline.
            var entries = new List<ObjectKey>();
            // Keys from the synced track, artist, album and playlist indexes are added in that
            // order. A key found in more than one index appears once for each index.
            entries.AddRange(Indexes.SyncedTracks.Select((IndexEntry entry) => {
                return entry.Key;
            }));
            entries.AddRange(Indexes.SyncedArtists.Select((IndexEntry entry) => {
                return entry.Key;
            }));
            entries.AddRange(Indexes.SyncedAlbums.Select((IndexEntry entry) => {
                return entry.Key;
            }));
            entries.AddRange(Indexes.SyncedPlaylists.Select((IndexEntry entry) => {
                return entry.Key;
            }));
            return entries;
        }

        /// <summary>
        /// Lazy iterator: nothing is read until it is enumerated. An unknown artist key yields an
        /// empty sequence, and so does an entry with null mapped entries, which is also logged.
        /// </summary>
        public IEnumerable<ObjectKey> GetAlbumKeysForArtistKey (ObjectKey artistKey)
        {
            IndexEntry entry;
            if (Indexes.Artists.TryGetValue (artistKey, out entry)) {
                if (entry.MappedEntries != null) {
                    foreach (var alb_entry in entry.MappedEntries) {
                        yield return alb_entry.Key;
                    }
                } else {
                    Hyena.Log.Error (TAG, "Wtf, null childkeys");
                }
            }
        }

        /// <summary>
        /// Maps a key through AlbumsToCollectionAlbums and returns only the first mapped key. It
        /// returns null when the key is absent or has no mapped entries.
        /// </summary>
        public ObjectKey? GetCollectionAlbumKeyForKey (ObjectKey key)
        {
            IndexEntry entry;
            if (Indexes.AlbumsToCollectionAlbums.TryGetValue (key, out entry)) {
                if (entry.MappedEntries != null) {
                    return entry.FirstMappedKey;
                } else {
                    Hyena.Log.Error (TAG, "Wtf, null childkeys");
                }
            }
            return null;
        }

        public ObjectKey? GetCollectionArtistKeyForKey (ObjectKey key)
        {
            IndexEntry entry;
            if (Indexes.ArtistsToCollectionArtists.TryGetValue (key, out entry)) {
                if (entry.MappedEntries != null) {
                    return entry.FirstMappedKey;
                } else {
                    Hyena.Log.Error (TAG, "Wtf, null childkeys");
                }
            }
            return null;
        }

        // Storage Methods

        public IEnumerable<ObjectKey> GetOfflineKeys ()
        {
            // Each path the file store enumerates is turned back into an ObjectKey, so this lists
            // what is stored on disk, independent of the indexes.
            return file_store.Select<string, ObjectKey>(path => {
                return new ObjectKey(path);
            });
        }

        public void GetFromOffline (ObjectKey key, Action<ObjectModel> callback)
        {
            // Uses the model factory cache by default.
            GetFromOffline(key, true, callback);
        }

        public void GetFromOffline (ObjectKey key, bool useModelFactoryCache, Action<ObjectModel> callback)
        {
            // The callback is mandatory because each path below, including missing keys and read
            // failures, reports through it.
            if (callback == null) {
                throw new ArgumentNullException ("callback");
            }

            // A missing key is answered at once with null, without opening a stream.
            if (!HaveOffline (key)) {
                callback (null);
                return;
            }

            ObjectModel model = null;
                        
            try {
                file_store.GetReadOnlyStream(key, (k, stream) => {
                    using (stream) {
                        using (var reader = new BinaryReader(stream)) {
                            using (var deserializer = new ObjectModelSerializer()) {
                                model = deserializer.Deserialize(reader, useModelFactoryCache);
                            }
                        }
                    }
                });
            } catch (Exception e) {
                // A read or deserialize failure is only logged. The model stays null, so the
                // callback below receives null.
                Log.Error (TAG, e, "Exception when deserializing {0}; removing from FileStore", key);
            }
            
            callback (model);
        }

        public void StoreOffline (ObjectModel model)
        {
            if (model == null) {
                throw new ArgumentNullException ("model");
            }

            // Models with errors or not yet loaded are refused without being written, and the
            // indexes are left untouched.
            if (model.HasErrors) {
                Log.Error (TAG, "Asked to store model with errors. key {0}", model.ObjectKey);
                return;
            }

            if (!model.IsLoaded) {
                Log.Error (TAG, "Asked to store model that hasn't been loaded yet. key {0}", model.ObjectKey);
                return;
            }
            
            ObjectKey objectKey = model.ObjectKey;
            try {
                using (MemoryStream stream = new MemoryStream()) {
                    using (BinaryWriter writer = new BinaryWriter(stream)) {
                        using (var serializer = new ObjectModelSerializer()) {
                            serializer.Serialize(model, writer);
                            // The position is reset before ToArray, which copies the whole buffer
                            // regardless of position.
                            stream.Position = 0;
                            // The write result arrives through the callback, and a failure is only
                            // logged.
                            file_store.PutBytes(objectKey, stream.ToArray(), (k, success) => {
                                if (!success) {
                                    Log.Error (TAG, "Failed to store key {0}", k);
                                }
                            });
                        }
                    }
                }
            } catch (Exception e) {
                Log.Error (TAG, e, "Failed to store key {0}", objectKey);
            }

            // Runs after the try block, so the indexes are updated whether or not the write above
            // threw or failed.
            if (Indexes != null) {
                Indexes.UpdateAll(model);
            } else {
                Log.Warning (TAG, "Unable to update indexes.");
            }
        }

        public void RemoveOffline (ObjectKey key)
        {
            try {
                if (Indexes != null) {
                    // Index entries are removed before the file. An exception from either step is
                    // caught and logged, and the key may then remain in the store.
                    Indexes.RemoveAll (key);
                }
                file_store.Remove (key);
            } catch (Exception e) {
                Log.Error (TAG, e, "Exception when trying to remove {0} from FileStore", key);
            }
        }

        public bool HaveOffline (ObjectKey key)
        {
            try {
                // A store exception is treated as "not held", so callers fall back to the remote
                // path.
                return file_store.Has (key);
            } catch (Exception e) {
                Log.Error (TAG, e, "Exception when calling HaveOffline for {0}", key);
                return false;
            }
        }


        // Online and Offline Shared Methods

        public ListModel<T> Get<T> (IEnumerable<ObjectKey> keys, ObjectModelLoadBehavior behavior = ObjectModelLoadBehavior.OfflineThenOnline) where T : ObjectModel
        {
            var model = new ListModel<T> (keys);
            
            // An empty key list is marked done at once, since no callback would ever complete it.
            if (model.Count == 0) {
                model.DoneLoading (true);
                return model;
            }
            
            int processed_count = 0;

            // Runs after each key is handled and acts only once the count reaches the model size.
            // Example: with 3 keys, 2 offline and 1 not, the count goes 1, 2, 3, and only the
            // third call chooses an outcome.
            Action load_remote = delegate {
                if (processed_count >= model.Count) {
                    // OfflineOnly, or an unreachable service, ends loading with whatever offline
                    // loading supplied.
                    if (!Session.IsSelbevioServiceAccessible || behavior == ObjectModelLoadBehavior.OfflineOnly) {
                        model.DoneLoading (true);
                    } else if (behavior == ObjectModelLoadBehavior.OfflineOnlyOnlineIfNeeded) {
                        // OfflineOnlyOnlineIfNeeded requests only keys whose slot in the model is
                        // still null. Other behaviors request every key again.
                        GetRemote (model.Keys.Where (key => model [key] == null));
                    } else {
                        GetRemote (model.Keys.Select (key => key));
                    }
                }
            };
            
            // First then check if the key is available offline and if not get it remotely
            foreach (var key in keys) {
                // OnlineOnly skips local reads entirely. Otherwise a key is read locally only if
                // the store has it.
                if (behavior == ObjectModelLoadBehavior.OnlineOnly || !HaveOffline (key)) {
                    ++processed_count;
                    load_remote ();
                    continue;
                }
                
                GetFromOffline (key, offline_o => {
                    ++processed_count;
                    load_remote ();
                });
            }
            
            return model;
        }

        public void GetRemote<T> (ListModel<T> model) where T : ObjectModel
        {
            // When the service is unreachable, the model is finished as done instead of queuing
            // requests that cannot succeed.
            if (!Session.IsSelbevioServiceAccessible) {
                model.DoneLoading (true);
                return;
            }

            GetRemote (model.Keys.Select (key => key));
        }

        public void GetRemote (IEnumerable<ObjectKey> keys)
        {
            key_processing_queue.Enqueue (keys);
        }


        private void OnProcessKeys (IEnumerable<ObjectKey> itemsToProcess, Action finishedCallback)
        {
            // Every batch asks for the full set of detailed fields, joined into one
            // comma-separated string.
            var allFields = ObjectModelReflection.GetAllDetailedSelbevioFields ();
            string extras = allFields.Join (",");

            Session.WebService.Get<ObjectModel> (itemsToProcess, extras, result => {
                if (result.Success) {
                    foreach (var key_ in itemsToProcess) {
                        // The web service call is expected to have placed results in the model
                        // factory cache, so each key is looked up there and then written through
                        // StoreOffline.
                        var model = ModelFactory.GetInstance<ObjectModel> (key_);

                        if (model != null) {
                            StoreOffline (model);
                        } else {
                            Log.Error (TAG, "Unable to store {0}. No instance in the modelfactory cache.", key_);
                        }
                    }
                } else {
                    Log.Warning (TAG, "Failed to load models");
                }

                // Called on success and on failure, so the queue is released to move on to its
                // next batch.
                finishedCallback ();
            });
        }

        public void GetSource<T> (ObjectKey key, Action<T> callback) where T : Source
        {
            GetFromOffline (key, offline_model => {
                // A local model of the requested type is returned without any network call.
                // Otherwise the web service is tried if reachable, and the callback gets null on
                // any failure.
                if (offline_model is T) {
                    callback (offline_model as T);
                    return;
                }

                if (Session.IsSelbevioServiceAccessible) {
                    Session.WebService.GetSource (key, (result) => {
                        if (result.Success && result.Result != null) {
                            callback (result.Result as T);
                        } else {
                            callback (null);
                        }
                    });
                } else {
                    callback (null);
                }
            });
        }


        // Map Methods

        public ListModel<T> GetListModelForKeys<T>(IEnumerable<ObjectKey> keys, Predicate<T> filter = null) where T : ObjectModel
        {
            // The keys are copied once so that the enumeration, the list model and the worker
            // thread all see the same sequence.
            var copied_keys = keys.ToList ();
            var model = new ListModel<T> (copied_keys);
            int expected_count = model.Count;
            
            ThreadAssist.SpawnThreadPool (delegate {
                try {
                    foreach (var key in copied_keys) {
                        // Keys whose model is missing, of the wrong type, or rejected by the
                        // filter are removed from the list model.
                        GetFromOffline (key, o => {
                            T t = o as T;
                            if (t == null || (filter != null && !filter (t))) {
                                model.Remove (key);
                            }
                        });
                    }

                    // Reports success when no keys were requested or at least one survived.
                    // Example: 3 keys that are all removed gives false, while 0 keys gives true.
                    model.DoneLoading (expected_count == 0 || model.Count > 0);
                } catch (Exception e) {
                    Log.Error (TAG, e, "Failed to get offline models");
                }
            });
           
            return model;
        }

        public ListModel<T> GetListModelForIndex<T> (MetadataIndex index, Predicate<T> filter = null) where T : ObjectModel
        {
            // Builds the list from every index entry, ordered by SortName.
            return GetListModelForKeys<T> (index.OrderBy (e => e.SortName).Select (entry => {
                    return entry.Key;
            }), filter);
        }

        public ListModel<T> GetListModelForIndex<T> (MetadataIndex index, ObjectKey key, Predicate<T> filter = null) where T : ObjectModel
        {
            IndexEntry entry;
            // Returns null, not an empty model, when the key is not in the index or its entry has
            // no mapped entries. Otherwise the mapped entries are listed in SortName order.
            if (index.TryGetValue (key, out entry) && entry.MappedEntries != null) {
                return GetListModelForKeys<T> (entry.MappedEntries.OrderBy (mapped_entry => mapped_entry.SortName)
                                               .Select (mapped_entry => mapped_entry.Key), filter);
            }
            return null;
        }
    }
}
