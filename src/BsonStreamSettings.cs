/*
 * Stores the settings dictionary as BSON in a stream that the subclass opens. Every read and write
 * holds a named mutex, so processes using this class take turns on the file. Loading falls back to
 * an empty dictionary flagged as a migration when the file is missing or unreadable. Saving
 * overwrites the whole file with a snapshot and only logs a failure.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

using Hyena;
using Hyena.Json;
using Hyena.Json.Bson;

using Selbevio.Data;

namespace Selbevio
{
    public abstract class BsonStreamSettings : Settings
    {
        private const string TAG = "BsonStreamSettings";

        protected abstract Stream OpenStream(FileMode mode, FileAccess access);
        /// <summary>
        /// Because the mutex is named, the operating system shares one instance among all processes
        /// that open it, so the lock spans processes and not just threads.
        /// </summary>
        private Mutex mutex = new Mutex(false, "Selbevio.BsonStreamSettings");

        public BsonStreamSettings()
        {
            InvalidateCache();
        }

        protected void MutexWait()
        {
            mutex.WaitOne();
        }

        protected void MutexRelease()
        {
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// A return inside the using still runs finally, so the mutex is released on success, on a
        /// missing file and on a parse error alike. Only the two failure paths reach the
        /// empty-dictionary fallback below.
        /// </summary>
        protected override void OnReloadFromDisk(out IDictionary<string, object> settings, out bool isMigration)
        {
            using(Log.DebugTimer(TAG, "OnLoad")) {
                MutexWait();

                try {
                    using(Stream stream = OpenStream(FileMode.Open, FileAccess.Read)) {
                        settings = new BsonObject<SelbevioBsonSerializer>(new BinaryReader(stream));
                        isMigration = false;
                        return;
                    }
                } catch(FileNotFoundException) {
                    // don't log exception, this happens on the first launch
                } catch(Exception e) {
                    Log.Error(TAG, e, "Unable to deserialize settings. Clearing all.");
                } finally {
                    MutexRelease();
                }

                settings = new Dictionary<string, object>();
                isMigration = true;
            }
        }

        protected override void OnSave()
        {
            using(Log.DebugTimer(TAG, "OnSave")) {
                MutexWait();

                try {
                    using(Stream stream = OpenStream(FileMode.Create, FileAccess.Write)) {
                        var bson = new SelbevioBsonSerializer();
                        bson.Serialize(Snapshot(), new BinaryWriter(stream));
                    }
                } catch(Exception e) {
                    Log.Error(TAG, e, "Unable to serialize settings.");
                } finally {
                    MutexRelease();
                }
            }
        }

    }
}
