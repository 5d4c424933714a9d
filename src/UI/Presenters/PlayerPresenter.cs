using System;
using Selbevio.Data;
using Selbevio.Player;
using Selbevio.UI.Views;
using Selbevio.Util;

namespace Selbevio.UI.Presenters
{
    /// <summary>
    /// Drives the full player view. User seeks are reconciled with the player's own position
    /// reports so the seek bar does not jump back.
    /// </summary>
    public class PlayerPresenter : Presenter<IPlayerView>
    {
        private const string TAG = "PlayerPresenter";

        // If you seek to 50% (for example) in a 3:00 long track, you would expect an update
        // to the seek events. You can also get the same effect if the track is actually
        // around 3 seconds. Therefore, have a grace period of X seconds, for which we've
        // requested a seek, during which we wait for the player to tell us some position
        // event which it is close enough to where we asked to seek to.
        private static readonly TimeSpan SEEK_WAIT_TIME_AND_VARIANCE = TimeSpan.FromSeconds (10);

        // Fired by the player to let us know to update the UI with where the player is in the track.
        // However, if the user has been actively seeking, the player doesn't know that, but continues
        // to fire out events about where the track is... causing the seek bar to shake from side to
        // side as the track is playing. Therefore, when the user begins seeking to a new position,
        // we'll stop caring about the player's updated positions until the player has aligned with
        // where the user has asked it to seek.
        private bool ignore_position_events = false;

        // Keeps track of whether the user has finished seeking to a new position.
        private bool is_user_seeking = false;

        // When the user finishes seeking to a new position for the track, we record that
        // position so that we can compare to the incoming position events from the player to
        // detect when the player & seek bar have aligned.
        private TimeSpan user_seeked_to_position;

        /// <summary>
        /// Every frontend and view subscription made here has a matching removal in Dispose; keep
        /// the two lists in step.
        /// </summary>
        public PlayerPresenter (IPlayerView view) : base (view)
        {
            SelbevioPlayerFrontend.SequencerResequenced += SelbevioPlayerFrontend_SequencerResequenced;
            SelbevioPlayerFrontend.StatusChanged += SelbevioPlayerFrontend_StatusChanged;
            SelbevioPlayerFrontend.DownloadProgressChanged += SelbevioPlayerFrontend_DownloadProgressChanged;
            SelbevioPlayerFrontend.PositionChanged += SelbevioPlayerFrontend_PositionChanged;
            SelbevioPlayerFrontend.CurrentTrackChanged += SelbevioPlayerFrontend_TrackChanged;
            SelbevioPlayerFrontend.EndOfSource += SelbevioPlayerFrontend_EndOfSource;
            SelbevioPlayerFrontend.PlaybackModeChanged += SelbevioPlayerFrontend_PlaybackModeChanged;

            view.PreviousClicked += view_PreviousClicked;
            view.NextClicked += view_NextClicked;
            view.PlayPauseClicked += view_PlayPauseClicked;
            view.CollapseClicked += view_CollapseClicked;
            view.ShuffleClicked += view_ShuffleClicked;
            view.RepeatClicked += view_RepeatClicked;
            view.SeekStarted += view_SeekStarted;
            view.SeekFinished += view_SeekFinished;

            UpdatePlayerView ();
        }

        public override void Dispose()
        {
            SelbevioPlayerFrontend.SequencerResequenced -= SelbevioPlayerFrontend_SequencerResequenced;
            SelbevioPlayerFrontend.StatusChanged -= SelbevioPlayerFrontend_StatusChanged;
            SelbevioPlayerFrontend.DownloadProgressChanged -= SelbevioPlayerFrontend_DownloadProgressChanged;
            SelbevioPlayerFrontend.PositionChanged -= SelbevioPlayerFrontend_PositionChanged;
            SelbevioPlayerFrontend.CurrentTrackChanged -= SelbevioPlayerFrontend_TrackChanged;
            SelbevioPlayerFrontend.EndOfSource -= SelbevioPlayerFrontend_EndOfSource;
            SelbevioPlayerFrontend.PlaybackModeChanged -= SelbevioPlayerFrontend_PlaybackModeChanged;

            view.PreviousClicked -= view_PreviousClicked;
            view.NextClicked -= view_NextClicked;
            view.PlayPauseClicked -= view_PlayPauseClicked;
            view.CollapseClicked -= view_CollapseClicked;
            view.ShuffleClicked -= view_ShuffleClicked;
            view.RepeatClicked -= view_RepeatClicked;
            view.SeekStarted -= view_SeekStarted;
            view.SeekFinished -= view_SeekFinished;

            base.Dispose();
        }

