/*
 * Keeps a client-side mirror of a player backend that it reaches over a message bus. Outgoing
 * calls such as Load, Play or Shuffle become request messages on the bus. Incoming bus messages
 * are sorted by type into handlers that update the shared playback state and raise events. Track
 * and source objects are loaded asynchronously. A lock on monitor, together with key comparisons,
 * keeps a late callback from overwriting state that a newer message has already replaced.
 * Subclasses supply the bus, volume, capability flags, error handling, session-status reaction and
 * Close.
 */
#define LOGGING

using System;
using System.Collections.Generic;
using System.Linq;

using Hyena;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Ipc;
using Selbevio.Local;
using Selbevio.Net;
using Selbevio.Net.Secret;
using Selbevio.Player.Ipc;

namespace Selbevio.Player
{
    public abstract class BaseSelbevioPlayerFrontend : ISelbevioPlayerFrontend, ISelbevioPlayerEndpoint
    {
        public abstract IMessageBus MessageBus { get; }

        private const string TAG = "SelbevioPlayerFrontend";

        public BaseSelbevioPlayerFrontend ()
        {
            // The constructor reads the abstract MessageBus property, so a subclass must be able
            // to return its bus before its own constructor body runs.
            MessageBus.MessagesAvailable += OnMessagesAvailable;
            Session.SessionStatusChanged += OnSessionStatusChanged;
        }
        protected abstract void OnSessionStatusChanged (object sender, SessionStatusArgs args);

        /// <summary>
        /// Set by HelloMessage and cleared by GoodbyeMessage from the backend. Subclasses can read
        /// it to know whether the other end of the bus is listening.
        /// </summary>
        protected bool is_background_message_bus_listening;

        /// <summary>
        /// Guards CurrentSource, CurrentSourceKey, CurrentTrackList, CurrentTrack and
        /// CurrentPlaybackKey. Bus handlers and asynchronous load callbacks update these together.
        /// Status, position and download progress are written without it.
        /// </summary>
        private object monitor = new object ();

        /// <summary>
        /// Backing fields for the playback mode. They are changed either by the public setters,
        /// which send a command, or by backend echoes in HandlePlayerPlaybackModeMessage.
        /// </summary>
        private bool shuffle;
        private RepeatMode repeat;

        protected virtual void SendMessage (Message message)
        {
            // With no bus the message is silently dropped. Each message is sent as a one-element
            // batch.
            if (MessageBus != null) {
              MessageBus.Send(new Message[] { message });
            }
        }

        protected void OnMessagesAvailable (object sender, MessagesAvailableEventArgs args)
        {
            // A single event can deliver several messages; each is dispatched in arrival order.
            foreach (Message message in args) {
                HandleMessage (message);
            }
        }

        private void HandleMessage(Message message)
        {
            MessageType message_type = (MessageType)message.Type;
            if (message_type != MessageType.PositionProgress && message_type != MessageType.DownloadProgress) {
            }
            // The type tests run in this order and the first match wins. Messages of any other
            // type fall through and are ignored.
            if (message is PlayerStatusMessage) {
                HandlePlayerStatusMessage(message as PlayerStatusMessage);
            } else if (message is DownloadProgressMessage) {
                HandleDownloadProgressMessage(message as DownloadProgressMessage);
            } else if (message is SequencerAdvancedMessage) {
                HandleSequencerAdvancedMessage(message as SequencerAdvancedMessage);
            } else if (message is SequencerResequencedMessage) {
                HandleSequencerResequencedMessage(message as SequencerResequencedMessage);
            } else if (message is PositionProgressMessage) {
                HandlePositionProgressMessage(message as PositionProgressMessage);
            } else if (message is PlayerPlaybackModeMessage) {
                HandlePlayerPlaybackModeMessage(message as PlayerPlaybackModeMessage);
            } else if (message is TrackPlaybackErrorMessage) {
                HandleTrackPlaybackErrorMessage(message as TrackPlaybackErrorMessage);
            } else if (message is HelloMessage) {
                HandleHelloMessage(message as HelloMessage);
            } else if (message is GoodbyeMessage) {
                HandleGoodbyeMessage(message as GoodbyeMessage);
            }
        }

