using System;
using System.Collections.Generic;
using System.Linq;

using Selbevio.Data;
using System.IO;
using Hyena;

namespace Selbevio.Local
{
    /// <summary>
    /// Offline sync.
    /// </summary>
    public class OfflineSync
    {
        /// <summary>
        /// Ties the audio store, the coordinator and the monitor together, and starts sync checks
        /// when the session, the connection or the collection changes.
        /// </summary>
        private const string TAG = "OfflineStore";

        /// <summary>
        /// Initializes a new instance of the <see cref="OfflineSync"/> class.
        /// </summary>
        public OfflineSync () : this (new OfflineAudio ())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OfflineSync"/> class.
        /// </summary>
        /// <param name="audio">Audio.</param>
        public OfflineSync (OfflineAudio audio)
        {
            Audio = audio;
            // The coordinator subscribes to the audio store's events in its constructor, so Audio
            // must be set before this line.
            Coordinator = new OfflineSyncCoordinator (Session.ObjectModels, Audio, Session.Images);
            // The monitor compares server state against the keys GetSyncedKeys reports.
            Monitor = new OfflineSyncMonitor (GetSyncedKeys);

            Monitor.SyncStateChanged += OnSyncMonitorCallback;

            Coordinator.SyncStateChanged += OnSyncCoordinatorStateChanged;

            Session.SessionStatusChanged += OnSessionStatusChanged;
            Session.ConnectionStatusChanged += OnConnectionStatusChanged;
        }

        /// <summary>
        /// Gets or sets the audio.
        /// </summary>
        /// <value>The audio.</value>
        internal OfflineAudio Audio {
            get;
            set;
        }

