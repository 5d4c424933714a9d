/*
 * Records track playback events (play, time, pause, resume, skip, finish) as JSON objects in an
 * in-memory queue. When the service is reachable, it encrypts and uploads the queue in batches of
 * up to 30. It also saves the queue as BSON in file storage so events survive restarts.
 * StartedPlaying opens a transaction with a fresh id that the later per-track events share. The
 * events array is the lock taken around queue changes and the upload and save flags, and those
 * flags stop a second upload or save from starting while one is in flight. Saved events are read
 * back once, after storage is available and the session is authenticated, then appended to the
 * queue and uploaded.
 */
#define LOGGING

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using Hyena;
using Hyena.Json;
using Hyena.Json.Bson;

using Selbevio.Core.Extensions;
using Selbevio.Data;
using Selbevio.Local;
using Selbevio.Net;
using Selbevio.Net.Secret;

namespace Selbevio.Player
{
    public class UserEventLog
    {
        private const string TAG = "UserEventLog";

        /// <summary>
        /// Key in the "eventlog" storage under which the queue is stored as one document whose
        /// "events" member holds the array.
        /// </summary>
        private const string FILESTORE_EVENTLOG_KEY = "events";

        /// <summary>
        /// JSON member names written into each event object and into the stored container.
        /// </summary>
        private const string KEY_TID = "tid";
        private const string KEY_EVENTTYPE = "type";
        private const string KEY_EVENTS = "events";
        private const string KEY_KEY = "key";
        private const string KEY_SOURCEKEY = "sourceKey";
        private const string KEY_TETHERED = "tethered";
        private const string KEY_TIMESTAMP = "timestamp";
        private const string KEY_PLAYTIME = "playTime";
        private const string KEY_DEVICE = "device";
        
        /// <summary>
        /// Maximum number of events sent per upload request; longer queues go out in successive
        /// batches started from OnUploadComplete.
        /// </summary>
        private const int UPLOAD_BATCH_SIZE = 30;

        /// <summary>
        /// Pending events in arrival order; new events are only ever appended at the end, which
        /// OnUploadComplete relies on when it removes sent events from the front.
        /// </summary>
        private JsonArray events;
        /// <summary>
        /// Transaction id of the current play, set by StartedPlaying and stamped into every later
        /// event; while it is null, per-track events are rejected.
        /// </summary>
        private string current_transaction_id;
        /// <summary>
        /// Track the current transaction belongs to; events naming any other track are dropped.
        /// </summary>
        private Track current_track;
        /// <summary>
        /// True when the queue holds changes not yet written to storage; PersistEvents does nothing
        /// while it is false.
        /// </summary>
        private volatile bool has_new_events;
        private volatile bool uploading;
        /// <summary>
        /// Index of the last queued event included in the in-flight upload, or -1 when none; on
        /// success, events 0 through this index are removed.
        /// </summary>
        private int uploading_index;
        private FileStorage filestore;
        /// <summary>
        /// Set once loading has started, so stored events are read at most once; PersistEvents
        /// refuses to save until this is set, so a save cannot replace the file before its contents
        /// were read back.
        /// </summary>
        private bool loaded_persisted_events;
        private bool persisting;

        /// <summary>
        /// Event kinds; the MappedValue strings are what goes into the "type" member of each event.
        /// </summary>
        enum EventType
        {
            [MappedValue("play")]
            Play,
            [MappedValue("time")]
            Time,
            [MappedValue("pause")]
            Pause,
            [MappedValue("resume")]
            Resume,
            [MappedValue("skip")]
            Skip,
            [MappedValue("finish")]
            Finish
        }

        /// <summary>
        /// The storage handler is also run directly when storage is already available, because no
        /// StateChanged event would then arrive to trigger the first load.
        /// </summary>
        public UserEventLog()
        {
            this.events = new JsonArray();

            Session.ConnectionStatusChanged += OnConnectionStatusChanged;

            this.filestore = FileStorage.GetStorage("eventlog");
            this.filestore.StateChanged += OnFileStoreStateChanged;

            if (this.filestore.IsAvailable) {
                this.OnFileStoreStateChanged(this.filestore, EventArgs.Empty);
            }
        }

        private void OnConnectionStatusChanged(object sender, ConnectionStatusArgs e)
        {
            // Reacts only to the change from service unreachable to reachable, flushing events
            // that were queued while offline.
            if ((e.PreviousStatus & ConnectionStatus.SelbevioServiceAccessible) == 0 &&
                (e.CurrentStatus & ConnectionStatus.SelbevioServiceAccessible) != 0)
            {
                lock (this.events)
                {
                    if (this.events.Count > 0 && !this.uploading) {
                        this.UploadEvents();
                    }
                }
            }
        }
        