        protected void HandlePlayerStatusMessage(PlayerStatusMessage message)
        {
            PreviousStatus = message.PreviousStatus;
            CurrentStatus = message.CurrentStatus;
            OnStatusChanged ();
        }

        protected abstract void HandleTrackPlaybackErrorMessage(TrackPlaybackErrorMessage message);

        protected void HandleDownloadProgressMessage(DownloadProgressMessage message)
        {
            DownloadProgress = message.DownloadProgress;
            OnDownloadProgressChanged ();
        }

        protected void HandleSequencerAdvancedMessage(SequencerAdvancedMessage message)
        {
            // At end of source, the previous track is marked as not playing and the current track
            // and source are cleared under the lock. OnEndOfSource is then raised outside the
            // lock.
            if (message.Response == SequencerResponse.EndOfSource) {
                lock (monitor) {
                    if (CurrentTrack != null) {
                         CurrentTrack.IsPlaying = false;
                    }
                    CurrentTrack = null;
                    if (CurrentSource != null) {
                        CurrentSource = null;
                    }
                }

                OnEndOfSource ();
            } else {
                PlaybackKey track_playback_key = message.CurrentTrackKey;
                lock (monitor) {
                    // The new key is recorded before the asynchronous track load starts, so a
                    // later SequencerAdvanced can supersede this one while it is still loading.
                    CurrentPlaybackKey = track_playback_key;
                }

                ModelFactory.Load<Track>(new TypedObjectKey () { Type = ObjectType.FromRealType(typeof(Track)), Key = track_playback_key.ObjectKey }, delegate (Track track) {
                    lock (monitor) {
                        // finish loading the track, see if playback key is still track_playback_key and assign.
                        if (CurrentPlaybackKey != track_playback_key) {
                            return;
                        }
                        if (CurrentTrack != null) {
                             CurrentTrack.IsPlaying = false;
                        }
                        CurrentTrack = track;
                        CurrentTrack.IsPlaying = true;
                        // Duration is taken from the track here and is overwritten again by every
                        // PositionProgressMessage.
                        Duration = track.Duration;
                    }

                    OnCurrentTrackChanged ();
                });
            }
        }

        protected void HandleSequencerResequencedMessage (SequencerResequencedMessage message)
        {
            ObjectKey new_source_key;
            Source previous_source;

            // The previous source is captured and the new source and track keys are stored under
            // one lock. A later resequence can then be detected by comparing CurrentSourceKey with
            // new_source_key.
            lock (monitor) {
                previous_source = CurrentSource;
                new_source_key = message.SourceKey;
                CurrentSourceKey = new_source_key;
                CurrentPlaybackKey = message.CurrentTrackKey;
            }

            // Load the new Source if we don't have an object for it yet.
            if (previous_source == null || (previous_source != null && previous_source.ObjectKey != new_source_key)) {
                // The source object is fetched only when the key differs from the one already
                // held. A reload of the same source keeps the existing object.
                Session.ObjectModels.GetSource<Source>( new_source_key, delegate(Source loaded_source) {
                    if (loaded_source != null) {
                        lock (monitor) {
                            if (CurrentSourceKey == new_source_key) {
                                CurrentSource = loaded_source;
                            } else {
                                // if the key already changed, loaded_source is a now stale load.
                            }
                        }
                        // This fires whenever a source was loaded, even if its key is stale.
                        // Together with the track-list callback below, one message can raise
                        // SequencerResequenced up to twice.
                        OnSequencerResequenced ();
                    }
                });
            }

            // The track list is rebuilt from the message's keys. It is applied only if loading
            // succeeded and the source key has not changed meanwhile.
            PlaybackKey[] track_keys = message.TrackKeys.ToArray ();
            LoadTrackList (track_keys.Select<PlaybackKey,ObjectKey> (delegate (PlaybackKey playback_key) {
                return playback_key.ObjectKey;
            }), delegate(bool success, ListModel<Track> tracks){
                bool call_resequenced = false;
                lock (monitor) {
                    if (success && CurrentSourceKey == new_source_key) {
                        call_resequenced = true;
                        CurrentTrackList = tracks;
                    }
                }
                if (call_resequenced) {
                    OnSequencerResequenced();
                }
            });
        }

