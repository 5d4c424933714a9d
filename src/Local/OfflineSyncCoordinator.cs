using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Hyena;
using Selbevio.Data;
using Selbevio.Data.Models;

namespace Selbevio.Local
{
    // This loads track metadata, prepares images, and coordinates downloading of audio data for offline listening.
    // Some terms and typical flow:
    // - An "Object" is any atom in the Selbevio API: albums, tracks, artists, etc. They can be offline-only, like recently listened-to items
    // - A "Source" is an Object of a given list of Tracks, such as an album or playlist
    // - A "Track" is an Object that can actually be played.  Artists usually aren't valid for playback, but may show up in lists of
    //   content that we want to make available for offline. (example: "You and Your Friends")
    // - This class usually operates on Keys that identify Objects.  We use key objects instead of full object models as a memory preservation technique.
    // - We keep an initial list of keys to sync
    // 1) We need metadata for all the keys we hope to sync.  The first step is to download all the metadata for all our keys, in batches.
    // The Queries class sometimes returns tracks without album metadata or albums without track metadata. That's usually not a problem, except
    // when one source contains them both. For instance, search results might include an album and a track from a different album. If the track
    // is selected to be synced, we don't want it to download into the list of sources twice, once for it's own album, then a second time for the
    // album in search results.
    // We quickly cross-reference newly discovered keys to other known keys.
    // For instance, if the DB returns an album-less track and that's set to download, we hold onto it and hope that later we'll find it's album.
    // If we find it, we attach the track to the album in it's source, remove it from the source it was originally referred by, and make that source
    // sync.
    // 2) For each source, we first cache its album covers, etc.
    // 3) Then we sync the audio for the tracks of that source.  This takes a while...
    // 4) After each source is finished downloading all its tracks, we move onto the next, recaching images at that time.  Downloading the audio is
    // by far the most significant step, so we do this pretty conservatively.
    public class OfflineSyncCoordinator : INotifyPropertyChanged
    {
        const string TAG = "OfflineSyncCoordinator";
        /// <summary>
        /// Metadata is requested at most 20 keys at a time.
        /// </summary>
        const int METADATA_BATCH_SIZE = 20;
        /// <summary>
        /// In seconds; this caps the retry backoff.
        /// </summary>
        const int MAX_RETRY_TIME = 5 * 60; // five minutes

        public delegate void SyncStateChangedHandler(SyncState oldState, SyncState newState);
        public event SyncStateChangedHandler SyncStateChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public enum SyncState
        {
            Unavailable,
            Idle,
            Waiting,
            GettingMetadata,
            Syncing
        }
        public SyncState State { get { return state; } }
        SyncState state;

        /// <summary>
        /// Sources before current_source_index are finished; the one at the index is being synced.
        /// sources_to_sync_by_key holds the same sources by key.
        /// </summary>
        ListModel<Source> sources_to_sync;
        public ListModel<Source> SourcesToSync { get { return sources_to_sync; } }
        HashSet<ObjectKey> keys_to_sync;
        public HashSet<ObjectKey> AllKeysToSync { get { return keys_to_sync; } }
        /// <summary>
        /// Keys whose metadata has not been processed yet. A key leaves this list only once its
        /// loaded model has been handled.
        /// </summary>
        List<ObjectKey> keys_needing_metadata;
        ListModel<ObjectModel> objectmodel_loading_batch;
        Dictionary<ObjectKey, Source> sources_to_sync_by_key;
        int current_source_index;

        int total_tracks_to_sync = 0;
        public int TotalTracksToSync { get { return total_tracks_to_sync; } }
        int total_synced_tracks_so_far = 0;
        public int TotalTracksSynced { get { return total_synced_tracks_so_far; } }
        int total_current_source_tracks_to_sync;
        int total_current_source_synced_tracks_so_far;

        /// <summary>
        /// Percent from 0 to 100 for the current state.
        /// </summary>
        public int Progress
        {
            get
            {
                switch (state)
                {
                    case SyncState.Idle:
                        return 100;
                    case SyncState.Unavailable:
                    case SyncState.Waiting:
                        return 0;
                    case SyncState.GettingMetadata:
                        // For example, with 40 keys of which 30 still need metadata, this gives
                        // 25.
                        return keys_to_sync.Count > 0 ? (int)((float)(keys_to_sync.Count - keys_needing_metadata.Count) * 100.0 / keys_to_sync.Count) : 0;
                    case SyncState.Syncing:
                        // Whole synced tracks plus the fraction of the current download. For
                        // example, 4 tracks done, half of the fifth, and 10 in total gives 45.
                        return total_tracks_to_sync > 0 ? (int)((float)(total_synced_tracks_so_far + audio.Progress) * 100.0 / total_tracks_to_sync) : 0;
                }
                throw new ArgumentOutOfRangeException();
            }
        }

