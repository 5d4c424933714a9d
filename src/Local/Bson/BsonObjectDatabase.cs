/*
 * Stores object models as serialized binary blobs in the file store obtained through
 * FileStorage.GetStorage, and keeps a set of in-memory metadata indexes in step with it. Reads go
 * through Select, which deserializes one key at a time and reports through a callback. Writes go
 * through Insert, which serializes the model, hands the bytes to the store, and updates the
 * indexes only after the store reports success. Indexes start out null and are built by
 * LoadIndexesWhenReady, which needs indexing enabled, the offline audio store ready and the file
 * store available. BsonObjectDatabaseQueries reads those indexes through the internal Indexes
 * property.
 */
#define LOGGING
using Hyena;
using System.IO;
using Selbevio.Data;
using Selbevio.Local.Bson;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selbevio.Local.Bson {
    public class BsonObjectDatabase : IObjectDatabase
    {
        private const string TAG = "BsonObjectDatabase";

        /// <summary>
        /// All availability and state reporting comes from this store: IsAvailable and the
        /// StateChanged event both forward to it.
        /// </summary>
        FileStorage file_store;
        bool enable_indexes;
        BsonObjectDatabaseQueries queries;

        public BsonObjectDatabase (bool enableIndexes)
        {
            file_store = FileStorage.GetStorage("metadata");

            this.queries = new BsonObjectDatabaseQueries (this);
            this.enable_indexes = enableIndexes;

            // ProxyToMainAlways runs the event wiring and the first load attempt on the main
            // thread rather than on the thread that builds this object.
            Hyena.ThreadAssist.ProxyToMainAlways (() => {
              if (Session.OfflineSync != null)
                Session.OfflineSync.Audio.ReadyStateChanged += LoadIndexesWhenReady;

              // Because StateChanged forwards to the file store, a change in the store's state
              // triggers another index load attempt.
              StateChanged += OnObjectDatabaseStateChanged;

              // This should be a noop if the objectdb isn't ready yet.
              LoadIndexesWhenReady ();
            });
        }

        public IObjectModelQueries Queries {
            get { return this.queries; }
        }

        void OnObjectDatabaseStateChanged(object sender, EventArgs e)
        {
            Log.Info(TAG, "ObjectDatabase.IsAvailable: {0}", this.IsAvailable);
            LoadIndexesWhenReady ();
        }

        public event EventHandler OfflineStateChanged;

        /// <summary>
        /// Runs from the constructor, on audio readiness changes and on store state changes. Each
        /// call that meets all conditions builds a new MetadataIndexes and replaces the previous
        /// one. OfflineStateChanged is raised only when LoadFromOffline invokes its completion
        /// action.
        /// </summary>
        void LoadIndexesWhenReady() {
          if (!this.enable_indexes)
            return;

          if (Session.OfflineSync != null && Session.OfflineSync.Audio.IsReady && this.IsAvailable) {
            Log.Info (TAG, "Loading indexes");
            this.Indexes = new MetadataIndexes (Session.ObjectModels);

            this.Indexes.LoadFromOffline (() => {
              if (OfflineStateChanged != null)
                OfflineStateChanged (this, EventArgs.Empty);
            });
          } else
            Log.Warning (TAG, "Deferring index load until audiostore and filestore are ready");
        }

        public event EventHandler StateChanged {
            add    { file_store.StateChanged += value; }
            remove { file_store.StateChanged -= value; }
        }

        internal MetadataIndexes Indexes { get; private set; }

        public bool IsAvailable {
           get {
               return file_store.IsAvailable;
           }
        }

        public bool IsOfflineAvailable {
            get {
                // Until a load has both built the indexes and marked them Loaded, this stays
                // false, even while the store itself is available.
                return (IsAvailable && this.Indexes != null && this.Indexes.Loaded);
            }
        }

        public bool Exists (ObjectKey key)
        {
          return file_store.Has(key);
        }

        public void SelectAllKeys (Action<IEnumerable<ObjectKey>, Exception> callback)
        {
              if (callback == null)
                throw new ArgumentNullException ("callback");

              try {
                  // The keys are copied into a list before the callback runs, so enumeration of
                  // the store has finished by then. A failure during enumeration reaches the
                  // callback as (null, ex).
                  callback (new List<ObjectKey>(file_store.Select((key) => (ObjectKey) key)), null);
              } catch (Exception ex) {
                  callback (null, ex);
              }
        }

        public void Select (ObjectKey key, Action<ObjectModel, Exception> callback)
        {
            if (callback == null)
                throw new ArgumentNullException ("callback");
            
            if (!Exists(key))
            {
                // An absent key gives (null, null), so callers can tell a missing model apart from
                // a failed read.
                callback(null, null);
                return;
            }

            ObjectModel model = null;

            try {
                // The model is assigned inside the stream callback and is passed to the caller
                // only after GetReadOnlyStream returns.
                file_store.GetReadOnlyStream (key, (k, stream) => {
                    using (stream)
                    using (var reader = new BinaryReader (stream))
                    using (var serializer = new ObjectModelSerializer ())
                        model = serializer.Deserialize (reader, true);
                });
            } catch (Exception ex) {
                // On a read or deserialization failure the caller gets a null model and the
                // wrapped exception, and the success callback below is skipped.
                callback(null, new BsonObjectDatabaseException (ex, "Exception when deserializing {0}; removing from FileStore", key));
                return;
            }
            callback(model, null);
        }

        public void Select(IEnumerable<ObjectKey> keys, Action<ObjectModel, Exception> callback)
        {
            if (keys == null)
                throw new ArgumentNullException ("keys");
            if (callback == null)
                throw new ArgumentNullException ("callback");

            foreach (var key in keys)
                Select (key, callback);
        }

        public void SelectAll (Action<ObjectModel, Exception> callback)
        {
            if (callback == null)
                throw new ArgumentNullException ("callback");

            // The store enumerates its keys as strings. Each one is cast and read through Select,
            // so the callback runs once per stored key.
            foreach (string key in file_store)
                Select ((ObjectKey)key, callback);
        }

        public void Insert (ObjectModel model, Action<Exception> callback)
        {
            if (model == null)
                throw new ArgumentNullException ("model");
            if (callback == null)
                throw new ArgumentNullException ("callback");

            // Every outcome of Insert goes through this wrapper. Indexes are updated only when
            // there is no exception and the indexes exist. Every other case logs a warning,
            // including a successful store made while the indexes are still null.
            Action<Exception> update_indexes = (exception) => {
              // nothing was stored after an exception: the indexes stay as they are
              if (Indexes != null && exception == null)
                Indexes.UpdateAll (model);
              else
                Log.Warning (TAG, "Unable to update indexes.");
              callback(exception);
            };

            // Models that have errors or are not yet loaded never reach the store, and the
            // callback receives an exception that names the key.
            if (model.HasErrors) {
              update_indexes(new BsonObjectDatabaseException("Asked to store model with errors. key {0}", model.ObjectKey));
              return;
            }

            if (!model.IsLoaded) {
              update_indexes (new BsonObjectDatabaseException ("Asked to store model that hasn't been loaded yet. key {0}", model.ObjectKey));
              return;
            }

            var key = model.ObjectKey;
            try {
              using (var stream = new MemoryStream())
              using (var writer = new BinaryWriter (stream))
              using (var serializer = new ObjectModelSerializer ()) {
                  serializer.Serialize (model, writer);
                  // ToArray returns the whole written buffer regardless of Position.
                  stream.Position = 0;
                  // The store reports success per key. A failure becomes an exception that names
                  // the key k as given back by the store.
                  file_store.PutBytes (key, stream.ToArray (), delegate(object k, bool success) {
                      if (success)
                          update_indexes (null);
                      else
                          update_indexes (new BsonObjectDatabaseException ("Failed to store key {0}", k));
                  });
              }
            } catch (Exception ex) {
              // Exceptions raised while serializing or calling PutBytes are wrapped together with
              // the model's key.
              update_indexes(new BsonObjectDatabaseException (ex, "Failed to store key {0}", key));
            }
        }

        public void Insert(IEnumerable<ObjectModel> models, Action<Exception> callback)
        {
            if (models == null)
                throw new ArgumentNullException ("models");
            if (callback == null)
                throw new ArgumentNullException ("callback");
            // The callback runs once per model, so a caller that inserts three models gets three
            // calls.
            foreach (var model in models)
                Insert (model, callback);
        }

        public void Delete (ObjectKey key)
        {
          // When indexes are not loaded, only the stored blob is removed.
          file_store.Remove(key);
          if (Indexes != null)
            Indexes.RemoveAll (key);
        }
        
        public void DeleteAll ()
        {
          // RemoveAllIndexCaches is called only when indexes exist; otherwise only the store is
          // cleared.
          file_store.Clear();
          if (Indexes != null)
            Indexes.RemoveAllIndexCaches ();
        }
    }
}