        private void OnFileStoreStateChanged(object sender, EventArgs e)
        {
            // LoadPersistedEvents checks the loaded flag, availability and authentication again
            // itself, so calling it more often than needed here does no harm.
            if ((!this.loaded_persisted_events && this.filestore.IsAvailable) || Session.IsAuthenticated) {
                this.LoadPersistedEvents();
            }
        }

        private void LoadPersistedEvents()
        {
            // Without an authenticated session nothing is loaded yet; a later storage state change
            // retries.
            if (this.loaded_persisted_events || !filestore.IsAvailable || !Session.IsAuthenticated) {
                return;
            }

            // Both flags are set before the work item is queued, so a repeat call returns early
            // and PersistEvents refuses to save while the read runs in the background.
            this.loaded_persisted_events = true;
            this.persisting = true;

            Log.Info(TAG, "Loading from storage");

            ThreadPool.QueueUserWorkItem(LoadPersistedEventsInBackground);
        }

        private void LoadPersistedEventsInBackground(object state)
        {
            try {
                // A missing file means there is nothing to restore; clearing persisting lets
                // saving begin.
                if (!this.filestore.Has(FILESTORE_EVENTLOG_KEY)) {
                    Log.Info(TAG, "No existing events file");
                    lock (this.events) {
                        this.persisting = false;
                    }
                    return;
                }

                this.filestore.GetReadOnlyStream(FILESTORE_EVENTLOG_KEY,
                    (object key, Stream stream) => {
                        try {
                            JsonArray persisted_events;
                            using (stream)
                            using (var reader = new BinaryReader(stream))
                            using (new SelbevioBsonSerializer()) {
                                // The stored container is a BSON document, and only its "events"
                                // array is taken from it.
                                persisted_events = (JsonArray)new BsonObject<BsonSerializer>(reader)[KEY_EVENTS];
                            }

                            if (persisted_events != null && persisted_events.Count > 0) {
                                Log.Info(TAG, "Loaded {0} old events", persisted_events.Count);
                                lock (this.events) {
                                    // Restored events are appended after any events queued since
                                    // startup, so they are uploaded after those.
                                    this.events.AddRange(persisted_events);
                                    // Marks the queue dirty so the merged list is written back on
                                    // the next save.
                                    this.has_new_events = true;
                                    this.persisting = false;

                                    // The upload is handed to the main thread, where the service
                                    // check and UploadEvents run.
                                    ThreadAssist.ProxyToMain(() => {
                                        if (Session.IsSelbevioServiceAccessible) {
                                            this.UploadEvents();
                                        }
                                    });
                                }
                            } else {
                                lock (this.events) {
                                    this.persisting = false;
                                }
                            }

                            Log.Info(TAG, "Finished loading events");
                        } catch (Exception ex) {
                            Log.Error(TAG, ex, "Failed to persist events");
                            // Every exit path clears persisting; otherwise PersistEvents would
                            // turn down all later saves.
                            lock (this.events) {
                                this.persisting = false;
                            }
                        }
                    });
            } catch (Exception ex) {
                Log.Error(TAG, ex, "Failed to load events");
                lock (this.events) {
                    this.persisting = false;
                }
            }
        }

        private void PersistEvents() 
        {
            // Saving before the stored events are loaded would write a file that lacks them, so it
            // is refused.
            if (!this.loaded_persisted_events || !this.filestore.IsAvailable) {
                Log.Warning(TAG, "Can't persist events right now");
                return;
            }

            lock (this.events) {
                if (!this.has_new_events) {
                    Log.Info(TAG, "No new events to persist");
                    return;
                } else if (this.persisting) {
                    Log.Warning(TAG, "Already persisting. Ignoring request.");
                    return;
                }
                // persisting is set under the lock before queuing, so concurrent callers see it
                // and return.
                this.persisting = true;
                ThreadPool.QueueUserWorkItem(PersistEventsInBackground);
            }
        }

        private void PersistEventsInBackground(object state)
        {
            try {
                var container = new JsonObject();
                
                // The queue is copied under the lock, so the background write serializes a
                // snapshot while new events keep arriving.
                lock (this.events) {
                    var events_clone = new JsonArray();
                    events_clone.AddRange(this.events);
                    container[KEY_EVENTS] = events_clone;
                }

                this.filestore.GetReadWriteStream(FILESTORE_EVENTLOG_KEY,
                    (object key, Stream stream) => {
                        try {
                            using (stream)
                            using (var writer = new BinaryWriter(stream))
                            using (var serializer = new SelbevioBsonSerializer()) {
                                serializer.Serialize(container, writer);
                            }
                            
                            lock (this.events) {
                                // After the snapshot is written, later PersistEvents calls skip
                                // until a new event sets has_new_events again.
                                this.has_new_events = false;
                                this.persisting = false;
                            }
                            Log.Info(TAG, "Finished persisting events");
                        } catch (Exception ex) {
                            Log.Error(TAG, ex, "Failed to persist events");
                            lock (this.events) {
                                this.persisting = false;
                            }
                        }
                    });
            } catch (Exception ex) {
                this.persisting = false;
                Log.Error(TAG, ex, "Failed to persist events");
            }
        }

