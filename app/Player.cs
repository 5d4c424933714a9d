using System;
using System.IO;

using Hyena;

using Selbevio.Data;
using Selbevio.Host;
using Selbevio.Ipc;
using Selbevio.Net.Secret;
using Selbevio.Player;
using Selbevio.Player.Ipc;

namespace Selbevio.App
{
    // The player of the console program: the frontend (what the screens drive) and the backend (sequencer, streams,
    // audio output) in this one process, joined by the two ends of the player's message bus.
    public static class AppPlayer
    {
        const string TAG = "AppPlayer";

        public static AppPlayerFrontend Frontend { get; private set; }
        public static AppPlayerBackend Backend { get; private set; }

        // After Session.Implementation (both ends read the session): the two ends subscribe to their buses, the
        // frontend's bus starts first (it clears the queue file the two share), then the backend's; then the two
        // implementations that the session and the screens wait for, and the saved queue is restored (the backend
        // waits for the signed-in user's storage).
        public static void Start ()
        {
            Backend = new AppPlayerBackend ();
            Frontend = new AppPlayerFrontend ();
            Frontend.Bus.Start ();
            Backend.Bus.Start ();
            SelbevioPlayerBackend.Implementation = Backend;
            SelbevioPlayerFrontend.Implementation = Frontend;
            SelbevioPlayerFrontend.PerformPlayerStateOperation (PlayerStateOperation.Restore);
            Log.Info (TAG, "Player started");
        }

        // Stops the output and the two ends of the bus (at the end of the program).
        public static void Stop ()
        {
            if (Backend == null) {
                return;
            }
            Backend.Stop ();
            Frontend.Bus.Stop ();
            Backend.Bus.Stop ();
        }
    }

    public class AppPlayerFrontend : BaseSelbevioPlayerFrontend
    {
        const string TAG = "AppPlayerFrontend";

        // Created here: the base constructor subscribes to it
        readonly SelbevioPlayerFrontendMessageBus bus = new SelbevioPlayerFrontendMessageBus ();

        // Raised on the main thread when the service says another device of the account plays now.
        public event EventHandler PlayingElsewhere;

        public SelbevioPlayerFrontendMessageBus Bus {
            get { return bus; }
        }

        public override IMessageBus MessageBus {
            get { return bus; }
        }

        public override double Volume { get; set; }

        public override bool CanPause {
            get { return true; }
        }

        public override bool CanSeek {
            get { return true; }
        }

        // Signing out stops the music of the user who leaves
        protected override void OnSessionStatusChanged (object sender, SessionStatusArgs args)
        {
            if (args.OldStatus == SessionStatus.Ready && args.NewStatus != SessionStatus.Ready) {
                Stop ();
            }
        }

        protected override void HandleTrackPlaybackErrorMessage (TrackPlaybackErrorMessage message)
        {
            Log.Warning (TAG, "Playback error for {0}: {1} {2}", message.TrackKey, message.PlaybackInfoError, message.Message);
            if (message is PlayingElsewhereMessage) {
                ThreadAssist.ProxyToMainIfNotNull (PlayingElsewhere, handler => handler (this, EventArgs.Empty));
            } else {
                ThreadAssist.ProxyToMain (AppStart.ShowUpsell);
            }
        }

        public override void Close ()
        {
            Stop ();
        }
    }

    public class AppPlayerBackend : SelbevioPlayerBackend
    {
        const string TAG = "AppPlayerBackend";

        // Created here: the base constructor reads them
        readonly SelbevioPlayerBackendMessageBus bus = new SelbevioPlayerBackendMessageBus ();
        readonly PlaybackEventPositionReporter reporter = new PlaybackEventPositionReporter ();
        readonly SilentAudioOutput output = new SilentAudioOutput ();

        public AppPlayerBackend ()
        {
            reporter.PositionTick += (o, e) => OnPositionChanged ();
            output.Ended += OnOutputEnded;
        }

        public SelbevioPlayerBackendMessageBus Bus {
            get { return bus; }
        }

        protected override PlaybackEventReporter EventReporter {
            get { return reporter; }
        }

        public override IMessageBus MessageBus {
            get { return bus; }
        }

        protected override bool PrebufferNextTrack {
            get { return false; }
        }

        public override double Volume {
            get { return output.Volume; }
            set { output.Volume = value; }
        }

        public override TimeSpan Position {
            get { return output.Position; }
        }

        public override bool CanPause {
            get { return true; }
        }

        public override bool CanSeek {
            get { return true; }
        }

        // The current stream is ready: it plays from its start, unless the user paused while it was loading
        protected override void LoadStreamForPlayback ()
        {
            output.Open (CurrentStream, Duration);
            if (CurrentStatus != PlayerStatus.Paused) {
                output.Play ();
                reporter.StartPositionTimer ();
                OnStatusChanged (PlayerStatus.Playing);
            }
            NotifyTrackReady ();
            OnPositionChanged ();
        }

        // Resumes the track, or plays the loaded queue's current track when none is in the output (restored, stopped)
        public override void Play ()
        {
            if (output.IsOpen) {
                if (!output.IsPlaying) {
                    output.Play ();
                    reporter.StartPositionTimer ();
                    OnStatusChanged (PlayerStatus.Playing);
                    NotifyManualResume ();
                }
            } else if (!IsPlaying && CurrentPlaybackKey != PlaybackKey.Empty) {
                PlayLoadedSource ();
            }
        }

        public override void Pause ()
        {
            if (!IsPlaying) {
                return;
            }
            output.Pause ();
            reporter.StopPositionTimer ();
            OnStatusChanged (PlayerStatus.Paused);
            OnPositionChanged ();
            NotifyManualPause ();
        }

        public override void Stop ()
        {
            base.Stop ();
            output.Close ();
            reporter.StopPositionTimer ();
            OnStatusChanged (PlayerStatus.Stopped);
        }

        // Before every move in the queue: the track in the output stops, the next one is being fetched
        public override void TransitionTrack (bool manual)
        {
            output.Close ();
            reporter.StopPositionTimer ();
            OnStatusChanged (PlayerStatus.Contacting);
        }

        public override void SeekTo (int msec)
        {
            var position = TimeSpan.FromMilliseconds (msec);
            output.Seek (position);
            EventReporter.TrackSeek (position);
            OnPositionChanged (true);
        }

        // The output played the track to its end: the next one of the queue (or the end of the source)
        void OnOutputEnded (Stream stream)
        {
            ThreadAssist.ProxyToMain (() => {
                if (stream != CurrentStream) {
                    return;
                }
                NotifyTrackEnded ();
                SkipNext (false);
            });
        }
    }
}
