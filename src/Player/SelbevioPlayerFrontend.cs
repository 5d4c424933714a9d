/*
 * A static facade over one player frontend implementation held by ImplementationContainer: each
 * event, property and command forwards to Implementation. Most members call AssertImplementation
 * first, so an implementation has to be set before they are used. IsPlaying, IsPaused and
 * IsBuffering instead report false when none is set. A testing helper at the end makes random
 * skips at random intervals.
 */
using System;

using Hyena;

using Selbevio.Ipc;
using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Player.Ipc;

namespace Selbevio.Player
{
	public class SelbevioPlayerFrontend : ImplementationContainer<ISelbevioPlayerFrontend>
	{
		private const string TAG = "SelbevioPlayerFrontend";

		/// <summary>
		/// These accessors keep no handler list of their own. Each subscription is stored on the
		/// implementation's event, so removal has to go through the facade while that same
		/// implementation is in place, or the handler stays attached to it.
		/// </summary>
		public static event EventHandler CurrentTrackChanged
		{
			add { AssertImplementation (); Implementation.CurrentTrackChanged += value; }
			remove { AssertImplementation (); Implementation.CurrentTrackChanged -= value; }
		}
		
		public static event EventHandler EndOfSource
		{
			add { AssertImplementation (); Implementation.EndOfSource += value; }
			remove { AssertImplementation (); Implementation.EndOfSource -= value; }
		}
		
		public static event EventHandler StatusChanged
		{
			add { AssertImplementation (); Implementation.StatusChanged += value; }
			remove { AssertImplementation (); Implementation.StatusChanged -= value; }
		}
		
		public static event EventHandler PositionChanged
		{
			add { AssertImplementation (); Implementation.PositionChanged += value; }
			remove { AssertImplementation (); Implementation.PositionChanged -= value; }
		}
		
		public static event EventHandler DownloadProgressChanged
		{
			add { AssertImplementation (); Implementation.DownloadProgressChanged += value; }
			remove { AssertImplementation (); Implementation.DownloadProgressChanged -= value; }
		}
		
		public static event EventHandler CompletedSeek
		{
			add { AssertImplementation (); Implementation.CompletedSeek += value; }
			remove { AssertImplementation (); Implementation.CompletedSeek -= value; }
		}
		
		public static event EventHandler PlaybackModeChanged
		{
			add { AssertImplementation (); Implementation.PlaybackModeChanged += value; }
			remove { AssertImplementation (); Implementation.PlaybackModeChanged -= value; }
		}
		
		public static event EventHandler SequencerResequenced
		{
			add { AssertImplementation (); Implementation.SequencerResequenced += value; }
			remove { AssertImplementation (); Implementation.SequencerResequenced -= value; }
		}

		public static IMessageBus MessageBus {
			get { AssertImplementation (); return Implementation.MessageBus; }
		}

		public static PlayerStatus PreviousStatus {
			get { AssertImplementation (); return Implementation.PreviousStatus; }
		}
		
		public static PlayerStatus CurrentStatus {
			get { AssertImplementation (); return Implementation.CurrentStatus; }
		}

		/// <summary>
		/// Unlike the asserting members, these three checks can be called before an implementation
		/// exists, because the &amp;&amp; short-circuits and yields false.
		/// </summary>
		public static bool IsPlaying {
			get { return Implementation != null && Implementation.IsPlaying; }
		}

		public static bool IsPaused {
			get { return Implementation != null && Implementation.IsPaused; }
		}

		public static bool IsBuffering {
			get { return Implementation != null && Implementation.IsBuffering; }
		}

		/// <summary>
		/// The value is passed straight through in both directions, with no range check at this
		/// level.
		/// </summary>
		public static double Volume {
			get { AssertImplementation (); return Implementation.Volume; }
			set { AssertImplementation (); Implementation.Volume = value; }
		}

		public static Source CurrentSource {
			get { AssertImplementation (); return Implementation.CurrentSource; }
		}
		
		public static Track CurrentTrack {
			get { AssertImplementation (); return Implementation.CurrentTrack; }
		}
		
		public static PlaybackKey CurrentPlaybackKey {
			get { AssertImplementation (); return Implementation.CurrentPlaybackKey; }
		}
		
		public static ListModel<Track> CurrentTrackList {
			get { AssertImplementation (); return Implementation.CurrentTrackList; }
		}
		
		public static TimeSpan Duration {
			get { AssertImplementation (); return Implementation.Duration; }
		}
		
		public static TimeSpan Position {
			get { AssertImplementation (); return Implementation.Position; }
		}
		