        private void UploadEvents()
        {
            lock (this.events) {
                // Only one upload is in flight at a time; OnUploadComplete clears the flag and
                // starts the next batch.
                if (this.uploading) {
                    Log.Warning(TAG, "Already uploading");
                    return;
                } else if (!Session.IsSelbevioServiceAccessible) {
                    Log.Error(TAG, "Selbevio service is not accessible, shouldn't be uploading");
                    return;
                }

                if (this.events.Count > 0) {
                    try {
                        this.uploading = true;

                        // Limit the events being uploaded to UPLOAD_BATCH_SIZE.
                        JsonArray events_to_upload = null;
                        if (this.events.Count > UPLOAD_BATCH_SIZE) {
                            // Example: with 45 queued events, the first 30 are sent and
                            // uploading_index is 29; on success events 0 to 29 are removed and the
                            // remaining 15 go in the next call.
                            this.uploading_index = UPLOAD_BATCH_SIZE - 1;
                            events_to_upload = new JsonArray();
                            for (int i = 0; i < UPLOAD_BATCH_SIZE; i++) {
                                events_to_upload.Add(this.events[i]);
                            }
                        } else {
                            this.uploading_index = this.events.Count - 1;
                            // For 30 or fewer events the live queue itself is sent; it is turned
                            // into a string right here, still under the lock.
                            events_to_upload = this.events;
                        }
                        
                        Log.Info(TAG, "Uploading {0} events", events_to_upload.Count);
                        var serialized_events = events_to_upload.ToString();
                        // The JSON text is encrypted as UTF-8 bytes with the session's user key;
                        // the reply arrives in OnUploadComplete.
                        var ciphered = CryptoHelper.Encrypt(Session.UserKey, Encoding.UTF8.GetBytes(serialized_events));
                        Session.WebService.UploadEvents(this.OnUploadComplete, ciphered);
                    } catch (Exception ex) {
                        // If building or sending the request throws, the events stay queued and
                        // uploading is reset so a later trigger can retry.
                        this.uploading = false;
                        Log.Error(TAG, ex, "Exception trying to upload events");
                    }
                }
            }
        }

        private void OnUploadComplete(SelbevioResult<bool> response)
        {
            lock (this.events) {
                this.uploading = false;

                // An upload counts as done only when the call succeeded and its result is true.
                if (response.Success && response.Result) {
                    Log.Info(TAG, "Events submitted");
                    if (this.uploading_index > -1) {
                        // If the sent events were the whole queue, it is cleared; otherwise the
                        // sent prefix is removed by count.
                        if (this.uploading_index == this.events.Count - 1) {
                            // uploaded up to the last event, clear the list
                            this.events.Clear();
                        } else if (this.uploading_index < this.events.Count) {
                            for (int i = 0; i <= this.uploading_index; i++) {
                                // Example: uploading_index 29 with 40 queued events removes the 30
                                // sent, leaving the 10 that were held back or added meanwhile.
                                this.events.RemoveAt(0);
                            }
                        } else {
                            Log.Warning(TAG, "Unexpected uploading index {0}", this.uploading_index);
                        }

                        // -1 marks that no upload is in flight.
                        this.uploading_index = -1;

                        // there are still events in queue - re-upload
                        if (this.events.Count > 0) {
                            // UploadEvents takes the same lock again, which is allowed because
                            // Monitor locks are reentrant on the same thread.
                            this.UploadEvents();
                        } else {
                            // all uploaded, update persisted store (which may still hold the uploaded events)
                            this.has_new_events = true;
                            this.PersistEvents();
                        }
                    }
                } else {
                    // On failure nothing is removed; the queue is saved (if it has unsaved
                    // changes) and waits for the next reconnect or new event to retry.
                    Log.Error(TAG, "Failed to submit events");
                    this.uploading_index = -1;
                    this.PersistEvents();
                }
            }
        }

        private string CreateTransactionId()
        {
            // Needs a logged-in user with a ready session; the exception reaches StartedPlaying,
            // which logs it and enqueues no play event.
            if (Session.CurrentUser == null || Session.CurrentSessionStatus != SessionStatus.Ready) {
                throw new InvalidOperationException("Cannot send events for an invalid user");
            }

            // The id is an MD5 hash of the user's object key, the device id and a new GUID, so the
            // GUID makes each play's id different.
            return MD5Core.GetHashString(
                String.Format("{0}{1}{2}",
                    Session.CurrentUser.ObjectKey,
                    Session.DeviceId,
                    Guid.NewGuid()));
        }

