/*
 * Keeps one shared model object per ObjectKey in a map of weak references, so unused models can be
 * collected while live ones are reused. Load(JsonObject) and the GetInstance overloads all reach
 * the three-argument GetInstance, which either merges new JSON into the cached object or builds a
 * new one by reflection from the ObjectType's CLR type and registers it. ObjectCreated reports
 * each object that method returns, and LoadFailed raises ObjectCreationFailed for keys that could
 * not be loaded.
 */
using System;
using System.Collections.Generic;
using Hyena;
using Hyena.Json;
using Selbevio.Net;
using Selbevio.Local;
using Selbevio.Data.Updates;

namespace Selbevio.Data.Models
{
    public static partial class ModelFactory
    {
        private const string TAG = "ModelFactory";

        public static event Action<ObjectModel> ObjectCreated;
        public static event Action<ObjectKey> ObjectCreationFailed;

        /// <summary>
        /// Locked on itself; dead entries stay until their key is registered again or the map is
        /// cleared.
        /// </summary>
        private static Dictionary<ObjectKey, WeakReference> weak_ref_map = new Dictionary<ObjectKey, WeakReference> ();
        private static Dictionary<ObjectKey, object> strong_ref_map = new Dictionary<ObjectKey, object> ();

        private static SelbevioService Service {
            get { return Session.WebService; }
        }

        public static ListModel<T> Load<T> (IEnumerable<ObjectKey> keys) where T : ObjectModel
        {
            return Session.ObjectModels.Get<T> (keys, ObjectModelLoadBehavior.OfflineThenOnline);
        }

        public static T Load<T> (TypedObjectKey typedKey) where T : ObjectModel
        {
            return Load<T> (typedKey.Type, typedKey.Key, null, null);
        }

        public static T Load<T> (TypedObjectKey typedKey, IEnumerable<string> extras, Action<T> callback)
                where T : ObjectModel
        {
            return Load<T> (typedKey.Type, typedKey.Key, extras, callback);
        }

        public static T Load<T> (TypedObjectKey typedKey, Action<T> callback) where T : ObjectModel
        {
            return Load<T> (typedKey.Type, typedKey.Key, null, callback);
        }

        public static T Load<T> (ObjectType type, ObjectKey key, Action<T> cb = null) where T : ObjectModel
        {
            return Load<T> (type, key, null, cb);
        }

        public static T Load<T> (JsonObject data) where T : ObjectModel
        {
            dynamic arg;
            dynamic key_arg;

            // Both "type" and "key" must be present; they arrive as dynamic values and are
            // converted to string first, then to ObjectType and ObjectKey.
            if (!data.TryGetValue ("type", out arg)) {
                throw new ArgumentException ("Object doesn't contain 'type' property");
            }
            if (!data.TryGetValue ("key", out key_arg)) {
                throw new ArgumentException ("Object doesn't contain 'key' property");
            }

            T result = GetInstance<T> ((ObjectType)(string)arg, (ObjectKey)(string)key_arg, data);
            // A null result only means the type has no CLR mapping; only a real object is marked
            // loaded.
            if (result != null) {
                result.IsLoaded = true;
            }
            return result;
        }

        public static T GetInstance<T> (ObjectKey key, JsonObject initialData = null) where T : ObjectModel
        {
            // The CLR type T is mapped back to an ObjectType, and an unmapped T is rejected before
            // any lookup.
            var type = ObjectType.FromRealType (typeof(T));
            if (type == null) {
                throw new ArgumentException (string.Format (
                    "Invalid CLR type '{0}': cannot be mapped to an Selbevio.Data.ObjectType", typeof(T)));
            }

            return GetInstance<T> (type, key, initialData);
        }

        public static T GetInstance<T> (TypedObjectKey typedKey, JsonObject initialData = null) where T : ObjectModel
        {
            return GetInstance<T> (typedKey.Type, typedKey.Key, initialData);
        }