        /// <summary>
        /// Gets the coordinator.
        /// </summary>
        /// <value>The coordinator.</value>
        public OfflineSyncCoordinator Coordinator {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the monitor.
        /// </summary>
        /// <value>The monitor.</value>
        private OfflineSyncMonitor Monitor {
            get;
            set;
        }

        /// <summary>
        /// Checks we have a synced track that matches.
        /// </summary>
        /// <param name="trackKey">Track Key.</param>
        public bool CanStreamTrack (ObjectKey trackKey)
        {
            return Audio.CanStreamTrack (trackKey);
        }

        /// <summary>
        /// Get a stream for the track if synced.
        /// </summary>
        /// <param name="trackKey">Track key</param>
        /// <param name="callback">Callback.</param>
        public void GetStreamForTrack (ObjectKey trackKey, Action<Stream, int> callback)
        {
            Audio.GetStreamForTrack (trackKey, callback);
        }

        /// <summary>
        /// Determines whether this instance can be played offline the specified source.
        /// </summary>
        /// <returns><c>true</c> if this instance can be played offline the specified source; otherwise, <c>false</c>.</returns>
        /// <param name="source">Source.</param>
        public bool CanPlayOffline (Source source)
        {
            // A null source is never playable offline.
            if (source == null) {
                Log.Warning (TAG, "CanPlayOffline called with null source");
            } else {
                // The ArtistFromCollection branch comes before the Artist branch, so it is tested
                // first for any source that is both.
                if (source is Track) {
                    // Returns if the track is synced
                    return CanStreamTrack (source.ObjectKey);
                } else if (Session.ObjectModels.OfflineAvailable && source is ArtistFromCollection) {
                    // Artist in collection can only be played if synced
                    return Session.ObjectModels.Offline.Queries.HaveSyncedArtist (source.ObjectKey);
                } else if (Session.ObjectModels.OfflineAvailable && source is Artist) {
                    // Albums and Artists in (possible) search results. Check for a link
                    // to a collectionartist, and if so is it in the offline cache
                    ObjectKey? key = Session.ObjectModels.Offline.Queries.GetCollectionArtistKeyForKey (source.ObjectKey);
                    // A search artist with no link to a collection artist falls through to false.
                    if (key != null) {
                        return Session.ObjectModels.Offline.Queries.HaveSyncedArtist (key.Value);
                    }
                } else if (source.TrackKeys != null && source.TrackKeys.Length > 0) {
                    // The source is playable as soon as any one of its tracks is stored.
                    return source.TrackKeys.Any (CanStreamTrack);
                } else {
                    Log.Warning (TAG, "CanPlayOffline called with a model {0} but no track keys found", source.ObjectKey);
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the last time a sync occurred
        /// </summary>
        /// <value>DateTime of last sync</value>
        public DateTime LastSyncTime {
            get {
                return Monitor.LastSyncTime;
            }
        }

        /// <summary>
        /// Call to manually check whether sync is necessary can check state for changes.
        ///
        /// Will Synchronously do DB checks on the calling thread
        /// Will possibly Async Network requests on a threadpool thread
        /// </summary>
        /// <param name="completeCallback">Callback to execute after sync check is complete</param>
        public void CheckSyncNeeded (Action<bool> completeCallback = null)
        {
            // Every condition must hold. Otherwise the callback gets false at once and no check
            // runs.
            if (Session.IsAuthenticated && Session.IsSelbevioServiceAccessible && Audio.IsReady && Coordinator.State != OfflineSyncCoordinator.SyncState.Unavailable) {
                Monitor.Check (completeCallback);
            } else {
                Log.Warning (TAG, "Asked to run sync check, but not ready yet");
                if (completeCallback != null) {
                    completeCallback (false);
                }
            }
        }

        protected virtual OfflineAudio CreateAudioStore ()
        {
            return new OfflineAudio ();
        }

        #region event handlers
        /// <summary>
        /// Moving from Unavailable to Idle means sync just became possible, so a check runs. Moving
        /// from Syncing to Idle ends a pass, and the server timestamp the monitor saw is recorded.
        /// </summary>
        protected virtual void OnSyncCoordinatorStateChanged (OfflineSyncCoordinator.SyncState oldstate, OfflineSyncCoordinator.SyncState newstate)
        {
            if (oldstate == OfflineSyncCoordinator.SyncState.Unavailable && newstate == OfflineSyncCoordinator.SyncState.Idle) {
                CheckSyncNeeded ();
            } else if (oldstate == OfflineSyncCoordinator.SyncState.Syncing && newstate == OfflineSyncCoordinator.SyncState.Idle) {
                Log.Info (TAG, "Finished syncing. Logging last sync time");
                Session.LastSyncTimestamp = Monitor.LastSyncServerTimestamp;
            }
        }

        /// <summary>
        /// Pending keys plus keys already playable offline, so the monitor compares the server
        /// against everything this client holds or intends to hold.
        /// </summary>
        void GetSyncedKeys (Action<IEnumerable<ObjectKey>> callback)
        {
            HashSet<ObjectKey> synced_keys = new HashSet<ObjectKey> (Coordinator.AllKeysToSync);
            synced_keys.UnionWith (Session.ObjectModels.Offline.Queries.GetOfflinePlayableKeys ());
            callback (synced_keys);
        }

        /// <summary>
        /// Each call runs UpdateState on its own. Added goes last, so a key listed in both removed
        /// and added ends up queued again.
        /// </summary>
        void OnSyncMonitorCallback (IEnumerable<ObjectKey> added, IEnumerable<ObjectKey> removed, IEnumerable<ObjectKey> changed)
        {
            Coordinator.Changed (changed);
            Coordinator.Remove (removed);
            Coordinator.Add (added);
        }

		void OnConnectionStatusChanged (object sender, Net.Secret.ConnectionStatusArgs e)
        {
            // Reacts only to the transition from not accessible to accessible, not to every status
            // change.
            if ((e.PreviousStatus & Net.Secret.ConnectionStatus.SelbevioServiceAccessible) == 0 &&
                (e.CurrentStatus & Net.Secret.ConnectionStatus.SelbevioServiceAccessible) != 0) {
                // Did transition to connected

                if (Audio.IsReady && Coordinator.State != OfflineSyncCoordinator.SyncState.Unavailable) {
                    Log.Info (TAG, "Just went online. Checking if sync needed.");
                    CheckSyncNeeded ();
                }
                
                UpdateCollectionChangedListener ();
            }
        }

        void OnSessionStatusChanged (object sender, Net.Secret.SessionStatusArgs e)
        {
            UpdateCollectionChangedListener ();
        }

        /// <summary>
        /// Removing before adding means repeated calls leave exactly one subscription; removing a
        /// handler that isn't attached does nothing.
        /// </summary>
        void UpdateCollectionChangedListener ()
        {
            if (Session.CurrentSessionStatus == Net.Secret.SessionStatus.Ready &&
                Session.IsAuthenticated && Session.IsSelbevioServiceAccessible) {
                Session.CurrentUser.Collection.CollectionChanged -= OnCollectionChanged;
                Session.CurrentUser.Collection.CollectionChanged += OnCollectionChanged;
            }
        }

        /// <summary>
        /// Either list may be null. The monitor check is deferred, and an immediate check also runs
        /// when sync is available.
        /// </summary>
        void OnCollectionChanged (object sender, CollectionEventArgs e)
        {
            if (e.NewOfflineKeys != null) {
                Coordinator.Add (e.NewOfflineKeys);
                Monitor.DeferCheck ();
            }

            if (e.RemovedOfflineKeys != null) {
                Coordinator.Remove (e.RemovedOfflineKeys);
                Monitor.DeferCheck ();
            }

            if (Audio.IsReady && Coordinator.State != OfflineSyncCoordinator.SyncState.Unavailable) {
                Log.Info (TAG, "Collection changed. Checking if sync needed.");
                CheckSyncNeeded ();
            }
        }
        #endregion
    }
}