        public bool CanResume { get { return (total_synced_tracks_so_far > 0 || audio.Progress > 0); } }

        /// <summary>
        /// True while an image cache or a track download is pending. It keeps HandleSyncingState
        /// from starting a second step at the same time.
        /// </summary>
        bool waiting_on_async_data = false;
        /// <summary>
        /// Drives the retry backoff. It resets to 0 after a successful metadata batch or a finished
        /// track.
        /// </summary>
        int consecutive_failures = 0;
        Timer retry_timer;

        public OfflineSyncController Controller { get; private set; }

        Dictionary<SyncState, Action> state_handlers;

        ObjectModels object_models;
        OfflineAudio audio;
        Images images;

        /// <summary>
        /// The source whose images are cached; its tracks are downloaded only after this matches.
        /// </summary>
        Selbevio.Data.ObjectKey has_cached_images_for_key;
        Selbevio.Data.ObjectKey last_source_key;

        public OfflineSyncCoordinator(ObjectModels objectModels, OfflineAudio audio, Images images)
        {
            this.keys_to_sync = new HashSet<ObjectKey>();
            this.keys_needing_metadata = new List<ObjectKey>();
            this.sources_to_sync_by_key = new Dictionary<ObjectKey, Source>(50);
            this.sources_to_sync = new ListModel<Source>();
            this.sources_to_sync.DoneLoading(true);

            this.current_source_index = 0;

            this.object_models = objectModels;
            this.images = images;
            this.audio = audio;
            this.audio.ProgressChanged += OnAudioStoreDownloadProgress;
            this.audio.DownloadCompleted += OnAudioStoreDownloadComplete;
            this.audio.DownloadFailed += OnAudioStoreDownloadFailed;

            Controller = new OfflineSyncController();
            Controller.Updated += UpdateState;

            // SetState indexes this table directly, so every SyncState needs an entry.
            this.state_handlers = new Dictionary<SyncState, Action> {
                {SyncState.Unavailable, HandleUnavailableState},
                {SyncState.Idle, HandleIdleState},
                {SyncState.Waiting, HandleWaitingState},
                {SyncState.GettingMetadata, HandleGettingMetadataState},
                {SyncState.Syncing, HandleSyncingState}
            };

            // state starts as Unavailable, the first enum value, so this call reports a change
            // only if sync is already possible.
            UpdateState();
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, (new PropertyChangedEventArgs (propertyName)));
        }

        /// <summary>
        /// Only keys not already queued are added, and UpdateState runs only if at least one key
        /// was new.
        /// </summary>
        public void Add (IEnumerable<ObjectKey> keys)
        {
            ThreadAssist.AssertInMainThread();

            int added = 0;
            foreach (var key in keys)
            {
                if (!keys_to_sync.Contains(key))
                {
                    keys_needing_metadata.Add(key);
                    keys_to_sync.Add(key);
                    added++;
                }
            }
            if (added > 0)
            {
                Log.Info(TAG, "Added {0} new keys", added);
                UpdateState();
            }
        }

        /// <summary>
        /// Every key is also removed from the audio store, whether or not it was queued.
        /// RemoveSourceToSync runs while the key is still in keys_to_sync, so the source index is
        /// not shifted.
        /// </summary>
        public void Remove (IEnumerable<ObjectKey> keys)
        {
            ThreadAssist.AssertInMainThread();

            int removed = 0;
            foreach (var key in keys)
            {
                RemoveSourceToSync(key);
                if (keys_to_sync.Remove(key))
                {
                    keys_needing_metadata.Remove(key);
                }
                audio.RemoveTrack(key);
                removed++;
            }
            if (removed > 0)
            {
                Log.Info(TAG, "Removed {0} keys", removed);
            }

            // Update playable-offline flags on any parents that no longer have any offline children
            foreach (var key in keys)
            {
                UpdateSourcePlayableOffline(key);
            }

            UpdateState();
        }

        /// <summary>
        /// Metadata is fetched again even for keys that already have it, and the keys are queued
        /// for sync again.
        /// </summary>
        public void Changed (IEnumerable<ObjectKey> keys)
        {
            ThreadAssist.AssertInMainThread();

            foreach (var key in keys)
            {
                if (!keys_needing_metadata.Contains(key))
                    keys_needing_metadata.Add(key);
                keys_to_sync.Add(key);
            }
            UpdateState();
        }