        protected void HandlePositionProgressMessage(PositionProgressMessage message)
        {
            Position = message.Position;
            Duration = message.Duration;

            // FromSeek additionally raises CompletedSeek after PositionChanged.
            OnPositionChanged (message.FromSeek);
        }

        protected void HandlePlayerPlaybackModeMessage(PlayerPlaybackModeMessage message)
        {
            bool came_from_backend = false;
            // The flag is set only when the backend reports a value that differs from local state.
            // Example: Shuffle = true raises the event and sends SetShuffle 1. When the backend
            // echoes Shuffle = true, the fields already match and no second event fires.
            if (shuffle != message.Shuffle) {
                shuffle = message.Shuffle;
                came_from_backend = true;
            }
            if (repeat != message.RepeatMode) {
                repeat = message.RepeatMode;
                came_from_backend = true;
            }

            if (came_from_backend) {
                OnPlaybackModeChanged();
            }
        }

        protected void HandleHelloMessage(HelloMessage message)
        {
            is_background_message_bus_listening = true;
        }

        protected void HandleGoodbyeMessage(GoodbyeMessage message)
        {
            is_background_message_bus_listening = false;
        }

        /*
         * API for dealing with playback control
         */
        public void Load(Source source, int trackIndex, Action<bool> loadCallback = null)
        {
            // Missing input is reported through the callback with false rather than by throwing.
            if (source == null || source.Tracks == null) {
                Log.Warning(TAG, "Source is null");
                if (loadCallback != null) {
                    loadCallback(false);
                }
                return;
            }
            ObjectKey current_source_key;
            lock (monitor) {
                // The source key is snapshotted before the asynchronous track load. If a
                // resequence changes it before the tracks arrive, the load is abandoned and
                // reported as false.
                current_source_key = CurrentSourceKey;
            }

            LoadTrackList (source, delegate (bool success, ListModel<Track> tracks) {
                bool same_source;
                lock (monitor) {
                    same_source = current_source_key == CurrentSourceKey;
                    if (!same_source) {
                        Log.Warning(TAG, "Source key changed while loading tracks");
                    }
                }

                bool load_success = false;
                if (success) {
                    if (same_source) {
                        // Hands off to the synchronous overload. Its result, false for no playable
                        // tracks, becomes the callback value.
                        load_success = Load(source, tracks, trackIndex);
                    }
                }
                if (loadCallback != null) {
                    loadCallback(load_success);
                }
            });
        }

