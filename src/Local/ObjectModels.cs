/*
 * Keeps object models in a local object database and fetches missing or fresh ones from the web
 * service in batches. Get builds a list model from the keys, starts an offline read for each
 * stored key, and counts keys as they finish. When the count reaches the list size, it either
 * finishes the list (service unreachable) or passes keys to the batching queue. The queue hands
 * key batches to OnProcessKeys, which stores the fetched instances offline. Database errors are
 * logged rather than thrown.
 */
#define LOGGING

using System;
using System.Collections.Generic;
using System.Linq;

using Selbevio.Data;
using Selbevio.Data.Models;

using Hyena;
using Hyena.Collections;

namespace Selbevio.Local {
public sealed class ObjectModels {
    const string TAG = "ObjectModels";

    /// <summary>
    /// Collects keys from GetRemote and passes them to OnProcessKeys in batches of the size set in
    /// the constructor.
    /// </summary>
    RandomProcessableQueue<ObjectKey> key_processing_queue;
    IObjectDatabase object_database;

    public ObjectModels (IObjectDatabase objectDatabase)
    {
        object_database = objectDatabase;
        key_processing_queue = new RandomProcessableQueue <ObjectKey> (OnProcessKeys) { BatchSize = 50 };
    }

    /// <summary>
    /// Subscriptions go to the database held by Session.ObjectModels.Offline, not to the database
    /// passed to this constructor.
    /// </summary>
    public event EventHandler OfflineStateChanged {
        add { Session.ObjectModels.Offline.OfflineStateChanged += value; }
        remove { Session.ObjectModels.Offline.OfflineStateChanged -= value; }
    }

    public IObjectDatabase Offline {
        get { return object_database; }
    }

    public bool OfflineAvailable {
        get { return object_database.IsOfflineAvailable; }
    }

    public void RemoveAllData ()
    {
        object_database.DeleteAll ();
    }

    /// <summary>
    /// Blocks the calling thread until the SelectAllKeys callback sets the event. On error it logs
    /// the exception and still returns whatever keys the callback supplied, which may be null.
    /// </summary>
    public IEnumerable<ObjectKey> GetOfflineKeys ()
    {
        IEnumerable<ObjectKey> out_keys = null;
        Exception out_exception = null;

        var wait = new System.Threading.ManualResetEvent (false);

        object_database.SelectAllKeys ((keys, exception) => {
            out_keys = keys;
            out_exception = exception;
            wait.Set ();
        });

        wait.WaitOne ();

        if (out_exception != null) {
            Log.Error (TAG, out_exception, "ObjectDatabase.SelectAllKeys threw an exception");
        }

        return out_keys;
    }

    /// <summary>
    /// The callback runs even when Select reports an exception, and receives whatever model the
    /// database passed with it.
    /// </summary>
    public void GetFromOffline (ObjectKey key, Action<ObjectModel> callback)
    {
        if (callback == null) {
            throw new ArgumentNullException ("callback");
        }

        object_database.Select (key, (model, exception) => {
            if (exception != null) {
                Log.Error (TAG, exception, "ObjectDatabase.Select({0}) threw an exception", key);
            }

            callback (model);
        });
    }

    /// <summary>
    /// Does not wait for the insert; a failure is only logged.
    /// </summary>
    public void StoreOffline (ObjectModel model)
    {
        if (model == null) {
            throw new ArgumentNullException ("model");
        }

        object_database.Insert (model, (exception) => {
            if (exception != null) {
                Log.Error (TAG, exception, "ObjectDatabase.Insert({0}) threw an exception", model.ObjectKey);
            }
        });
    }

    public void RemoveOffline (ObjectKey key)
    {
        try {
            object_database.Delete (key);
        } catch (Exception e) {
            Log.Error (TAG, e, "ObjectDatabase.Delete({0}) threw an exception", key);
        }
    }

    /// <summary>
    /// Returns false when Exists throws, so a database failure looks the same as a missing key.
    /// </summary>
    public bool HaveOffline (ObjectKey key)
    {
        bool have = false;

        try {
            have = object_database.Exists (key);
        } catch (Exception e) {
            Log.Error (TAG, e, "ObjectDatabase.Exists({0}) threw an exception", key);
        }

        return have;
    }

