/*
 * Drives playback of a queue of tracks for a frontend that talks to it over a message bus.
 * Frontend messages arrive in OnFrontendMessagesAvailable and become commands, source loads or
 * state operations. The sequencer holds the queue and is also the lock that guards the current and
 * next streams, the status, the source key and the active-player bookkeeping; messages are built
 * under that lock and sent after it is released. Track changes go through
 * PlayTrackFromLoadedSource on the main thread, which advances the sequencer and loads a stream
 * through AudioStreamManager, either at once or after a short delay for manual skips. Stream
 * callbacks then hand ready streams to the subclass, report download progress, prebuffer the next
 * track and save the queue to player storage as BSON, which RestoreState reads back without
 * starting playback.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

using Hyena;
using Hyena.Json;
using Hyena.Json.Bson;

using Selbevio.Data;
using Selbevio.Ipc;
using Selbevio.Local;
using Selbevio.Net;
using Selbevio.Net.Secret;
using Selbevio.Player;
using Selbevio.Player.Ipc;

namespace Selbevio.Player
{
    /// <summary>
    /// Subclasses supply the real transport (Play, Pause, SeekTo, LoadStreamForPlayback,
    /// TransitionTrack) and the abstract properties. The base constructor reads MessageBus and
    /// EventReporter, so those overrides must work before the subclass constructor body has run.
    /// </summary>
    public abstract class SelbevioPlayerBackend : ImplementationContainer<SelbevioPlayerBackend>, IDisposable, ISelbevioPlayerEndpoint
    {
        private const string TAG = "SelbevioPlayerBackend";
        
        protected abstract PlaybackEventReporter EventReporter { get; }
        public abstract IMessageBus MessageBus { get; }
        protected abstract bool PrebufferNextTrack { get; }
        public abstract double Volume { get; set; }
        public abstract TimeSpan Position { get; } 
        public abstract bool CanPause { get; }
        public abstract bool CanSeek { get; }
        
        public event EventHandler StatusChanged;
        public event EventHandler PositionChanged;
        public event EventHandler DownloadProgressChanged;
        public event EventHandler CompletedSeek;
        public event EventHandler PlaybackModeChanged;
        public event EventHandler CurrentTrackChanged;
        public event EventHandler EndOfSource;

        public AudioStreamManager StreamManager { get; private set; }
        public virtual bool UsesOneStream { get { return true; } }
        
        /// <summary>
        /// SkipPrevious restarts the current track once Position is past this, and goes to the
        /// previous track otherwise.
        /// </summary>
        private static readonly TimeSpan SONG_RESTART_DURATION = TimeSpan.FromSeconds (2);
        /// <summary>
        /// After a manual play, automatic active-player updates still count as manual for this
        /// long, as long as no update has succeeded since.
        /// </summary>
        private static readonly TimeSpan EFFECTIVE_MANUAL_PLAY_DURATION = TimeSpan.FromMinutes (15);
        /// <summary>
        /// Debounce for manual next and previous skips, so a quick run of skips loads only the last
        /// track reached.
        /// </summary>
        private static readonly TimeSpan MANUAL_PLAY_DELAY = TimeSpan.FromMilliseconds(300);
        /// <summary>
        /// Default wait before a paused player is stopped by StartPauseTimeoutFuture.
        /// </summary>
        private static readonly TimeSpan DEFAULT_PAUSE_TIMEOUT = TimeSpan.FromMinutes (10);

        /// <summary>
        /// MinValue makes the elapsed time huge, so no automatic update is effective before the
        /// first manual play.
        /// </summary>
        private DateTime last_manual_play = DateTime.MinValue;
        /// <summary>
        /// Starts true so automatic updates are not treated as manual before any manual play has
        /// happened.
        /// </summary>
        private bool successfully_updated_active_player = true;

        private ICancelable manual_play_future;
        private ICancelable pause_timeout_future;

        /// <summary>
        /// Cleared by PlayTrackInternal and set by HandleReadyStream, so each loaded track is
        /// handed to the subclass only once.
        /// </summary>
        private bool current_track_is_loaded;
        
        private bool disposed;
        
        /// <summary>
        /// Besides holding the queue, this instance is the monitor for all shared player state in
        /// this class.
        /// </summary>
        private Sequencer sequencer = new Sequencer ();
        private FileStorage player_store = FileStorage.GetStorage("player");
        /// <summary>
        /// Time of the last download-progress notification, used to limit them to about one per
        /// second.
        /// </summary>
        private DateTime last_download_progress_changed_event_time;
        
        public SelbevioPlayerBackend ()
        {
            Log.Info (TAG, "SelbevioPlayerBackend implementation installed");

            // Uses the offline sync audio cache when offline sync exists, and a new OfflineAudio
            // otherwise.
            var audio_cache = Session.OfflineSync != null
                ? Session.OfflineSync.Audio
                : new OfflineAudio ();

            StreamManager = new AudioStreamManager (audio_cache);
            StreamManager.StreamError += OnStreamError;
            StreamManager.StreamDownloadProgress += OnStreamDownloadProgress;
            StreamManager.StreamReady += OnStreamReady;
            StreamManager.StreamFullyLoaded += OnStreamFullyLoaded;
            
            // This is a virtual call from the base constructor; the subclass's MessageBus must
            // already be non-null here.
            MessageBus.MessagesAvailable += OnFrontendMessagesAvailable;
            Session.ConnectionStatusChanged += OnConnectionStatusChanged;
            PubSubConnection.Instance.MessageReceived += OnPubSubMessageReceived;
            
            // Gives the reporter a back-reference so it can read player state when reporting
            // playback events.
            EventReporter.Player = this;
        }

        public void Dispose ()
        {
            Dispose (true);
        }
        
        /// <summary>
        /// Detaches every handler that the constructor attached. A second call, or a call with
        /// disposing false, returns at once.
        /// </summary>
        protected virtual void Dispose (bool disposing)
        {
            if (!disposing || disposed) {
                return;
            }
    
            disposed = true;
            
            StreamManager.StreamError -= OnStreamError;
            StreamManager.StreamDownloadProgress -= OnStreamDownloadProgress;
            StreamManager.StreamReady -= OnStreamReady;
            StreamManager.StreamFullyLoaded -= OnStreamFullyLoaded;

            MessageBus.MessagesAvailable -= OnFrontendMessagesAvailable;
            Session.ConnectionStatusChanged -= OnConnectionStatusChanged;
            PubSubConnection.Instance.MessageReceived -= OnPubSubMessageReceived;
        }
        
        /// <summary>
        /// Runs on the main thread. Messages are handled in order, and an exception from one is
        /// logged so the rest of the batch still runs. Any number of SettingChanged messages in one
        /// batch cause a single cache invalidation at the end.
        /// </summary>
        private void OnFrontendMessagesAvailable (object sender, MessagesAvailableEventArgs e)
        {
            ThreadAssist.AssertInMainThread ();
            
            bool settingChanged = false;
            
            foreach (Message message in e) {
                try {
                    if (message is SourceLoadRequestMessage) {
                        LoadSource (message as SourceLoadRequestMessage);
                    } else if (message is HelloMessage) {
                        // A hello gets a full snapshot so a newly attached frontend can catch up:
                        // the queue, the current key, the status pair, the playback mode and the
                        // download progress. Nothing is sent while the queue is empty.
                        if (sequencer.Count > 0) {
                            Message[] messages;
                            
                            // The snapshot is built under the lock so the queue, the current key
                            // and the status all come from the same moment.
                            lock (sequencer) {
                                messages = new Message[] {
                                    new SequencerResequencedMessage () {
                                        SourceKey = CurrentSourceKey,
                                        TrackKeys = sequencer,
                                        CurrentTrackKey = CurrentPlaybackKey
                                    },
                                    
                                    new SequencerAdvancedMessage () {
                                        CurrentTrackKey = CurrentPlaybackKey,
                                        Response = SequencerResponse.NoChange
                                    },
                                    
                                    new PlayerStatusMessage () {
                                        PreviousStatus = PreviousStatus,
                                        CurrentStatus = CurrentStatus
                                    },
                                    
                                    new PlayerPlaybackModeMessage () {
                                        RepeatMode = Repeat,
                                        Shuffle = Shuffle
                                    },

                                    new DownloadProgressMessage () {
                                        DownloadProgress = DownloadProgress
                                    }
                                };
                            }
                            
                            MessageBus.Send (messages);
                        }
                    } else if (message is PlayerCommandMessage) {
                        var playerMessage = message as PlayerCommandMessage;
                        PerformPlayerCommand (playerMessage.Command, playerMessage.Value);
                    } else if (message is PlayerStateOperationMessage) {
                        var operationMessage = message as PlayerStateOperationMessage;
                        PerformPlayerStateOperation (operationMessage.Operation);
                    } else if (message is SettingChangedMessage) {
                        settingChanged = true;
                    }
                } catch (Exception ex) {
                    Log.Error (TAG, ex, "Unhandled exception for message '{0}'", message);
                }
            }

            if (settingChanged) {
                Session.Settings.InvalidateCache ();
            }
        }

        /// <summary>
        /// Every error is forwarded to the frontend first. A PlayingElsewhereMessage also pauses,
        /// and StopPlayback also stops; a message that matches both does both, pause first.
        /// </summary>
        public virtual void NotifyError (ErrorMessage errorMessage)
        {
            Log.Warning (TAG, "NotifyError: {0} {1}", errorMessage.ToString (), errorMessage.Message);
            MessageBus.Send (errorMessage);

            if (errorMessage is PlayingElsewhereMessage) {
                Pause ();
            }

            if (errorMessage.StopPlayback) {
                Stop ();
            }
        }

        public virtual void NotifyTrackReady ()
        {
            EventReporter.TrackStarted ();
        }
        
        public virtual void NotifyTrackEnded ()
        {
            EventReporter.TrackEnded ();
        }
        
        public virtual void NotifyManualPause ()
        {
            EventReporter.TrackPaused ();
        }
        
        /// <summary>
        /// Resuming by hand claims the active-player role as a manual play, which restarts the
        /// window of EFFECTIVE_MANUAL_PLAY_DURATION.
        /// </summary>
        public virtual void NotifyManualResume ()
        {
            EventReporter.TrackResumed ();
            UpdateActivePlayer (true);
        }
        
        /// <summary>
        /// Claims the player again when the service comes back during playback. For example, if the
        /// previous status had ManuallyOffline set, or lacked SelbevioServiceAccessible, and the
        /// service is now accessible while playing, the player updates as a manual play. A change
        /// between two online states does nothing.
        /// </summary>
        private void OnConnectionStatusChanged (object sender, ConnectionStatusArgs args)
        {
            if (IsPlaying && Session.IsSelbevioServiceAccessible) {
                bool resumed = (args.PreviousStatus & ConnectionStatus.ManuallyOffline) ==
                    ConnectionStatus.ManuallyOffline || 
                    (args.PreviousStatus & ConnectionStatus.SelbevioServiceAccessible) !=
                        ConnectionStatus.SelbevioServiceAccessible;
                        
                if (resumed) {
                    UpdateActivePlayer (true);
                }
            }
        }
        
        protected void StartPauseTimeoutFuture ()
        {
            StartPauseTimeoutFuture (DEFAULT_PAUSE_TIMEOUT);
        }
        
        /// <summary>
        /// The callback is proxied to the main thread and stops only if the player is still paused
        /// when it fires.
        /// </summary>
        protected void StartPauseTimeoutFuture (TimeSpan timeout)
        {
            pause_timeout_future = Future.ScheduleOnce (timeout, () => {
                Hyena.Log.Info (TAG, "Stopping player due to inactivity");
                if (IsPaused) {
                    Stop ();
                }
            }, ThreadAssist.ProxyToMain);
        }
        
        protected void CancelPauseTimeoutFuture ()
        {
            if (pause_timeout_future != null) {
                pause_timeout_future.Cancel ();
                pause_timeout_future = null;
            }
        }
        
        #region Status and Transport
        
        public abstract void Play ();
        public abstract void Pause ();
        protected abstract void LoadStreamForPlayback ();
        
        /// <summary>
        /// Buffering and contacting count as playing, so a track that is still loading keeps the
        /// player in the playing group.
        /// </summary>
        public bool IsPlaying {
            get { 
                var s = CurrentStatus;
                return s == PlayerStatus.Playing || s == PlayerStatus.BufferingStarted ||
                    s == PlayerStatus.BufferingStopped || s == PlayerStatus.Contacting; 
            }
        }
        
        public virtual bool IsPaused {
            get {
                return CurrentStatus == PlayerStatus.Paused;
            }
        }

        /// <summary>
        /// Contacting is treated as a buffering state as well.
        /// </summary>
        public bool IsBuffering {
            get {
                var s = CurrentStatus;
                return s == PlayerStatus.BufferingStarted ||
                    s == PlayerStatus.BufferingStopped || s == PlayerStatus.Contacting;
            }
        }
        
        public PlayerStatus PreviousStatus { get; private set; }
        
        public PlayerStatus CurrentStatus { get; private set; }
        
        public double DownloadProgress { get; private set; }
        
        public virtual TimeSpan Duration {
            get { return CurrentTrack == null ? TimeSpan.Zero : CurrentTrack.Duration; }
        }
        
        /// <summary>
        /// Cancels any pending debounced play and unloads all streams. The base version does not
        /// raise a status change itself.
        /// </summary>
        public virtual void Stop ()
        {
            lock (sequencer) {
                CancelFuturePlay ();
                StreamManager.UnloadAll ();
            }
        }

        public abstract void TransitionTrack (bool manual);
        
        public void SkipNext ()
        {
            SkipNext (true);
        }
        
        /// <summary>
        /// Only manual skips are reported as skipped; automatic advances reach the sequencer with
        /// manualPlay false and skip the report.
        /// </summary>
        protected void SkipNext (bool manualPlay)
        {
            if (manualPlay) {
                EventReporter.TrackSkipped ();
            }
            
            PlayTrackFromLoadedSource (SequenceDirection.Next, manualPlay);
        }
        
        public void SkipPrevious ()
        {
            SkipPrevious (true);
        }
        
        /// <summary>
        /// At 1.5 seconds in, the direction is Previous and a skip is reported. At 30 seconds in,
        /// the direction is Current, so the same track restarts and a seek to zero is reported
        /// instead.
        /// </summary>
        protected void SkipPrevious (bool manualPlay)
        {
            bool restart = Position > SONG_RESTART_DURATION;
            var direction = restart ? SequenceDirection.Current : SequenceDirection.Previous;
            
            if (manualPlay && !restart) {
                EventReporter.TrackSkipped ();
            } else if (manualPlay) {
                EventReporter.TrackSeek (TimeSpan.Zero);
            }
            
            PlayTrackFromLoadedSource (direction, manualPlay);
        }
        
        /// <summary>
        /// Always counts as manual. The index overload passes no delay, so the chosen track loads
        /// at once without the debounce.
        /// </summary>
        public void SkipToTrackIndex (int index)
        {
            EventReporter.TrackSkipped ();
            PlayTrackFromLoadedSource (index, true);
        }
        
        /// <summary>
        /// Raises OnPlaybackModeChanged only when the value really changes, so setting the same
        /// value sends no message.
        /// </summary>
        public bool Shuffle {
            get { return sequencer.Shuffle; }
            set {
                if (sequencer.Shuffle != value) {
                    sequencer.Shuffle = value;
                    OnPlaybackModeChanged ();
                }
            }
        }
        
        public RepeatMode Repeat {
            get { return sequencer.Repeat; }
            set {
                if (sequencer.Repeat != value) {
                    sequencer.Repeat = value;
                    OnPlaybackModeChanged ();
                }
            }
        }
                
        public abstract void SeekTo (int msec);
        
        /// <summary>
        /// The meaning of value depends on the command: milliseconds for SeekTo, an enum value for
        /// SetRepeatMode, zero or nonzero for SetShuffle, and a queue index for SkipToTrackIndex.
        /// Other commands ignore it.
        /// </summary>
        public void PerformPlayerCommand (PlayerCommand command, int value = 0)
        {
            switch (command) {
                case PlayerCommand.Play:
                    Play ();
                    break;
                case PlayerCommand.Pause:
                    Pause ();
                    break;
                case PlayerCommand.Stop:
                    Stop ();
                    break;
                case PlayerCommand.SkipNext:
                    SkipNext ();
                    break;
                case PlayerCommand.SkipPrevious:
                    SkipPrevious ();
                    break;
                case PlayerCommand.SeekTo:
                    SeekTo (value);
                    break;
                case PlayerCommand.SetRepeatMode:
                    Repeat = (RepeatMode)value;
                    break;
                case PlayerCommand.SetShuffle:
                    Shuffle = Convert.ToBoolean (value);
                    break;
                case PlayerCommand.SkipToTrackIndex:
                    SkipToTrackIndex (value);
                    break;
                default:
                    Log.Warning (TAG, "Unknown player command: {0}", command);
                    break;
            }
        }
    
        /// <summary>
        /// Operations other than Clear, Restore and Save are ignored without a log entry.
        /// </summary>
        public void PerformPlayerStateOperation (PlayerStateOperation operation)
        {
            switch (operation) {
                case PlayerStateOperation.Clear:
                    ClearSavedState ();
                    break;
                case PlayerStateOperation.Restore:
                    RestoreState ();
                    break;
                case PlayerStateOperation.Save:
                    SaveState ();
                    break;
            }
        }

        /// <summary>
        /// A status equal to the current one is dropped. The status pair and its message are fixed
        /// under the lock, then the message is sent and the event raised outside it, so handlers do
        /// not run while holding the lock.
        /// </summary>
        protected virtual void OnStatusChanged (PlayerStatus newStatus)
        {
            Message message;
            
            lock (sequencer) {
                if (CurrentStatus == newStatus) {
                    return;
                }

                PreviousStatus = CurrentStatus;
                CurrentStatus = newStatus;
                
                message = new PlayerStatusMessage () {
                    PreviousStatus = PreviousStatus,
                    CurrentStatus = CurrentStatus
                };
            }
            
            MessageBus.Send (message);

            var handler = StatusChanged;
            if (handler != null) {
                handler (this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// CompletedSeek is raised after PositionChanged, and only when the position update came
        /// from a seek.
        /// </summary>
        protected virtual void OnPositionChanged (bool fromSeek = false)
        {
            MessageBus.SendIfRunning (new PositionProgressMessage () {
                    Position = Position,
                    Duration = Duration,
                    FromSeek = fromSeek
                });

            var handler = PositionChanged;
            if (handler != null) {
                handler (this, EventArgs.Empty);
            }

            if (fromSeek) {
                handler = CompletedSeek;
                if (handler != null) {
                    handler (this, EventArgs.Empty);
                }
            }
        }
        
        protected virtual void OnDownloadProgressChanged ()
        {
            MessageBus.SendIfRunning (new DownloadProgressMessage () {
                DownloadProgress = DownloadProgress
            });

            var handler = DownloadProgressChanged;
            if (handler != null) {
                handler (this, EventArgs.Empty);
            }
        }
        #endregion
        
        #region Source & Sequence Management
        
        public ObjectKey CurrentSourceKey { get; private set; }
        
        /// <summary>
        /// Empties the queue and tells the frontend, which then receives a resequence with
        /// ObjectKey.Empty and no tracks.
        /// </summary>
        private void ClearSource ()
        {
            Message message;
            
            lock (sequencer) {
                CurrentSourceKey = ObjectKey.Empty;
                sequencer.Clear ();
                
                message = new SequencerResequencedMessage () {
                    SourceKey = CurrentSourceKey,
                    TrackKeys = sequencer,
                    CurrentTrackKey = CurrentPlaybackKey
                };
            }
            
            OnCurrentTrackChanged ();
            MessageBus.Send (message);
        }
        
        public virtual void LoadSource (ISourceLoadRequest request)
        {
            LoadSource (request, true);
        }

        /// <summary>
        /// When startPlaying is set and the request names the same source with identical keys, the
        /// player only jumps to the requested index instead of resequencing. Restores pass false,
        /// so the queue is always rebuilt from the saved request in that case.
        /// </summary>
        private void LoadSource (ISourceLoadRequest request, bool startPlaying)
        {
            ThreadAssist.AssertInMainThread ();
            Message message = null;
            
            lock (sequencer) {
                if (CurrentSourceKey == request.SourceKey && sequencer.SequenceEqual (request.TrackKeys)) {
                    if (startPlaying) {
                        // Called while holding the lock. Monitor locks are reentrant, so the lock
                        // that PlayTrackFromLoadedSource takes on this same thread does not
                        // deadlock.
                        SkipToTrackIndex (request.TrackIndex);
                        return;
                    }
                }
                
                CurrentSourceKey = request.SourceKey;
                sequencer.Sequence (request.TrackKeys, request.TrackIndex);
                
                message = new SequencerResequencedMessage () {
                    SourceKey = CurrentSourceKey,
                    TrackKeys = sequencer,
                    CurrentTrackKey = CurrentPlaybackKey
                };
            }

            if (message != null) {
                MessageBus.Send (message);
            }

            if (startPlaying) {
                PlayLoadedSource (request.IsManualPlay);
            }
        }
        
        protected virtual void OnCurrentTrackChanged ()
        {
            var handler = CurrentTrackChanged;
            if (handler != null) {
                handler (this, EventArgs.Empty);
            }
        }
        
        /// <summary>
        /// Order matters: status goes to Stopped, then the queue is cleared, so SaveState sees an
        /// empty source key and removes the saved state instead of writing it.
        /// </summary>
        protected virtual void OnEndOfSource ()
        {
            OnStatusChanged (PlayerStatus.Stopped);
            ClearSource ();
            SaveState ();
            
            var handler = EndOfSource;
            if (handler != null) {
                handler (this, EventArgs.Empty);
            }
        }
        
        protected virtual void OnPlaybackModeChanged ()
        {
            MessageBus.Send (new PlayerPlaybackModeMessage () {
                RepeatMode = Repeat,
                Shuffle = Shuffle
            });
            
            var handler = PlaybackModeChanged;
            if (handler != null) {
                handler (this, EventArgs.Empty);
            }
        }
        #endregion
        
        #region Track Sequence Playback
        
        public virtual Track CurrentTrack {
            get {
                var stream = CurrentStream;
                return stream == null ? null : stream.Track;
            }
        }
        
        public PlaybackKey CurrentPlaybackKey {
            get { return sequencer.CurrentTrackKey; }
        }
        
        public PlaybackKey NextTrackKey {
            get { return sequencer.NextTrackKey; }
        }
        
        /// <summary>
        /// Advances with SequenceDirection.None and no debounce, so the track the sequencer
        /// currently points at loads at once.
        /// </summary>
        public void PlayLoadedSource (bool isManualPlay = true)
        {
            PlayTrackFromLoadedSource (() => sequencer.Advance (SequenceDirection.None), isManualPlay, false);
        }
        
        private void PlayTrackFromLoadedSource (int index, bool isManualPlay)
        {
            PlayTrackFromLoadedSource (() => sequencer.Advance (index), isManualPlay, false);
        }
        
        private void PlayTrackFromLoadedSource (SequenceDirection direction, bool isManualPlay)
        {
            // Only directional skips pass manualPlayShouldDelay as true, so only they are
            // debounced when manual.
            PlayTrackFromLoadedSource (() => sequencer.Advance (direction), isManualPlay, true);
        }
        
        /// <summary>
        /// Marshals itself to the main thread first. Under the lock it calls TransitionTrack, drops
        /// the streams on a manual play, advances the sequencer, then loads the stream at once or
        /// schedules it after the debounce. On EndOfSource, or when the key is empty, no stream is
        /// loaded. After the lock is released it announces the advance, raises CurrentTrackChanged,
        /// then either ends the source or reports progress, and finally hands over a stream that
        /// was already ready.
        /// </summary>
        private void PlayTrackFromLoadedSource (Func<SequencerResponse> advance, bool isManualPlay, bool manualPlayShouldDelay)
        {
            if (!ThreadAssist.InMainThread) {
                ThreadAssist.ProxyToMain (() => {
                    PlayTrackFromLoadedSource (advance, isManualPlay, manualPlayShouldDelay);
                });
                return;
            }

            PlaybackKey playbackKey;
            SequencerResponse response;
            
            AudioStream stream = null;
            bool isReadyStream = false;

            double downloadProgress = 0;
            
            lock (sequencer) {
                TransitionTrack (isManualPlay);
                
                // Because NextStream is cleared here, a manual play never reuses a prebuffered
                // stream; only automatic advances can.
                if (isManualPlay) {
                    // Unload all streams
                    CurrentStream = null;
                    NextStream = null;
                    StreamManager.UnloadAll ();
                }
                
                response = advance ();
                playbackKey = CurrentPlaybackKey;
                
                if (response != SequencerResponse.EndOfSource && playbackKey != PlaybackKey.Empty) {
                    if (isManualPlay && manualPlayShouldDelay) {
                        UpdateFuturePlay (playbackKey);
                    } else {
                        CancelFuturePlay ();
                        stream = PlayTrackInternal (playbackKey, isManualPlay, out downloadProgress);
                        isReadyStream = stream.IsReady;
                    }
                }
            }
            
            MessageBus.Send (new SequencerAdvancedMessage () {
                Response = response,
                CurrentTrackKey = playbackKey
            });

            OnCurrentTrackChanged ();
            
            if (response == SequencerResponse.EndOfSource) {
                OnEndOfSource ();
            } else {
                // Always sent, so the frontend's progress resets when the track changes. On the
                // debounced path the value is still 0 at this point.
                SendStreamDownloadProgress (playbackKey, downloadProgress, true);
            }
            
            if (stream != null && isReadyStream) {
                HandleReadyStream (stream);
            }
        }

        /// <summary>
        /// Each call cancels the pending play, so three skips within 300 ms load only the last key.
        /// When the delay runs out (on the main thread), the key is checked against the sequencer
        /// again. A stream that is not ready yet is handed over later by OnStreamReady.
        /// </summary>
        private void UpdateFuturePlay (PlaybackKey key)
        {
            CancelFuturePlay ();
            manual_play_future = Future.ScheduleOnce (MANUAL_PLAY_DELAY, () => {
                AudioStream stream;
                bool isReadyStream;
                double downloadProgress;
                
                lock (sequencer) {
                    if (key != CurrentPlaybackKey) {
                        return;
                    }
                    
                    stream = PlayTrackInternal (key, true, out downloadProgress);
                    isReadyStream = stream.IsReady;
                }
                
                if (stream != null && isReadyStream) {
                    SendStreamDownloadProgress (key, downloadProgress, true);
                    HandleReadyStream (stream);
                }
            }, ThreadAssist.ProxyToMain);
        }
        
        private void CancelFuturePlay ()
        {
            if (manual_play_future != null) {
                manual_play_future.Cancel ();
                manual_play_future = null;
            }
        }
        
        /// <summary>
        /// Unloads the current stream and reuses the prebuffered next stream only if it is alive
        /// and matches the key; otherwise it loads a new stream at the current quality setting.
        /// Download progress is reported only for backends that play from a single stream.
        /// </summary>
        private AudioStream PlayTrackInternal (PlaybackKey track, bool isManualPlay, out double downloadProgress)
        {
            lock (sequencer) {
                if (CurrentStream != null) {
                    StreamManager.Unload (CurrentStream);
                    CurrentStream = null;
                }
                
                if (NextStream != null) {
                    if (NextStream.IsDisposed) {
                        NextStream = null;
                    } else if (NextStream.PlaybackKey != track) {
                        StreamManager.Unload (NextStream);
                        NextStream = null;
                    } else {
                        Log.Info (TAG, "Using prebuffered stream: {0}", NextStream);
                        CurrentStream = NextStream;
                        NextStream = null;
                    }
                }
                
                if (CurrentStream == null) {
                    var highQuality = Session.UseHighQualityStreams;
                    CurrentStream = StreamManager.Load (track, highQuality, isManualPlay);
                    Log.Info (TAG, "PlayTrack: Created new stream: {0}, HighQualityStream: {1}", CurrentStream, highQuality);
                }
                
                current_track_is_loaded = false;
                downloadProgress = UsesOneStream ? CurrentStream.PercentDownloaded : 0.0; 
                return CurrentStream;
            }
        }
        
        #endregion 
        
        #region Stream Signal Handling

        public AudioStream CurrentStream { get; private set; }
        protected AudioStream NextStream { get; private set; }
        
        /// <summary>
        /// Both checks take the lock so the comparison sees a consistent CurrentStream or
        /// NextStream, even when called from stream-manager callbacks.
        /// </summary>
        private bool IsStreamForCurrentTrack (AudioStream stream)
        {
            lock (sequencer) {
                return stream != null && stream == CurrentStream;
            }
        }
        
        private bool IsStreamForNextTrack (AudioStream stream)
        {
            lock (sequencer) {
                return stream != null && stream == NextStream;
            }
        }
        
        /// <summary>
        /// A ready stream can reach this method both from the immediate play path and from
        /// OnStreamReady. The loaded flag lets only the first call give it to the subclass and
        /// update the active player. The state is saved afterwards, outside the lock.
        /// </summary>
        private void HandleReadyStream (AudioStream stream)
        {
            lock (sequencer) {
                if (current_track_is_loaded) {
                    return;
                }
                
                LoadStreamForPlayback ();
                current_track_is_loaded = true;
                
                UpdateActivePlayer (stream.IsManualPlay);
            }
            
            SaveState ();
        }
        
        /// <summary>
        /// Example: a manual play at 10:00 clears the success flag. An automatic update at 10:05 is
        /// then still effective, while one at 10:20 is not. Once the reporter runs the second
        /// callback, the flag is set and automatic updates stop being effective. The first callback
        /// reports playing elsewhere, which pauses the player.
        /// </summary>
        private void UpdateActivePlayer (bool manualPlay)
        {
            bool effective;
            lock (sequencer) {
                if (manualPlay) {
                    last_manual_play = DateTime.Now;
                    successfully_updated_active_player = false;
                }
                
                var duration = DateTime.Now - last_manual_play;
                effective = manualPlay || !successfully_updated_active_player && duration < EFFECTIVE_MANUAL_PLAY_DURATION;
            }
            
            Log.Info (TAG, "Updating active player, manual={0}, effective={1}",
                manualPlay, effective);
            
            EventReporter.UpdateActivePlayer (effective, () => {
                NotifyError (new PlayingElsewhereMessage () { TrackKey = CurrentPlaybackKey });
            }, () => {
                lock (sequencer) {
                    successfully_updated_active_player = true;
                }
            });
        }

        /// <summary>
        /// Dropped if the key is no longer current. Otherwise the value is stored, and notification
        /// happens only when forced, when the download is complete (progress of 1 or more), or when
        /// more than a second has passed; updates every 200 ms therefore produce about one message
        /// per second.
        /// </summary>
        protected void SendStreamDownloadProgress (PlaybackKey key, double progress, bool alwaysSend = false)
        {
            bool send = false;
            
            lock (sequencer) {
                if (CurrentPlaybackKey == key) {
                    DownloadProgress = progress;
                    if (alwaysSend || DownloadProgress >= 1 ||
                        DateTime.Now - last_download_progress_changed_event_time > TimeSpan.FromSeconds (1)) {
                        last_download_progress_changed_event_time = DateTime.Now;
                        send = true;
                    }
                }
            }
            
            if (send) {
                OnDownloadProgressChanged ();
            }
        }
        
        /// <summary>
        /// By default only an error on the current stream of a single-stream backend stops
        /// playback. NotAllowed stops the current stream in either mode. PlayingElsewhere (current
        /// stream only) and URI decryption failures (any stream) send their own messages and
        /// return. Other errors on streams that are not stopped are only logged.
        /// </summary>
        private void OnStreamError (AudioStream stream, TrackPlaybackInfoError error, Exception exception)
        {
            var isCurrentStream = IsStreamForCurrentTrack (stream);
            var stopPlayback = isCurrentStream && UsesOneStream;

            switch (error) {
                case TrackPlaybackInfoError.NotFound:
                    Log.Error (TAG, exception, "Could not get playback info for {0}", stream);
                    break;
                case TrackPlaybackInfoError.InvalidStream:
                    Log.Error (TAG, exception, "Invalid stream for {0}", stream);
                    break;
                case TrackPlaybackInfoError.NotAllowed:
                    Log.Error (TAG, exception, "Not allowed to stream {0}", stream);
                    stopPlayback = isCurrentStream;
                    break;
                case TrackPlaybackInfoError.PlayingElsewhere: {
                    if (isCurrentStream) {
                        Log.Error (TAG, exception, "Playing elsewhere. Stopping playback for {0}", stream);
                        NotifyError (new PlayingElsewhereMessage () {
                            TrackKey = stream.PlaybackKey,
                            Index = stream.PlaybackKey.SequencerIndex
                        });
                    }
                    return;
                }

                case TrackPlaybackInfoError.UriDecryptionFailure: {
                    Log.Error (TAG, exception,
                        "Could not decrypt URL for {0}. Forcing a full deauthentication to generate new user key/device registration.",
                        stream);
                    NotifyError (new UriDecryptionFailureMessage () {
                        TrackKey = stream.PlaybackKey,
                        Index = stream.PlaybackKey.SequencerIndex
                    });
                    return;
                }
                    
                default:
                    Log.Error (TAG, exception, "Generic TrackPlaybackInfoError = {0} for {1}", error, stream);
                    break;
            }

            // NotifyError sees StopPlayback set to true and stops the player after forwarding the
            // message.
            if (stopPlayback) {
                NotifyError (new TrackPlaybackErrorMessage () {
                    TrackKey = stream.PlaybackKey,
                    Index = stream.PlaybackKey.SequencerIndex,
                    StopPlayback = stopPlayback,
                    PlaybackInfoError = error,
                    Message = exception == null ? null : exception.ToString ()
                });
            }
        }
        
        /// <summary>
        /// Progress of prebuffered or stale streams is not reported, and backends that do not play
        /// from one stream report none.
        /// </summary>
        private void OnStreamDownloadProgress (AudioStream stream)
        {
            if (UsesOneStream && IsStreamForCurrentTrack (stream)) {
                SendStreamDownloadProgress (stream.PlaybackKey, stream.PercentDownloaded);
            }
        }

        /// <summary>
        /// A ready prebuffer stream goes to OnPrebufferStreamReady, and a stream that is neither
        /// current nor next is ignored. Only the current stream is handed over and has its progress
        /// forced out.
        /// </summary>
        private void OnStreamReady (AudioStream stream)
        {
            lock (sequencer) {
                if (IsStreamForNextTrack (stream)) {
                    OnPrebufferStreamReady (stream);
                    return;
                } else if (!IsStreamForCurrentTrack (stream)) {
                    Log.Info (TAG, "OnStreamReady: {0} is not for Current Track", stream);
                    return;
                }
            }

            HandleReadyStream (stream);

            double percentDownloaded = UsesOneStream
                ? stream.PercentDownloaded
                : 0.0;
                
            SendStreamDownloadProgress (stream.PlaybackKey, percentDownloaded, true);
        }
        
        /// <summary>
        /// Hook for subclasses that start using the next track early; the base version only logs.
        /// </summary>
        protected virtual void OnPrebufferStreamReady (AudioStream stream)
        {
            Log.Info (TAG, "OnPrebufferStreamReady: {0} is ready for our next track", stream);
        }

        /// <summary>
        /// Prebuffering starts once the current stream is fully downloaded, so the two downloads do
        /// not compete. This applies only to single-stream backends.
        /// </summary>
        private void OnStreamFullyLoaded (AudioStream stream)
        {
            if (!UsesOneStream) {
                return;
            }
            
            if (!IsStreamForCurrentTrack (stream)) {
                Log.Info (TAG, "OnStreamFullyLoaded: {0} is not for current track; skipping prebuffering", stream);
                return;
            }
            
            PreloadNextTrack ();
        }
        
        /// <summary>
        /// Does nothing when prebuffering is off, when there is no next track, or when a live
        /// stream for that key is already held. Prebuffer loads are never marked as manual.
        /// </summary>
        protected void PreloadNextTrack ()
        {
            lock (sequencer) {
                var nextKey = NextTrackKey;
                bool highQuality = Session.UseHighQualityStreams;
                
                if (!PrebufferNextTrack) {
                    return;
                } else if (nextKey == PlaybackKey.Empty) {
                    return;
                } else if (NextStream != null && !NextStream.IsDisposed && NextStream.PlaybackKey == nextKey) {
                    return;
                }
                
                NextStream = StreamManager.Load (nextKey, highQuality, false);
            }
        }
        
        /// <summary>
        /// Pauses first, then tells the frontend only if a current stream exists to name the track.
        /// </summary>
        protected virtual void OnPubSubPlayingElsewhere ()
        {
            Log.Info (TAG, "PubSub says we are no longer active player, pausing now");
            Pause ();

            var stream = CurrentStream;
            if (stream == null) {
                return;
            }

            NotifyError (new PlayingElsewhereMessage () {
                TrackKey = stream.PlaybackKey,
                Index = stream.PlaybackKey.SequencerIndex
            });
        }

        private void OnPubSubMessageReceived (string topic, PubSubMessage message)
        {
            // Reacts only to an activePlayer event while playing, and only when the event names a
            // device other than this one.
            if (message.EventName == "activePlayer" && IsPlaying && Session.DeviceId != message.Name) {
                OnPubSubPlayingElsewhere ();
            }
        }
        
        #endregion

        #region Serialization & Saved State
        
        /// <summary>
        /// Snapshot of the queue saved to storage. It is also an ISourceLoadRequest, so a restore
        /// can feed it straight to LoadSource. It is never a manual play, and its index comes from
        /// the saved current key.
        /// </summary>
        private class SavedSourceLoadRequest : ISourceLoadRequest
        {
            public SavedSourceLoadRequest ()
            {
            }
            
            public ObjectKey SourceKey { get; set; }
            public PlaybackKey CurrentTrackKey { get; set; }
            public IEnumerable<PlaybackKey> TrackKeys { get; set; }
            public bool IsCurrentTrackOfflineStreamable { get; set; }
            public bool Shuffle { get; set; }
            public RepeatMode Repeat { get; set; }
            
            public bool IsManualPlay {
                get { return false; }
            }

            public int TrackIndex {
                get { return CurrentTrackKey.SequencerIndex; }
            }
                
            /// <summary>
            /// Writes the source key as a string, the track keys as nested objects and Repeat as
            /// its integer value; FromJson reads the same key names.
            /// </summary>
            public static explicit operator JsonObject (SavedSourceLoadRequest req)
            {
                var tracks = new JsonArray ();
                foreach (PlaybackKey key in req.TrackKeys) {
                    tracks.Add ((JsonObject)key);
                }
                
                return new JsonObject () {
                    { "CurrentSourceKey", req.SourceKey.ToString () },
                    { "CurrentTrackKey", (JsonObject)req.CurrentTrackKey },
                    { "IsCurrentTrackOfflineStreamable", req.IsCurrentTrackOfflineStreamable },
                    { "TrackKeys", tracks },
                    { "Shuffle", req.Shuffle },
                    { "Repeat", (int)req.Repeat }
                };
            }
           
            /// <summary>
            /// A missing TrackKeys entry leaves TrackKeys null, and ApplyRestoredState then skips
            /// loading. Other missing fields fall back to their defaults.
            /// </summary>
            public static implicit operator SavedSourceLoadRequest (JsonObject stateJson)
            {
                List<PlaybackKey> tracks = null;
                JsonArray sourceTracks;
                if (stateJson.TryGetValue<JsonArray> ("TrackKeys", out sourceTracks)) {
                    tracks = new List<PlaybackKey> (sourceTracks.Count);
                    foreach (JsonObject json in sourceTracks) {
                        tracks.Add (json);
                    }
                }
                
                return new SavedSourceLoadRequest () {
                    SourceKey           = (ObjectKey)stateJson.GetValueOrDefault<string> ("CurrentSourceKey"),
                    CurrentTrackKey     = (PlaybackKey)stateJson.GetValueOrDefault<JsonObject> ("CurrentTrackKey"),
                    IsCurrentTrackOfflineStreamable = stateJson.GetValueOrDefault<bool> ("IsCurrentTrackOfflineStreamable"),
                    TrackKeys           = tracks,
                    Shuffle             = stateJson.GetValueOrDefault<bool> ("Shuffle"),
                    Repeat              = (RepeatMode)stateJson.GetValueOrDefault<int> ("Repeat")
                };
            }
        }
        
        /// <summary>
        /// Takes a snapshot under the lock, including a new list copied from the sequencer, and
        /// writes it as BSON on a thread-pool thread. An empty source clears the saved state
        /// instead. If the store is not available, nothing is written.
        /// </summary>
        public void SaveState ()
        {
            SavedSourceLoadRequest state;
            
            try {
                lock (sequencer) {
                    if (CurrentSourceKey == ObjectKey.Empty) {
                        ClearSavedState ();
                        return;
                    }

                    var isCurrentTrackOfflineStreamable = CurrentStream != null && CurrentStream.IsOfflineStreamable;
                    
                    state = new SavedSourceLoadRequest () {
                        SourceKey                       = CurrentSourceKey,
                        CurrentTrackKey                 = CurrentPlaybackKey,
                        IsCurrentTrackOfflineStreamable = isCurrentTrackOfflineStreamable,
                        TrackKeys                       = new List<PlaybackKey> (sequencer),
                        Shuffle                         = Shuffle,
                        Repeat                          = Repeat
                    };
                }
                
                if (player_store.IsAvailable) {
                    // The snapshot is captured by the closure, so later queue changes do not
                    // affect this write.
                    ThreadPool.QueueUserWorkItem(delegate {
                        try {
                            player_store.GetReadWriteStream("state",
                                delegate(object key, Stream stream) {
                                    try {
                                        using (BinaryWriter writer = new BinaryWriter(stream)) {
                                            new BsonSerializer().Serialize((JsonObject)state, writer);
                                        }
                                    } catch (Exception e) {
                                        Hyena.Log.Error (TAG, e, "Exception trying to store player state");
                                    }
                            });
                        } catch (Exception e) {
                            Hyena.Log.Error (TAG, e, "Exception getting read/write stream from player store");
                        }
                    });
                }
            } catch (Exception e) {
                Hyena.Log.Error (TAG, e, "Exception when saving player state");
            }
        }
        
        /// <summary>
        /// Reads the saved state right away if the store is available; otherwise it waits for the
        /// store's next StateChanged. The handler removes itself first, so it runs at most once per
        /// call.
        /// </summary>
        public void RestoreState ()
        {
            EventHandler on_store_available = null;
            
            on_store_available = (object o, EventArgs e) => {
                player_store.StateChanged -= on_store_available;
                
                if (!player_store.Has ("state")) {
                    return;
                }
                
                try {
                    player_store.GetReadOnlyStream ("state",
                        delegate(object key, Stream stream) {
                            try {
                                using (BinaryReader reader = new BinaryReader (stream)) {
                                    ApplyRestoredState (new BsonObject<BsonSerializer> (reader));
                                }
                            }
                            catch (Exception ex) {
                                Hyena.Log.Error (TAG, ex, "Exception deserializing cached collection");
                            }
                        }
                    );
                } catch (Exception ex) {
                    Hyena.Log.Error (TAG, ex, "Exception getting stream from player store");
                }
            };
            
            if (player_store.IsAvailable) {
                on_store_available (this, EventArgs.Empty);
            } else {
                player_store.StateChanged += on_store_available;
            }
        }
        
        /// <summary>
        /// Shuffle and repeat are always restored. The queue is skipped when the service is
        /// unreachable and the saved current track cannot play offline. Otherwise the source is
        /// loaded without playing, and the saved current key is announced. Any exception clears the
        /// saved state, so a bad saved state is not read again.
        /// </summary>
        private void ApplyRestoredState (JsonObject stateJson)
        {
            try {
                var state = (SavedSourceLoadRequest)stateJson;
                Shuffle = state.Shuffle;
                Repeat = state.Repeat;
                
                if (!Session.IsSelbevioServiceAccessible && !state.IsCurrentTrackOfflineStreamable) {
                    Log.Info (TAG, "Not restoring state because current track is not available offline");
                    return;
                }
                
                if (state.SourceKey != ObjectKey.Empty && state.TrackKeys != null) {
                    LoadSource (state, false);
                    MessageBus.Send (new SequencerAdvancedMessage () {
                        CurrentTrackKey = state.CurrentTrackKey
                    });
                }
            } catch (Exception e) {
                Hyena.Log.Error (TAG, e, "Exception when trying to restore player state");
                ClearSavedState ();
            }
        }
        
        /// <summary>
        /// Failures are only logged, so callers such as SaveState continue either way.
        /// </summary>
        public void ClearSavedState ()
        {
            try {
                player_store.Remove ("state");
            } catch (Exception e) {
                Hyena.Log.Error (TAG, e, "Exception when trying to clear player state");
            }
        }
        
        #endregion
    }
}