        // Fully loads the source, playback keys, and sends message to player backend.
        public bool Load(Source source, ListModel<Track> tracks, int trackIndex)
        {
            if (source == null || tracks == null) {
                Log.Warning(TAG, "source or tracks is null");
                return false;
            }

            bool previous_loaded = false;
            lock (monitor) {
                // If the same source instance is already loaded with an element-wise equal track
                // list, no new load request is sent. The call becomes a skip to trackIndex.
                previous_loaded = CurrentSource == source && CurrentTrackList != null && CurrentTrackList.SequenceEqual(tracks);
            }

            if (previous_loaded) {
                SkipToTrackIndex (trackIndex);
                return true;
            }

            List<PlaybackKey> playback_keys = new List<PlaybackKey> ();
            bool any_track_playable = false;
            // Service accessibility is read once, so every track in this pass is judged against
            // the same value.
            bool selbevio_service_accessible = Session.IsSelbevioServiceAccessible;
            foreach (Track track in tracks) {
                // A track counts as playable if it can play offline, or if it can stream while the
                // service is reachable. Each key carries the track's position in the list as its
                // index.
                bool playable = track.IsOfflinePlayable || (selbevio_service_accessible && track.CanStream);
                playback_keys.Add(new PlaybackKey(track.ObjectKey, playback_keys.Count, playable));
                any_track_playable |= playable;
            }
            // When nothing is playable, false is returned before any state is changed or any
            // message is sent.
            if (!any_track_playable) {
                Log.Warning(TAG, "No tracks are playable for source {0}", source.ObjectKey);
                return false;
            }

            lock (monitor) {
                CurrentSource = source;
                // trackIndex is used directly as an index into the built key list, so it must lie
                // within 0..tracks.Count-1.
                CurrentPlaybackKey = playback_keys[trackIndex];
            }

            // CurrentSourceKey is not set here. It is updated when the backend answers with a
            // SequencerResequencedMessage.
            SendMessage (new SourceLoadRequestMessage () {
                SourceKey = source.ObjectKey,
                IsManualPlay = true,
                TrackIndex = trackIndex,
                TrackKeys = playback_keys
            });
            return true;
        }

        public void Play()
        {
            Log.Info(TAG, "Play()");
            SendPlayerCommandMessage(PlayerCommand.Play);
        }

        public void Pause()
        {
            Log.Info(TAG, "Pause()");
            SendPlayerCommandMessage(PlayerCommand.Pause);
        }

        public void Stop()
        {
            Log.Info(TAG, "Stop()");
            SendPlayerCommandMessage(PlayerCommand.Stop);
        }

        public void SkipNext()
        {
            Log.Info(TAG, "SkipNext()");
            SendPlayerCommandMessage(PlayerCommand.SkipNext);
        }

        public void SkipPrevious()
        {
            Log.Info(TAG, "SkipPrevious()");
            SendPlayerCommandMessage(PlayerCommand.SkipPrevious);
        }

        public void SkipToTrackIndex(int index)
        {
            Log.Info(TAG, "SkipToTrackIndex({0})", index);
            // The index is sent as the command's integer value. It refers to a position in the key
            // list sent with the last load request.
            SendPlayerCommandMessage(PlayerCommand.SkipToTrackIndex, index);
        }

        public void SeekTo(int msec)
        {
            Log.Info(TAG, "SeekTo({0})", msec);
            SendPlayerCommandMessage(PlayerCommand.SeekTo, msec);
        }

        public void TogglePlay()
        {
            Log.Info(TAG, "TogglePlay()");
            // IsPlaying also counts buffering and contacting as playing, so toggling during
            // buffering sends Pause.
            if (IsPlaying) {
                Pause();
            } else {
                Play();
            }
        }

        public bool Shuffle {
            get {
                return shuffle;
            }
            set {
                // The event is raised locally before the command goes out, so subscribers see the
                // new value immediately. The flag travels as 1 or 0.
                if (shuffle != value) {
                    shuffle = value;
                    OnPlaybackModeChanged ();
                    SendPlayerCommandMessage(PlayerCommand.SetShuffle, Convert.ToInt32 (shuffle));
                }
            }
        }

        public RepeatMode Repeat {
            get {
                return repeat;
            }
            set {
                // The enum is sent as its integer value.
                if (repeat != value) {
                    repeat = value;
                    OnPlaybackModeChanged ();
                    SendPlayerCommandMessage(PlayerCommand.SetRepeatMode, (int) repeat);
                }
            }
        }

        public void ToggleShuffle()
        {
            Log.Info(TAG, "ToggleShuffle()");
            Shuffle = !Shuffle;
        }