        public bool WillSyncKey (ObjectKey objectKey)
        {
            return keys_to_sync.Contains (objectKey);
        }

        // May be called when async method returns, or at any other time
        void UpdateState()
        {
            if (!Controller.SyncPossible)
            {
                SetState(SyncState.Unavailable);
            }
            else if (keys_needing_metadata.Count > 0)
            {
                SetState(Controller.SyncPermitted ? SyncState.GettingMetadata : SyncState.Waiting);
            }
            else if (current_source_index < sources_to_sync.Count)
            {
                SetState(Controller.SyncPermitted ? SyncState.Syncing : SyncState.Waiting);
            }
            else
            {
                SetState(SyncState.Idle);
            }
        }

        /// <summary>
        /// The handler runs even when the state is unchanged. Repeated UpdateState calls advance
        /// the work this way: the next batch, the next image fetch, the next track.
        /// </summary>
        void SetState (SyncState newState)
        {
            var oldState = state;
            state = newState;

            if (state != oldState)
            {
                Log.Info(TAG, "Transitioned from {0} to {1}", oldState, state);
                var handler = SyncStateChanged;
                if (handler != null)
                    handler(oldState, state);
                NotifyPropertyChanged("SyncState");
            }

            state_handlers[newState]();
        }

        /// <summary>
        /// The source being synced moves to the end of the list, which leaves current_source_index
        /// pointing at the source that was next. A retry is then scheduled.
        /// </summary>
        void HandleFailure()
        {
            // Move stuff around the queue weird when there's a failure in the middle of syncing a source.
            // Move the current source back to the end of the list.
            if (state == SyncState.Syncing && current_source_index >= 0 && current_source_index < sources_to_sync.Count)
            {
                var failed_source = CurrentSource;
                failed_source.IsSyncing = false;
                sources_to_sync.RemoveAt(current_source_index);
                sources_to_sync.Add(failed_source);
            }

            if (retry_timer == null)
            {
                // Created once and reused. Each failure reschedules it, replacing any pending due
                // time.
                retry_timer = new Timer ((object timerState) => {
                    ThreadAssist.ProxyToMain(() =>
                    {
                        Log.Info(TAG, "Retrying...");
                        UpdateState();
                    });
                });
            }
            // The wait is the failure count cubed, in seconds, capped at 300: 1, 8, 27, 64, 125,
            // 216, then 300.
            int backoff_seconds = Math.Min((int)Math.Pow(++consecutive_failures, 3), MAX_RETRY_TIME);
            // A period of 0 makes the timer fire only once.
            retry_timer.Change(backoff_seconds * 1000, 0);
            Log.Info(TAG, "Failed. Retrying in {0}s.", backoff_seconds);
        }

        void HandleUnavailableState ()
        {
            Log.Info(TAG, "Can't do anything");
        }

        void HandleIdleState()
        {
			if (keys_to_sync.Count > 0) {
				Log.Warning(TAG, "HandleIdleState called, but there are still keys to sync: {0}", keys_to_sync.Join(", "));
			}
            if (last_source_key != ObjectKey.Empty)
            {
                SetSourceSyncing(last_source_key, false);
                last_source_key = null;
            }

            Controller.ClearManualSyncMode();
        }

        /// <summary>
        /// Cancelling raises DownloadFailed with tryAgain true, so a retry is scheduled. While sync
        /// stays unpermitted, that retry lands in Waiting again. The state is already Waiting here,
        /// so the failure doesn't rotate the source list.
        /// </summary>
        void HandleWaitingState()
        {
            Log.Info(TAG, "Waiting for permission to sync");
            // If we've paused because of Cellular data restrictions, stop any downloads
            if (audio.IsDownloading)
            {
                Log.Info(TAG, "HandleWaitingState cancelling audio download");
                audio.CancelDownload();
            }
            if (last_source_key != ObjectKey.Empty)
            {
                SetSourceSyncing(last_source_key, false);
            }
        }

        /// <summary>
        /// Runs on every UpdateState in this state. The first call starts a batch, and the call
        /// after it loads finishes the batch.
        /// </summary>
        void HandleGettingMetadataState()
        {
            if (state != SyncState.GettingMetadata || !Controller.SyncPermitted || keys_needing_metadata.Count == 0)
            {
                Log.Warning(TAG, "HandleMetadataDownload called at unexpected time.  Bug in UpdateState.");
                return;
            }

            // Check if the current loading-batch is complete
            if (objectmodel_loading_batch == null)
            {
                StartMetadataDownloadBatch();
            }
            else
            {
                FinishMetadataDownloadBatch();
            }
            NotifyPropertyChanged("Progress");
        }