        private void EnqueueEventForTrack(Track track, EventType eventType, TimeSpan? playTime = null, JsonObject eventData = null)
        {
            try {
                // Events arriving before any StartedPlaying, or for a track other than the one
                // started last, are logged and dropped.
                if (this.current_transaction_id == null) {
                    Log.Error(TAG, "EnqueueEventForTrack called with no transaction in progress");
                    return;
                } else if (this.current_track != track) {
                    Log.Error(TAG, "EnqueueEventForTrack called with unexpected track: {0}", track.ObjectKey);
                    return;
                }

                EnqueueEvent(eventType, playTime, eventData);
            } catch (Exception ex) {
                Log.Error(TAG, ex, "EnqueueEventForTrack: track={0}, eventType={1}", track.ObjectKey, eventType);
            }
        }

        private void EnqueueEvent(EventType eventType, TimeSpan? playTime = null, JsonObject eventData = null)
        {
            if (eventData == null)
                eventData = new JsonObject();
            // The common fields are written onto the caller's object, replacing any type, tid or
            // timestamp it already had.
            eventData[KEY_EVENTTYPE] = eventType.ToMappedValue();
            eventData[KEY_TID] = this.current_transaction_id;
            // The timestamp is taken from UTC now as seconds since the epoch.
            eventData[KEY_TIMESTAMP] = DateTime.UtcNow.ToSecondsSinceEpoch();
            if (playTime.HasValue && playTime != null) {
                // Play time is rounded to whole seconds, e.g. 92.6 s is sent as 93.
                eventData[KEY_PLAYTIME] = (int)Math.Round(playTime.Value.TotalSeconds);
            }

            Log.Info(TAG, "EnqueueEvent " + eventData.ToString());
            lock (this.events) {
                this.has_new_events = true;
                this.events.Add(eventData);
                if (!Session.IsSelbevioServiceAccessible) {
                    // events are being enqueued and we are definitely not connected
                    // to the selbevio service. persist the event, and we'll upload it
                    // in bulk when we get connected again. just skip the play
                    // event because the player doesn't start sooner than GetSongUrl
                    // anyway which won't work.
                    try {
                        // While offline, only Time events trigger a save; other events stay in
                        // memory until a later save or reconnect.
                        if (eventType == EventType.Time) {
                            this.PersistEvents();
                        }
                    } catch (Exception ex) {
                        Log.Error(TAG, ex, "Could not persist on EnqueueEvent");
                    }
                } else if (!this.uploading) {
                    this.UploadEvents();
                }
            }
        }

        public void StartedPlaying(Track track, bool isOfflineStreamable, ObjectKey fromSource = default(ObjectKey))
        {
            try {
                // Each play starts a new transaction, and later pause, resume, skip, time and
                // finish events must name this same track.
                this.current_transaction_id = CreateTransactionId();
                this.current_track = track;
                
                JsonObject event_data = new JsonObject() {
                    {KEY_DEVICE, (int)Session.DeviceType},
                    {KEY_KEY, track.ObjectKey.ToString()}
                };
                if (isOfflineStreamable) {
                    event_data[KEY_TETHERED] = true;
                }
                // The source key is sent only when one was given and it differs from the track's
                // own key.
                if (fromSource != default(ObjectKey)) {
                    if (fromSource != track.ObjectKey) {
                        event_data[KEY_SOURCEKEY] = fromSource.ToString();
                    }
                }

                EnqueueEvent(EventType.Play, null, event_data);
            } catch (Exception ex) {
                Log.Error(TAG, ex, "StartedPlaying");
            }
        }
        
        /// <summary>
        /// These per-track calls pass the play time where given and are dropped unless the track
        /// matches the one passed to StartedPlaying.
        /// </summary>
        public void PlayedPastTime(Track track, TimeSpan playTime)
        {
            EnqueueEventForTrack(track, EventType.Time, playTime);
        }

        public void FinishedPlaying(Track track)
        {
            EnqueueEventForTrack(track, EventType.Finish);
        }

        public void SkippedTrack(Track track, TimeSpan playTime)
        {
            EnqueueEventForTrack(track, EventType.Skip, playTime);
        }

        public void PausedTrack(Track track, TimeSpan playTime)
        {
            EnqueueEventForTrack(track, EventType.Pause, playTime);
        }

        public void ResumedTrack(Track track, TimeSpan playTime)
        {
            EnqueueEventForTrack(track, EventType.Resume, playTime);
        }
    }
}