        public void CycleRepeatMode()
        {
            Log.Info(TAG, "CycleRepeatMode()");
            // Cycles None to All to One and back to None. Any other value is left unchanged.
            switch (Repeat) {
                case RepeatMode.None:
                    Repeat = RepeatMode.All;
                    break;
                case RepeatMode.All:
                    Repeat = RepeatMode.One;
                    break;
                case RepeatMode.One:
                    Repeat = RepeatMode.None;
                    break;
                default:
                    break;
            }
        }

        public abstract double Volume { get; set; }

        public abstract bool CanPause {
            get;
        }

        public abstract bool CanSeek {
            get;
        }

        /// <summary>
        /// value defaults to 0 for commands that carry no argument, such as Play or Stop.
        /// </summary>
        public virtual void SendPlayerCommandMessage(PlayerCommand command, int value = 0)
        {
            Log.Info(TAG, "SendPlayerCommandMessage({0}, {1})", command, value);
            SendMessage (new PlayerCommandMessage () {
                Command = command,
                Value = value
            });
        }

        public event EventHandler StatusChanged;
        protected virtual void OnStatusChanged()
        {
            Log.Info (TAG, "StatusChanged: {0}->{1}", PreviousStatus, CurrentStatus);
            // Every On… method passes its event and an invocation delegate to
            // ThreadAssist.ProxyToMainIfNotNull rather than invoking subscribers directly.
            ThreadAssist.ProxyToMainIfNotNull (StatusChanged, delegate(EventHandler handler) {
                handler (this, EventArgs.Empty);
            });
        }

        public event EventHandler PositionChanged;
        /// <summary>
        /// PositionChanged is always raised first. CompletedSeek follows only when the update came
        /// from a seek.
        /// </summary>
        protected virtual void OnPositionChanged(bool fromSeek=false)
        {
            ThreadAssist.ProxyToMainIfNotNull (PositionChanged, delegate(EventHandler handler) {
                handler (this, EventArgs.Empty);
            });
            if (fromSeek) {
                ThreadAssist.ProxyToMainIfNotNull (CompletedSeek, delegate(EventHandler handler) {
                    handler (this, EventArgs.Empty);
                });
            }
        }

        public event EventHandler DownloadProgressChanged;
        protected virtual void OnDownloadProgressChanged()
        {
            ThreadAssist.ProxyToMainIfNotNull (DownloadProgressChanged, delegate(EventHandler handler) {
                handler (this, EventArgs.Empty);
            });
        }

        public event EventHandler CompletedSeek;

        public event EventHandler PlaybackModeChanged;
        protected virtual void OnPlaybackModeChanged()
        {
            Log.Info (TAG, "PlaybackModeChanged: shuffle={0}, repeat={1}", shuffle, repeat);
            ThreadAssist.ProxyToMainIfNotNull (PlaybackModeChanged, delegate(EventHandler handler) {
                handler (this, EventArgs.Empty);
            });
        }

        public event EventHandler CurrentTrackChanged;
        protected virtual void OnCurrentTrackChanged()
        {
            Log.Info (TAG, "CurrentTrackChanged: {0}", CurrentTrack);
            ThreadAssist.ProxyToMainIfNotNull (CurrentTrackChanged, delegate(EventHandler handler) {
                handler (this, EventArgs.Empty);
            });
        }

        public event EventHandler EndOfSource;
        protected virtual void OnEndOfSource()
        {
            Log.Info (TAG, "OnEndOfSource: {0}", CurrentSource);
            ThreadAssist.ProxyToMainIfNotNull (EndOfSource, delegate(EventHandler handler) {
                handler (this, EventArgs.Empty);
            });
        }

        public event EventHandler SequencerResequenced;
        protected virtual void OnSequencerResequenced()
        {
            Log.Info (TAG, "SequencerResequenced:");
            ThreadAssist.ProxyToMainIfNotNull (SequencerResequenced, delegate(EventHandler handler) {
                handler (this, EventArgs.Empty);
            });
        }