        void StartMetadataDownloadBatch()
        {
            if (objectmodel_loading_batch != null)
            {
                Log.Info(TAG, "StartMetadataDownloadBatch ignored, already waiting on a batch");
                return;
            }

            if (keys_needing_metadata.Count > 0)
            {
                // Equal counts mean no key of this session has metadata yet, so the progress
                // totals restart.
                if (keys_to_sync.Count == keys_needing_metadata.Count)
                {
                    Log.Info(TAG, "Start of new sync session, resetting progress totals");
                    total_tracks_to_sync = 0;
                    total_synced_tracks_so_far = 0;
                }
                var batch_keys = new List<ObjectKey>(METADATA_BATCH_SIZE);
                // Takes up to 20 keys from the front. Processed keys leave the list, so 45 keys
                // are fetched as 20, 20 and then 5.
                for (int i = 0; i < keys_needing_metadata.Count && i < METADATA_BATCH_SIZE; i++)
                {
                    batch_keys.Add(keys_needing_metadata.ElementAt(i));
                }
                objectmodel_loading_batch = object_models.Get<ObjectModel>(batch_keys, ObjectModelLoadBehavior.OnlineOnly);

                // A batch that is already loaded continues at once; otherwise UpdateState runs
                // when Loaded fires.
                if (objectmodel_loading_batch.IsLoaded)
                {
                    UpdateState();
                }
                else
                {
                    objectmodel_loading_batch.Loaded += (sender, args) => UpdateState();
                }
            }
            else
            {
                UpdateState();
            }
        }

        void FinishMetadataDownloadBatch()
        {
            if (objectmodel_loading_batch == null)
            {
                Log.Warning(TAG, "Unexpected: FinishMetadataDownloadBatch called with no batch");
                return;
            }
            // The batch is dropped and its keys still need metadata, so they are fetched again
            // after the backoff.
            if (objectmodel_loading_batch.HasErrors)
            {
                Log.Warning(TAG, "Error trying to download metadata");
                objectmodel_loading_batch = null;
                HandleFailure();
            }
            else if (objectmodel_loading_batch.IsLoaded)
            {
                Log.Info(TAG, "Loaded metadata for {0} items", objectmodel_loading_batch.Count);
                consecutive_failures = 0;
                using (Log.DebugTimer(TAG, "HandleMetadataDownloadBatch"))
                {
                    // All indexes are updated before any model is sorted, so the track-to-album
                    // lookups below also find albums from the same batch.
                    foreach (var model in objectmodel_loading_batch)
                    {
                        try
                        {
                            // In order to catch partial album metadata, we have to bypass the normal public LoadFromOffline, and intercept
                            // the track extraction before it's actually used.
                            object_models.LegacyUpdateIndexes(model);
                        }
                        catch (Exception e)
                        {
                            Log.Error(TAG, e, "Error updaing index with loaded metadata for key {0}", model);
                        }
                    }
                    foreach (var model in objectmodel_loading_batch)
                    {
                        try
                        {
                            if (model is Selbevio.Data.Playlist || model is Selbevio.Data.Album)
                            {
                                AddSourceToSync((Source)model);
                            }
                            else if (model is Selbevio.Data.Track)
                            {
                                // Every track counts toward the session total, including a track
                                // whose album is queued later.
                                total_tracks_to_sync++;
                                var track_model = model as Track;
                                var source_key = object_models.Offline.Queries.GetCollectionAlbumKeyForKey(track_model.AlbumKey);
                                if (source_key != null)
                                {
                                    // The album is not queued yet. If it already finished syncing,
                                    // it is removed and re-added so it comes up again, and its key
                                    // is queued for metadata.
                                    if (!keys_to_sync.Contains(source_key.Value))
                                    {
                                        // If we've already sync'ed this album before linking in the partial metadata, remove it from the source
                                        // it was originally added from, so we don't sync it twice unnecessarily
                                        if (sources_to_sync_by_key.ContainsKey(source_key.Value))
                                        {
                                            var source = sources_to_sync_by_key[source_key.Value];
                                            if (sources_to_sync.IndexOf(source) < current_source_index)
                                            {
                                                RemoveSourceToSync(source_key.Value);
                                                AddSourceToSync(source);
                                            }
                                        }
                                        if (keys_to_sync.Add(source_key.Value))
                                        {
                                            keys_needing_metadata.Add(source_key.Value);
                                        }
                                    }
                                    else if (keys_to_sync.Contains(source_key.Value) && !keys_needing_metadata.Contains(source_key.Value))
                                    {
                                        // We already have album metadata for the album being synced, but now we've found out that 
                                        // there's a new track associated with that album that we didn't know before (usually search list)
                                        var album = Selbevio.Data.Models.ModelFactory.GetInstance<AlbumFromCollection>(source_key.Value);
                                        if (album != null)
                                        {
                                            if (!album.TrackKeys.Contains(track_model.ObjectKey))
                                            {
                                                keys_needing_metadata.Add(source_key.Value);
                                            }
                                        }
                                        else
                                        {
                                            Log.Warning(TAG, "FinishMetadataDownloadBatch could not find album {0} instance. Unexpected.", source_key.Value);
                                        }
                                    }
                                }
                            }
                            else if (model is Artist)
                            {
                                var artist_model = model as Artist;
                                // We normally expect that we'll download at least one album object for an artist.
                                // However, if no offline albums exist (if the user is doing an Artist search with no albums),
                                // then this artist should be playable offline and will never get to OnAudioStoreDownloadComplete
                                UpdateSourcePlayableOffline((Source)artist_model);
                                // An artist that is already playable offline needs no more work,
                                // so it leaves the sync set.
                                if (artist_model.IsOfflinePlayable)
                                {
                                    keys_to_sync.Remove(model.ObjectKey);
                                }
                            }
                            else
                            {
                                // Something else we just want to mark for offline capability
                                keys_to_sync.Remove(model.ObjectKey);
                            }
                            // This runs before the cast below, so a model that isn't a Source is
                            // still not fetched again.
                            keys_needing_metadata.Remove(model.ObjectKey);
                            ((Source)model).InvalidateCollectionFlags();
                        }
                        catch (Exception e)
                        {
                            Log.Error(TAG, e, "Error processing loaded metadata for key {0}", model);
                        }
                    }
                }
                objectmodel_loading_batch = null;
                UpdateState();
            }
            else if (objectmodel_loading_batch.IsLoading)
            {
                Log.Info(TAG, "Waiting for metadata to load");
            }
            else
            {
                Log.Warning(TAG, "Not sure why FinishMetadataDownloadBatch was called");
            }
        }