        /// <summary>
        /// Disposed is checked inside UpdateDownloadProgress, not here.
        /// </summary>
        private void SelbevioPlayerFrontend_DownloadProgressChanged (object sender, System.EventArgs e)
        {
            UpdateDownloadProgress ();
        }

        private void SelbevioPlayerFrontend_SequencerResequenced (object sender, System.EventArgs e)
        {
            if (Disposed) {
                return;
            }

            UpdatePlayerView ();
        }

        private void SelbevioPlayerFrontend_PositionChanged (object sender, System.EventArgs e)
        {
            UpdatePosition ();
        }

        private void SelbevioPlayerFrontend_EndOfSource (object sender, EventArgs e)
        {
            if (Disposed) {
                return;
            }

            // Clear any pending seek wait so that it cannot suppress position updates once
            // playback moves on.
            ignore_position_events = false;
            UpdatePlayPause ();

            view.Close ();
        }

        private void SelbevioPlayerFrontend_TrackChanged (object sender, System.EventArgs e)
        {
            if (Disposed) {
                return;
            }

            // Semi-hack to immediately update the play/pause button on track change, rather than
            // waiting for a player state change to bubble up to turn on the buffering indicator.
            view.SetBufferingState (true);

            // A seek target from the previous track means nothing for the new one, so position
            // updates resume at once.
            ignore_position_events = false;
            UpdatePlayPause ();
            UpdatePlayerTrack ();
        }

        private void SelbevioPlayerFrontend_StatusChanged (object sender, System.EventArgs e)
        {
            if (Disposed) {
                return;
            }

            UpdateBufferingState ();
            UpdatePlayPause ();
        }

        private void SelbevioPlayerFrontend_PlaybackModeChanged (object sender, System.EventArgs e)
        {
            UpdateShuffleRepeat ();
        }

        private void view_ShuffleClicked (object sender, System.EventArgs e)
        {
            SelbevioPlayerFrontend.ToggleShuffle ();
        }

        private void view_RepeatClicked (object sender, System.EventArgs e)
        {
            SelbevioPlayerFrontend.CycleRepeatMode ();
        }

        private void view_PreviousClicked (object sender, System.EventArgs e)
        {
            // This is a semi-hack to make the play/pause button go into playing/buffering state.
            view.SetBufferingState (true);
            SelbevioPlayerFrontend.SkipPrevious ();
        }

        private void view_NextClicked (object sender, System.EventArgs e)
        {
            // This is a semi-hack to make the play/pause button go into playing/buffering state.
            view.SetBufferingState (true);
            SelbevioPlayerFrontend.SkipNext ();
        }

        private void view_PlayPauseClicked (object sender, System.EventArgs e)
        {
            // This is a semi-hack to move the button into its new state immediately,
            // rather than waiting for the player to report the status change.
            UpdatePlayPause (!SelbevioPlayerFrontend.IsPlaying);
            // IsPlaying is read before TogglePlay, so its inverse is the state the button is about
            // to show.
            SelbevioPlayerFrontend.TogglePlay ();
        }

        private void view_CollapseClicked (object sender, System.EventArgs e)
        {
            view.Close ();
        }

        private void view_SeekStarted ()
        {
            // On a stream that cannot seek, the bar drag is ignored and player positions keep
            // flowing.
            if (SelbevioPlayerFrontend.CanSeek) {
                ignore_position_events = true;
                is_user_seeking = true;
            }
        }