        public abstract void Close ();

        //
        // State
        //

        public PlayerStatus PreviousStatus { get; private set; }
        public PlayerStatus CurrentStatus { get; private set; }

        public Source CurrentSource { get; private set; }
        public ObjectKey CurrentSourceKey { get; private set; }
        public ListModel<Track> CurrentTrackList { get; private set; }
        public Track CurrentTrack { get; private set; }
        public PlaybackKey CurrentPlaybackKey { get; private set; }

        /// <summary>
        /// Duration and Position have protected setters, so subclasses may set them outside the
        /// message handlers.
        /// </summary>
        public TimeSpan Duration { get; protected set; }
        public TimeSpan Position { get; protected set; }
        public double DownloadProgress { get; private set; }

        /// <summary>
        /// Contacting and both buffering states count as playing; only Playing, those three and
        /// nothing else return true.
        /// </summary>
        public bool IsPlaying {
            get {
                PlayerStatus status = CurrentStatus;
                return status == PlayerStatus.Playing || status == PlayerStatus.BufferingStarted
                    || status == PlayerStatus.BufferingStopped || status == PlayerStatus.Contacting;
            }
        }

        public bool IsPaused {
            get {
                return CurrentStatus == PlayerStatus.Paused;
            }
        }

        /// <summary>
        /// IsBuffering is a subset of IsPlaying. Paused or stopped states return false for both.
        /// </summary>
        public bool IsBuffering {
            get {
                PlayerStatus status = CurrentStatus;
                return status == PlayerStatus.BufferingStarted || status == PlayerStatus.BufferingStopped || status == PlayerStatus.Contacting;
            }
        }

        public void PerformPlayerStateOperation (PlayerStateOperation operation)
        {
            // Unlike SendMessage, this sends straight to MessageBus without checking it for null.
            MessageBus.Send(new Message[] { new PlayerStateOperationMessage () {
                Operation = operation
            } });
        }

        /*
         * Loading / Decoding
         */
        private void LoadTrackList(Source source, Action<bool, ListModel<Track>> loadedCallback)
        {
            // The track model is produced asynchronously by the user's collection, then waited on
            // until it reports loaded.
            Session.CurrentUser.Collection.GetTracksForSource (source, delegate (ListModel<Track> model) {
                WaitForTrackListLoad(model, loadedCallback);
            });
        }

        private void LoadTrackList(IEnumerable<ObjectKey> keys, Action<bool, ListModel<Track>> loadedCallback)
        {
            // Tracks are requested by key with offline-first loading. The returned model may still
            // be loading, so it goes through the same wait as the source path.
            WaitForTrackListLoad(Session.ObjectModels.Get<Track>(keys, ObjectModelLoadBehavior.OfflineOnlyOnlineIfNeeded), loadedCallback);
        }

        private void WaitForTrackListLoad(ListModel<Track> model, Action<bool, ListModel<Track>> loadedCallback)
        {
            EventHandler<ModelLoadedEventArgs> loaded = null;
            // Success means the model exists and reports no errors. A null model still reaches the
            // callback, as (false, null).
            Action invoke_loaded_callback = delegate {
                bool success = false;
                if (model != null && !model.HasErrors) {
                    success = true;
                }
                if (loadedCallback != null) {
                    loadedCallback (success, model);
                }
            };
            loaded = delegate (object o, ModelLoadedEventArgs e) {
                // The handler unsubscribes itself before running, so the callback fires once for
                // this load even if Loaded is raised again.
                model.Loaded -= loaded;
                invoke_loaded_callback();
            };

            if (model == null) {
                invoke_loaded_callback();
            } else if (model.IsLoaded) {
                invoke_loaded_callback();
            } else {
                model.Loaded += loaded;
            }
        }
    }
}