        /// <summary>
        /// Each pass does one step for the current source: cache its images, start its next track,
        /// or move on to the next source once no track is left.
        /// </summary>
        void HandleSyncingState()
        {
            var source = CurrentSource;
            if (state != SyncState.Syncing || !Controller.SyncPermitted || sources_to_sync.Count == 0 || source == null)
            {
                Log.Error(TAG, "HandleSyncing called at unexpected time. Bug in UpdateState?");
                HandleFailure();
                return;
            }

            if (waiting_on_async_data)
            {
                Log.Info(TAG, "HandleSyncing ignored since async request already in progress");
                return;
            }

            // The new source is marked as syncing before the flag on the previous one is cleared.
            if (source.ObjectKey != last_source_key)
            {
                Log.Info(TAG, "Syncing advanced to a new source: {0}", source.ObjectKey);
                if (current_source_index == 0)
                {
                    NotifyPropertyChanged("CurrentSource");
                }
                total_current_source_synced_tracks_so_far = 0;
                SetSourceSyncing(source.ObjectKey, true);
                SetSourceSyncing(last_source_key, false);
                last_source_key = source.ObjectKey;
            }

            // Tracks still pending plus those done in this source. For example, 3 done and 7
            // pending gives 10.
            total_current_source_tracks_to_sync = CountTracksToSyncForSource (source) + total_current_source_synced_tracks_so_far;
            UpdateCurrentSourceProgress();

            if (source.ObjectKey != has_cached_images_for_key)
            {
                CacheImagesForSource(source);
            }
            else
            {
                var next_track = GetNextTrackToSyncFromSource(source);
                if (next_track != null)
                {
                    StartTrackDownload(source, next_track.Value);
                }
                else
                {
                    // When we've synced all the tracks from this source, advance
                    Log.Info(TAG, "Finished syncing {0}", source.ObjectKey);
                    // The source leaves the sync set and the index moves on; UpdateState then
                    // picks the next source or Idle.
                    keys_to_sync.Remove(source.ObjectKey);
                    current_source_index++;
                    NotifyPropertyChanged("CurrentSource");
                    UpdateState();
                }
            }
        }