        public static T GetInstance<T> (ObjectKey key) where T : ObjectModel
        {
            lock (weak_ref_map) {
                WeakReference weak;
                // A collected object counts as a miss, and so does a live object that is not a T,
                // because the as-cast yields null.
                if (weak_ref_map.TryGetValue (key, out weak) && weak != null && weak.IsAlive) {
                    return weak_ref_map [key].Target as T;
                }
            }

            return null;
        }

        public static T GetInstance<T> (ObjectType type, ObjectKey key, JsonObject initialData = null)
                where T : ObjectModel
        {
            var obj = GetInstance<T> (key);
            if (obj != null) {
                // On a hit, new JSON is merged into the existing object so every holder sees the
                // update.
                if (initialData != null) {
                    obj.IntegrateData (initialData);
                }
            } else {
                var realType = type.RealType;
                if (realType == null) {
                    return null;
                }

                // The JsonObject constructor is used when data was supplied, the ObjectKey
                // constructor otherwise.
                obj = initialData != null ? (T)Activator.CreateInstance (realType, initialData) :
                        (T)Activator.CreateInstance (realType, key);

                lock (weak_ref_map) {
                    // The indexer overwrites any earlier entry for the key, dead or not.
                    weak_ref_map [key] = new WeakReference (obj);
                }
            }

            // Raised for cache hits as well as new objects; the handler is copied to a local first
            // so a concurrent unsubscribe cannot null it between the check and the call.
            var oc = ObjectCreated;
            if (oc != null) {
                oc (obj);
            }

            return obj;
        }

        static void MyFunc<T> (SelbevioResult<T> response) where T : ObjectModel
        {

        }

        public static void LoadAdditionalExtras<T> (TypedObjectKey typedKey, IEnumerable<string> extras, Action<T> cb)
                where T : ObjectModel
        {
            // Only a model already in the cache can be extended; otherwise the callback receives
            // null and nothing is loaded.
            var result = GetInstance<T> (typedKey.Key);
            if (result == null) {
                Log.Error (TAG, "LoadAdditionalExtras called for model that hasn't been loaded yet");
                if (cb != null) {
                    cb (null);
                }
                return;
            }

            // IsLoaded is cleared before IsLoading is set, so observers see the model as loading
            // again while the extra fields arrive.
            result.IsLoaded = false;
            result.IsLoading = true;

            // The list starts with three fixed entries, among them "type" and "key", which
            // Load(JsonObject) requires, followed by the caller's extras; extras must not be null
            // because List.AddRange throws on null.
            var extras_list = new List<string> ();
            extras_list.Add ("-*");
            extras_list.Add ("type");
            extras_list.Add ("key");
            extras_list.AddRange (extras);
            Load<T> (typedKey, extras_list, response => {
                if (cb != null) {
                    cb (response);
                }
            });

            /* We're not re-adding the result to the strong ref map since we're already in there from the last load
             * Unless there wasn't an initial load, in which case were added at that point.
             */

        }

        public static void LoadFailed (ObjectKey key)
        {
            var lf = ObjectCreationFailed;
            if (lf != null) {
                lf (key);
            }
        }

        /// <summary>
        /// Snapshot taken under the lock; collected targets are skipped, so the list can be shorter
        /// than the map.
        /// </summary>
        public static List<ObjectModel> GetAllInstances ()
        {
            List<ObjectModel> objects;
            lock (weak_ref_map) {
                var weak_objects = weak_ref_map.Values;
                objects = new List<ObjectModel> (weak_objects.Count);
                foreach (var weak_ref in weak_objects) {
                    var model = weak_ref.Target as ObjectModel;
                    if (model != null) {
                        objects.Add (model);
                    }
                }
            }

            return objects;
        }

        public static void ClearCachedInstances ()
        {
            // Only forgets the cached references: objects still held elsewhere survive, but a
            // later lookup of the same key builds a new, separate instance.
            lock (weak_ref_map) {
                weak_ref_map.Clear ();
            }
        }
    }
}