    /// <summary>
    /// Example with three keys where only the second is stored offline: the first and third keys
    /// raise the count right away, and the stored key raises it once its offline read returns. The
    /// count then equals 3, so only that last call of load_remote goes on to the service check.
    /// </summary>
    public ListModel<T> Get<T> (IEnumerable<ObjectKey> keys, ObjectModelLoadBehavior behavior = ObjectModelLoadBehavior.OfflineThenOnline) where T : ObjectModel
    {
        var model = new ListModel<T> (keys);
        if (model.Count == 0) {
            model.DoneLoading (true);
            return model;
        }

        int processed_count = 0;

        Action load_remote = () => {
            // Calls made before every key is counted return here, so the remote step runs once,
            // after the last key.
            if (processed_count < model.Count) {
                return;
            }

            if (!Session.IsSelbevioServiceAccessible) {
                // With the service unreachable, the list is marked done with a flag that is true
                // only if some key exists offline.
                bool any_present = keys.Any (key => HaveOffline (key));
                model.DoneLoading (any_present);
                return;
            }

            if (behavior == ObjectModelLoadBehavior.OfflineOnlyOnlineIfNeeded) {
                // Only keys whose list entry is still null are fetched. The other behaviors fetch
                // every key again.
                GetRemote (model.Keys.Where (key => model[key] == null));
            } else {
                GetRemote (model.Keys.Select (key => key));
            }
        };

        foreach (var key in keys) {
            // OnlineOnly and unstored keys skip the offline read. For stored keys, the model read
            // here is not used; the read only delays counting.
            if (behavior == ObjectModelLoadBehavior.OnlineOnly || !HaveOffline (key)) {
                processed_count++;
                load_remote ();
            } else {
                GetFromOffline (key, o => {
                    processed_count++;
                    load_remote ();
                });
            }
        }

        return model;
    }

    public void GetRemote<T> (ListModel<T> model) where T : ObjectModel
    {
        // With the service unreachable, the list is marked done with true and nothing is fetched.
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

    /// <summary>
    /// Asks the service for all detailed fields, comma-joined, for the batch. On success it reads
    /// each model back from the ModelFactory cache by key, not from the result, and stores it
    /// offline. finishedCallback runs whether or not the request succeeded.
    /// </summary>
    void OnProcessKeys (IEnumerable<ObjectKey> itemsToProcess, Action finishedCallback)
    {
        var fields = ObjectModelReflection.GetAllDetailedSelbevioFields ().Join (",");
        Session.WebService.Get<ObjectModel> (itemsToProcess, fields, result => {
            if (result.Success) {
                foreach (var key in itemsToProcess) {
                    var model = ModelFactory.GetInstance<ObjectModel> (key);
                    if (model != null) {
                        StoreOffline (model);
                    } else {
                        Log.Error (TAG, "Unable to store {0}. No instance in the modelfactory cache.", key);
                    }
                }
            } else {
                Log.Warning (TAG, "Failed to load models");
            }

            finishedCallback ();
        });
    }

    /// <summary>
    /// Lookup order: the ModelFactory cache (only when allowCached), then the offline database,
    /// then the web service if reachable; otherwise null. A service result of another type also
    /// yields null.
    /// </summary>
    public void GetSource<T> (ObjectKey key, Action<T> callback, bool allowCached = false) where T : Source
    {
        if (allowCached) {
            var cached = ModelFactory.GetInstance<T> (key);
            if (cached != null) {
                callback (cached);
                return;
            }
        }

        GetFromOffline (key, offline_model => {
            var source = offline_model as T;
            if (source != null) {
                callback (source);
            } else if (Session.IsSelbevioServiceAccessible) {
                Session.WebService.GetSource (key, result => {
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

    public void LegacyUpdateIndexes (ObjectModel model)
    {
        // Does nothing unless the database is a BsonObjectDatabase with non-null Indexes.
        var database = object_database as Local.Bson.BsonObjectDatabase;
        if (database != null && database.Indexes != null) {
            database.Indexes.UpdateAll (model);
        }
    }
}
}