        /// <summary>
        /// Does nothing if the source is queued and sources remain. When every source is finished,
        /// the list starts over from empty.
        /// </summary>
        void AddSourceToSync (Source source)
        {
            if (sources_to_sync_by_key.ContainsKey(source.ObjectKey) && current_source_index < sources_to_sync.Count)
            {
                return;
            }

            // Move this back up to pos zero, past 1
            if (current_source_index >= sources_to_sync.Count)
            {
                sources_to_sync.Clear();
                sources_to_sync_by_key.Clear();
                current_source_index = 0;
            }

            // Once syncing has started, the new source goes right after the current one. For
            // example, [A, B, C] while A syncs becomes [A, D, B, C]. Before that, it goes first.
            if (sources_to_sync.Count > 0 && current_source_index < sources_to_sync.Count)
            {
                if (last_source_key != ObjectKey.Empty)
                {
                    sources_to_sync.Insert(current_source_index + 1, source);
                }
                else
                {
                    sources_to_sync.Insert(0, source);
                }
            }
            else
            {
                sources_to_sync.Add(source);
            }
            sources_to_sync_by_key[source.ObjectKey] = source;
            Log.Info(TAG, "Added source {0} to sync list", source.ObjectKey);
        }

        /// <summary>
        /// If the current source is downloading, the download is cancelled. Totals are reduced by
        /// its pending tracks and clamped so they never go below 0 or below the synced count.
        /// </summary>
        void RemoveSourceToSync (ObjectKey key)
        {
            if (!sources_to_sync_by_key.ContainsKey(key))
            {
                return;
            }

            var source = sources_to_sync_by_key[key];
            // In the case that we're in the middle of syncing a source we've just deciced to remove, cancel downloads
            if (source == CurrentSource && state == SyncState.Syncing && audio.IsDownloading)
            {
                SetSourceSyncing(CurrentSource.ObjectKey, false);
                audio.CancelDownload();
            }
            total_tracks_to_sync -= CountTracksToSyncForSource (source);
            if (total_tracks_to_sync < 0)
            {
                total_tracks_to_sync = 0;
            }
            if (total_synced_tracks_so_far > total_tracks_to_sync)
            {
                total_synced_tracks_so_far = total_tracks_to_sync;
            }

            sources_to_sync.Remove (sources_to_sync_by_key[key]);
            sources_to_sync_by_key.Remove (key);

            // Shift our pointer back one, since we've removed an item underneath it.  We won't double skip since we separately detect new
            // sources to be sync'ed and advance.  However, our count of elements will be off by one, which is bad.
            if (!keys_to_sync.Contains (key))
            {
                current_source_index--;
            }

            Log.Info(TAG, "Removed source {0} from sync list", key);
        }

        /// <summary>
        /// Counts only the source's tracks still pending. A source without tracks counts 0.
        /// </summary>
        int CountTracksToSyncForSource (Source source)
        {
            if (source == null || source.TrackKeys == null || source.TrackKeys.Length == 0)
            {
                Log.Error(TAG, "CountTracksToSyncForSource called with a bad source. Returning 0.");
                return 0;
            }
            return source.TrackKeys.Count (key => keys_to_sync.Contains (key));
        }

        /// <summary>
        /// Returns the first pending track in the source's own track order, or null when none is
        /// left.
        /// </summary>
        ObjectKey? GetNextTrackToSyncFromSource (Source source)
        {
            if (source == null || source.TrackKeys == null || source.TrackKeys.Length == 0)
            {
                Log.Error(TAG, "GetNextTrackToSyncFromSource called with a bad source. Ignoring.");
                return null;
            }

            foreach (var track in source.TrackKeys)
            {
                if (keys_to_sync.Contains(track))
                {
                    return track;
                }
            }
            return null;
        }

        /// <summary>
        /// Null once every source is finished.
        /// </summary>
        public Source CurrentSource
        {
            get
            {
                if (current_source_index >= sources_to_sync.Count)
                {
                    return null;
                }

                try
                {
                    return sources_to_sync[current_source_index];
                }
                catch (Exception e)
                {
                    Log.Error(TAG, e, "Failed to return CurrentSource");
                    return null;
                }
            }
        }