		public static double DownloadProgress {
			get { AssertImplementation (); return Implementation.DownloadProgress; }
		}
		
		public static bool CanPause {
			get { AssertImplementation (); return Implementation.CanPause; }
		}

		public static bool CanSeek {
			get { AssertImplementation (); return Implementation.CanSeek; }
		}

		/// <summary>
		/// Shuffle and Repeat forward reads and writes unchanged, with no value checks here.
		/// </summary>
		public static bool Shuffle {
			get { AssertImplementation (); return Implementation.Shuffle; }
			set { AssertImplementation (); Implementation.Shuffle = value; }
		}

		public static RepeatMode Repeat {
			get { AssertImplementation (); return Implementation.Repeat; }
			set { AssertImplementation (); Implementation.Repeat = value; }
		}

		/// <summary>
		/// Returns nothing and passes trackIndex, which defaults to 0, and the optional
		/// loadedCallback along. When the callback runs and what its bool means is left to the
		/// implementation.
		/// </summary>
		public static void Load (Source source, int trackIndex = 0, Action<bool> loadedCallback = null)
		{
			AssertImplementation ();
			Implementation.Load (source, trackIndex, loadedCallback);
		}
		
		/// <summary>
		/// This overload takes an explicit track list with the source and returns the
		/// implementation's bool directly, so the caller gets the result without a callback.
		/// </summary>
		public static bool Load (Source source, Data.Models.ListModel<Track> tracks, int trackIndex = 0)
		{
			AssertImplementation ();
			return Implementation.Load (source, tracks, trackIndex);
		}

		public static void Close ()
		{
			AssertImplementation ();
			Implementation.Close ();
		}
		
		public static void CycleRepeatMode ()
		{
			AssertImplementation ();
			Implementation.CycleRepeatMode ();
		}

		public static void TogglePlay ()
		{
			AssertImplementation ();
			Implementation.TogglePlay ();
		}
		
		public static void Play ()
		{
			AssertImplementation ();
			Implementation.Play ();
		}

		public static void Pause ()
		{
			AssertImplementation ();
			Implementation.Pause ();
		}

		public static void Stop ()
		{
			AssertImplementation ();
			Implementation.Stop ();
		}

		public static void SkipNext ()
		{
			AssertImplementation ();
			Implementation.SkipNext ();
		}

		public static void SkipPrevious ()
		{
			AssertImplementation ();
			Implementation.SkipPrevious ();
		}
		
		public static void SkipToTrackIndex(int index) {
			AssertImplementation ();
			Implementation.SkipToTrackIndex(index);
		}

		/// <summary>
		/// The position is given as an int in milliseconds and forwarded unchanged, with no bounds
		/// check against Duration here.
		/// </summary>
		public static void SeekTo (int msec)
		{
			AssertImplementation ();
			Implementation.SeekTo (msec);
		}

		public static void ToggleShuffle ()
		{
			AssertImplementation ();
			Implementation.ToggleShuffle ();
		}

		public static void PerformPlayerStateOperation (PlayerStateOperation operation)
		{
			AssertImplementation ();
			Implementation.PerformPlayerStateOperation (operation);
		}

		#region Testing Helpers
		
		/// <summary>
		/// One Random instance serves both the delays and the skip choice. Next(30, 90) excludes
		/// 90, so delays run from 30 to 89 whole seconds.
		/// </summary>
		private static Random random = new Random ();
		/// <summary>
		/// Created on the first AddGorilla call and reused afterwards, so each later call schedules
		/// the same handler again.
		/// </summary>
		private static FutureHandler<object> gorilla_handler;
		
		public static void AddGorilla ()
		{
			// This is the first delay; for example, random.Next(30, 90) returning 45 gives a 45
			// second wait before the first skip.
			var dt = TimeSpan.FromSeconds (random.Next (30, 90));
			
			if (gorilla_handler == null) {
				gorilla_handler = new FutureHandler<object> (future => {
					try {
						// Next(0, 2) yields 0 or 1, so SkipPrevious and SkipNext are picked with
						// equal odds.
						if (random.Next (0, 2) == 0) {
							SkipPrevious ();
						} else {
							SkipNext ();
						}
					} catch (Exception e) {
						Hyena.Log.Warning (TAG, e, "Failed to poke frontend");
					}
					// Each run returns a fresh 30 to 89 second span to Future.
					return TimeSpan.FromSeconds (random.Next (30, 90));
				});
			}
			
			Future.Schedule (dt, gorilla_handler);
		}
		
		#endregion
	}
}
