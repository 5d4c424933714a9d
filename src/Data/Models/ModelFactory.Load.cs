using System;
using System.Collections.Generic;

namespace Selbevio.Data.Models
{
    public static partial class ModelFactory
    {
        /// <summary>
        /// Returns at once the one live instance for the key (created empty if there is none yet) and fills it
        /// offline then online, as ObjectModelLoadBehavior.OfflineThenOnline does for lists: from the object
        /// database when it has the key (then refreshed in place by the service's "get" with the extras when the
        /// service is accessible, and the callback gets the instance after that), else from the service's "get". The
        /// callback gets the instance once loaded, or null (and ObjectCreationFailed is raised) when it could
        /// not be loaded; with the service not accessible an instance already loaded in memory counts as loaded.
        /// </summary>
        public static T Load<T> (ObjectType type, ObjectKey key, IEnumerable<string> extras, Action<T> callback)
                where T : ObjectModel
        {
            // Null only when the type code maps to no class; the failure is reported before
            // returning.
            var result = GetInstance<T> (type, key, null);
            if (result == null) {
                LoadFailed (key);
                if (callback != null) {
                    callback (null);
                }
                return null;
            }

            // Pins the instance so its weak cache entry stays alive and later lookups by key
            // return this same object.
            lock (strong_ref_map) {
                strong_ref_map [key] = result;
            }

            // On failure ObjectCreationFailed is raised first, and the callback then gets null
            // instead of the instance.
            Action<bool> done = success => {
                if (!success) {
                    LoadFailed (key);
                }
                if (callback != null) {
                    callback (success ? result : null);
                }
            };

            Action load_remote = () => {
                if (!Session.IsSelbevioServiceAccessible) {
                    // Without the service, success depends only on what is already in memory: a
                    // loaded instance with no errors.
                    done (result.IsLoaded && !result.HasErrors);
                    return;
                }
                Service.Get<T> (type, key, extras, response => done (response.Success));
            };

            if (Session.ObjectModels.HaveOffline (key)) {
                Session.ObjectModels.GetFromOffline (key, offline => {
                    // An offline entry of another model type is ignored, and the service is tried
                    // instead.
                    if (offline is T) {
                        // the online load replaces the lists that a caller would take at once: done after it
                        if (Session.IsSelbevioServiceAccessible) {
                            Service.Get<T> (type, key, extras, response => done (true));
                        } else {
                            done (true);
                        }
                    } else {
                        load_remote ();
                    }
                });
            } else {
                load_remote ();
            }

            return result;
        }
    }
}