        /// <summary>
        /// One image request at a time. The result counts only if the source is still current; a
        /// failure goes through the backoff.
        /// </summary>
        private void CacheImagesForSource (Source source)
        {
            if (state != SyncState.Syncing || !Controller.SyncPermitted || waiting_on_async_data)
            {
                Log.Warning(TAG, "StoreImagesForSource called in unexpected state");
                return;
            }
            Log.Info(TAG, "Getting images for {0}", source.ObjectKey);
            waiting_on_async_data = true;
            images.StoreImagesForSource (source, (Source cached_source, bool success) =>
            {
                ThreadAssist.AssertInMainThread();

                Log.Info(TAG, "{0} getting images for {1}", success ? "Finished" : "Failed", source.ObjectKey);
                if (source == CurrentSource && success != false)
                {
                    has_cached_images_for_key = source.ObjectKey;
                }
                else
                {
                    Log.Warning(TAG, "StoreImagesForSource finished, but expected currentsource was no longer there.");
                }

                waiting_on_async_data = false;
                if (!success)
                {
                    Log.Warning(TAG, "Image storage failed");
                    HandleFailure();
                }
                else
                {
                    UpdateState();
                }
            });
        }

        private void StartTrackDownload (Source source, ObjectKey track_key)
        {
            if (state != SyncState.Syncing || !Controller.SyncPermitted || waiting_on_async_data)
            {
                Log.Warning(TAG, "StartTrackDownload called in unexpected state");
                return;
            }

            Log.Info(TAG, "Getting audio track {0} for source {1}", track_key, source);

            // Raises the source total so it stays at least one above the tracks done and
            // per-source progress stays below 100. For example, 5 done of 5 becomes 5 of 6.
            if (total_current_source_synced_tracks_so_far >= total_current_source_tracks_to_sync)
            {
                Log.Warning(TAG, "Unexpected: total_current_source_synced_tracks_so_far >= total_current_source_tracks_to_sync");
                total_current_source_tracks_to_sync = total_current_source_synced_tracks_so_far + 1;
            }

            // Set before the download starts; the completed and failed callbacks clear it.
            waiting_on_async_data = true;
            if (audio.IsDownloading)
            {
                Log.Warning(TAG, "Audiostore already downloading? Unexpected.");
                audio.CancelDownload();
            }
            audio.StartDownloadForTrackKey(track_key);
        }

        void OnAudioStoreDownloadProgress (ObjectKey trackKey, double d)
        {
            UpdateCurrentSourceProgress();
            UpdateCurrentTrackProgress();
        }

        /// <summary>
        /// The track leaves the sync set and its flags are updated. The counters move, and
        /// UpdateState then starts the next track.
        /// </summary>
        void OnAudioStoreDownloadComplete(ObjectKey trackKey)
        {
            ThreadAssist.AssertInMainThread();

            waiting_on_async_data = false;
            consecutive_failures = 0;

            var source = CurrentSource;
            if (source == null)
            {
                Log.Error(TAG, "No currentsource on OnAudioStoreDownloadComplete!");
                UpdateState();
                return;
            }

            Log.Info(TAG, "Finished downloading audio for {0} from source {1}", trackKey, source.ObjectKey);
            if (!keys_to_sync.Remove (trackKey))
            {
                Log.Warning(TAG, "OnAudioStoreDownloadComplete called for track that wasn't supposed to sync?");
            }

            UpdateSourcePlayableOffline(trackKey);

            // The album will be set as offline playable when all tracks have been synced, but we'll still mark
            // this track before noticing that since we fixed the "Play Track Offline" bug
            SetSourceSyncing(trackKey, false);

            // Mark artist object as downloaded when we've synced the first album
            if (total_current_source_synced_tracks_so_far == 0 && source is Album)
            {
                var artist_key = ((Album)source).ArtistKey;
                UpdateSourcePlayableOffline(artist_key);
                keys_to_sync.Remove(artist_key);
            }
            UpdateSourcePlayableOffline(source);

            total_current_source_synced_tracks_so_far++;
            total_synced_tracks_so_far++;

            // Clamps both totals so progress never goes past 100.
            if (total_current_source_synced_tracks_so_far > total_current_source_tracks_to_sync)
            {
                Log.Warning(TAG, "OnAudioStoreDownloadComplete Unexpected: total_current_source_synced_tracks_so_far > total_current_source_tracks_to_sync");
                total_current_source_tracks_to_sync = total_current_source_synced_tracks_so_far;
            }
            if (total_synced_tracks_so_far > total_tracks_to_sync)
            {
                Log.Warning(TAG, "OnAudioStoreDownloadComplete Unexpected: total_synced_tracks_so_far > total_tracks_to_sync");
                total_tracks_to_sync = total_synced_tracks_so_far;
            }

            UpdateState();
        }