        private void view_SeekFinished (int msec)
        {
            if (SelbevioPlayerFrontend.CanSeek) {
                SelbevioPlayerFrontend.SeekTo (msec);

                is_user_seeking = false;
                // Kept so that UpdatePosition can tell when the player has reached the requested
                // spot.
                user_seeked_to_position = TimeSpan.FromMilliseconds (msec);

                // Wait the grace period before listening to player PositionChanged events again.
                Hyena.Future.ScheduleOnce (SEEK_WAIT_TIME_AND_VARIANCE, () => ignore_position_events = false, Hyena.ThreadAssist.ProxyToMain);
            }
        }

        private void UpdatePlayerView ()
        {
            if (Disposed) {
                return;
            }

            // Refreshes every part of the view from the frontend's current state.
            UpdatePosition ();
            UpdateDownloadProgress ();
            UpdateShuffleRepeat ();
            UpdatePlayPause ();
            UpdatePlayerTrack ();
            UpdateBufferingState ();
        }

        private void UpdatePlayerTrack ()
        {
            if (Disposed) {
                return;
            }

            Track track = SelbevioPlayerFrontend.CurrentTrack;
            if (track != null) {
                view.SetLargeIconUri (track.IconUri);
                view.SetFooterIconUri (track.IconUri);
                view.SetAlbumName (track.AlbumName);
                view.SetArtistName (track.ArtistName);
                view.SetTrackName (track.Name);

                // Only set when there is a current track; otherwise the previous track's details
                // stay on screen.
                view.SetCurrentTrackIndex (SelbevioPlayerFrontend.CurrentPlaybackKey.SequencerIndex);
            }
        }

        private void UpdatePlayPause ()
        {
            UpdatePlayPause (SelbevioPlayerFrontend.IsPlaying);
        }

        private void UpdatePlayPause (bool playing)
        { 
            if (Disposed) {
                return;
            }

            view.SetPlayPause (playing);
        }

        private void UpdateDownloadProgress ()
        {
            if (Disposed) {
                return;
            }

            // DownloadProgress is scaled by 100 and truncated, e.g. 0.456 becomes 45.
            view.SetDownloadProgress ((int) (100 * SelbevioPlayerFrontend.DownloadProgress));
        }

        private void UpdatePosition ()
        {
            if (Disposed) {
                return;
            }

            // User is live-updating the seek bar, we don't want the player's changes to interfere with that.
            if (is_user_seeking) {
                return;
            }

            // If the user has just finished seeking on the seek bar to a new position, the player will be a bit slow to
            // catch up with the user. Therefore, we'll ignore player events until it has aligned with the user's position,
            // or until the grace period has expired.
            if (ignore_position_events) {
                // The same 10 seconds also serves as the match tolerance. After a seek to 1:30, a
                // report of 1:38 ends the wait, while 1:45 is still ignored.
                if (Math.Abs ((user_seeked_to_position - SelbevioPlayerFrontend.Position).TotalSeconds) <= SEEK_WAIT_TIME_AND_VARIANCE.TotalSeconds) {
                    ignore_position_events = false;
                } else {
                    return;
                }
            }

            double percentage = 0.0d;
            TimeSpan position = SelbevioPlayerFrontend.Position;
            TimeSpan duration = SelbevioPlayerFrontend.Duration;

            // could be slightly greater than duration, until it's done buffering
            if (position > duration) {
                // Clamping keeps remaining from going negative and the fraction from going above
                // 1.
                duration = position;
            }

            TimeSpan remaining = duration - position;
            // A zero duration leaves percentage at 0 and avoids dividing by zero. For example, 45
            // s of 180 s gives 0.25 with 2:15 remaining.
            if (duration > TimeSpan.Zero) {
                percentage = (double) position.Ticks / duration.Ticks;
            }

            view.SetPosition (position.ToPlayerString (false), remaining.ToPlayerString (true), percentage);
        }

        private void UpdateShuffleRepeat ()
        {
            if (Disposed) {
                return;
            }

            view.SetShuffleState (SelbevioPlayerFrontend.Shuffle);
            view.SetRepeatModeState (SelbevioPlayerFrontend.Repeat);
        }

        private void UpdateBufferingState ()
        {
            if (Disposed) {
                return;
            }

            view.SetBufferingState (SelbevioPlayerFrontend.IsBuffering);
        }
    }
}
