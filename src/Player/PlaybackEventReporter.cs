using System;

using Hyena;

using Selbevio.Data;

namespace Selbevio.Player
{
    // Reports the backend's playback to the service. The events of the current track (play, time, pause,
    // resume, skip, finish) go to a UserEventLog, which uploads them with "uploadEvents" (or keeps them until
    // the service is accessible); the claim of being the account's active player goes to "updateActivePlayer".
    //
    // TrackStarted (the backend's NotifyTrackReady) logs the play event of Player.CurrentTrack and starts the
    // subclass's event timer; on each tick a "time" event is logged when the position has passed another
    // TIME_EVENT_INTERVAL. Pause stops the timer and resume starts it again; a skip or the end closes the track.
    // Skips, pauses and resumes before a track has started are not logged.
    public abstract class PlaybackEventReporter
    {
        private const string TAG = "PlaybackEventReporter";

        private static readonly TimeSpan TIME_EVENT_INTERVAL = TimeSpan.FromSeconds (30);

        private readonly object monitor = new object ();
        private readonly UserEventLog event_log;

        // The track whose play event was logged, until it is skipped or ends
        private Track reported_track;
        private TimeSpan next_time_event;

        protected PlaybackEventReporter ()
        {
            event_log = new UserEventLog ();
        }

        public SelbevioPlayerBackend Player { get; set; }

        protected abstract void StartEventTimer ();
        protected abstract void StopEventTimer ();

        public void TrackStarted ()
        {
            var stream = Player.CurrentStream;
            var track = Player.CurrentTrack;
            if (track == null) {
                Log.Warning (TAG, "TrackStarted without a current track");
                return;
            }

            lock (monitor) {
                reported_track = track;
                next_time_event = TIME_EVENT_INTERVAL;
            }

            event_log.StartedPlaying (track, stream != null && stream.IsOfflineStreamable, Player.CurrentSourceKey);
            StartEventTimer ();
        }

        public void TrackEnded ()
        {
            var track = CloseTrack ();
            if (track != null) {
                event_log.FinishedPlaying (track);
            }
        }

        public void TrackSkipped ()
        {
            var position = Player.Position;
            var track = CloseTrack ();
            if (track != null) {
                event_log.SkippedTrack (track, position);
            }
        }

        public void TrackPaused ()
        {
            Track track;
            lock (monitor) {
                track = reported_track;
            }

            if (track != null) {
                StopEventTimer ();
                event_log.PausedTrack (track, Player.Position);
            }
        }

        public void TrackResumed ()
        {
            Track track;
            lock (monitor) {
                track = reported_track;
            }

            if (track != null) {
                event_log.ResumedTrack (track, Player.Position);
                StartEventTimer ();
            }
        }

        // The next "time" event is the first interval mark after the new position
        public void TrackSeek (TimeSpan position)
        {
            lock (monitor) {
                next_time_event = NextTimeEvent (position);
            }
        }

        // Asks "updateActivePlayer" to make this device the account's active player: onSuccess when the service
        // agrees, onPlayingElsewhere when another device is the active player (callbacks on the main thread).
        // A failed request calls neither.
        public void UpdateActivePlayer (bool manualPlay, Action onPlayingElsewhere, Action onSuccess)
        {
            Session.WebService.UpdateActivePlayer (result => {
                if (!result.Success) {
                    Log.Warning (TAG, result.Exception, "Could not update the active player");
                } else if (result.Result) {
                    onSuccess ();
                } else {
                    onPlayingElsewhere ();
                }
            }, manualPlay);
        }

        protected void NotifyEventTimerTick ()
        {
            var position = Player.Position;
            Track track;
            TimeSpan passed;

            lock (monitor) {
                track = reported_track;
                if (track == null || position < next_time_event) {
                    return;
                }
                next_time_event = NextTimeEvent (position);
                passed = next_time_event - TIME_EVENT_INTERVAL;
            }

            event_log.PlayedPastTime (track, passed);
        }

        private Track CloseTrack ()
        {
            Track track;
            lock (monitor) {
                track = reported_track;
                reported_track = null;
            }

            StopEventTimer ();
            return track;
        }

        private static TimeSpan NextTimeEvent (TimeSpan position)
        {
            long passed = position.Ticks / TIME_EVENT_INTERVAL.Ticks;
            return TimeSpan.FromTicks ((passed + 1) * TIME_EVENT_INTERVAL.Ticks);
        }
    }
}