        /// <summary>
        /// With tryAgain false the track is dropped from this sync. Otherwise the backoff retries
        /// it.
        /// </summary>
        void OnAudioStoreDownloadFailed(ObjectKey trackKey, bool shouldTryAgain)
        {
            Log.Info(TAG, "Failed to download audio for {0}", trackKey);
            waiting_on_async_data = false;
            SetSourceSyncing(trackKey, false);

            if (!shouldTryAgain)
            {
                // Refused (no stream address): the track leaves this sync instead of being retried
                keys_to_sync.Remove(trackKey);
                UpdateState();
                return;
            }
            Log.Warning(TAG, "Audio download failed");
            HandleFailure();
        }

        /// <summary>
        /// Sets progress on the source and marks it syncing. For a collection album, the same
        /// progress is also applied to its root.
        /// </summary>
        void UpdateSourceProgress(ObjectKey key, int progress)
        {
            var source = Selbevio.Data.Models.ModelFactory.GetInstance<Source>(key);
            if (source != null)
            {
                source.SyncProgress = progress;
                SetSourceSyncing(key, true);
                if (source is AlbumFromCollection)
                {
                    UpdateSourceProgress(source.RootObjectKey, progress);
                }
            }
        }

        void UpdateCurrentSourceProgress ()
        {
            // Whole tracks plus the fraction of the current one, as a percent of the source. For
            // example, 2 done, a quarter of the third, and 4 in total gives 56.
            var progress = total_current_source_tracks_to_sync > 0 ? (int)(((float)total_current_source_synced_tracks_so_far + audio.Progress) * 100.0 / total_current_source_tracks_to_sync) : 0;
            UpdateSourceProgress (last_source_key, progress);
            NotifyPropertyChanged("Progress");
        }

        void UpdateCurrentTrackProgress ()
        {
            if (audio.IsDownloading)
            {
                var progress = (int)(audio.Progress * 100.0);
                UpdateSourceProgress (audio.DownloadingTrackKey.GetValueOrDefault(), progress);
            }
        }

        /// <summary>
        /// An empty key does nothing. Clearing the flag also clears it on the source's tracks, and
        /// for a collection album the value is passed on to its root and artist.
        /// </summary>
        void SetSourceSyncing(ObjectKey key, bool syncing)
        {
            if (key == ObjectKey.Empty) return;
            var source = Selbevio.Data.Models.ModelFactory.GetInstance<Source>(key);
            if (source != null)
            {
                source.IsSyncing = syncing;
                if (!syncing && source.TrackKeys != null && !(source is Artist))
                {
                    // When we're done, clear out all the tracks for this source
                    // in case they're outside the current scope of the source (search queries?)
                    foreach (var track_key in source.TrackKeys)
                    {
                        SetSourceSyncing(track_key, false);
                    }
                }

                if (source as AlbumFromCollection != null)
                {
                    // For some reason this flag lags behind since albums are often marked as playable
                    // based on their tracks, which may happen async.
                    SetSourceSyncing((source as AlbumFromCollection).RootObjectKey, syncing);
                    SetSourceSyncing((source as AlbumFromCollection).ArtistKey, syncing);
                }
            }
        }

        /// <summary>
        /// Loads the model from the offline store asynchronously, then applies the Source overload
        /// below.
        /// </summary>
        void UpdateSourcePlayableOffline(ObjectKey key)
        {
            object_models.GetFromOffline(key, obj =>
            {
                var source = obj as Source;
                if (source == null)
                {
                    Log.Error(TAG, "Could not UpdateSourcePlayableOffline for key {0}. LoadFromOffline failed.", key);
                    return;
                }
                UpdateSourcePlayableOffline(source);
                return;
            });
        }

        /// <summary>
        /// Recomputes the offline flag and reindexes. For a collection album or artist, the root's
        /// flag is also invalidated so the root is recomputed.
        /// </summary>
        void UpdateSourcePlayableOffline(Source source)
        {
            source.InvalidateOfflinePlayable();
            object_models.LegacyUpdateIndexes(source);

            // We may be syncing a track before syncing its album, so
            // when that happens mark the album as coming soon
            if ((source as AlbumFromCollection) != null || (source as ArtistFromCollection) != null)
            {
                // If any album becomes unplayable, mark the root consilidated list stack
                // item (single-album or search result) as well
                var root = Selbevio.Data.Models.ModelFactory.GetInstance<Source>(source.RootObjectKey);
                if (root != null)
                {
                    root.InvalidateOfflinePlayable();
                }
            }
        }
    }
}
