/*
 * Describes the player frontend: the status, track, position and playback mode it reports, the
 * commands a caller gives it, and events raised when these change.
 */
using System;

using Selbevio.Ipc;
using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Player.Ipc;

namespace Selbevio.Player
{
	// The player frontend held by SelbevioPlayerFrontend.Implementation
	public interface ISelbevioPlayerFrontend
	{
		event EventHandler CurrentTrackChanged;
		event EventHandler EndOfSource;
		event EventHandler StatusChanged;
		event EventHandler PositionChanged;
		event EventHandler DownloadProgressChanged;
		event EventHandler CompletedSeek;
		event EventHandler PlaybackModeChanged;
		event EventHandler SequencerResequenced;

		IMessageBus MessageBus { get; }

		PlayerStatus PreviousStatus { get; }
		PlayerStatus CurrentStatus { get; }
		bool IsPlaying { get; }
		bool IsPaused { get; }
		bool IsBuffering { get; }

		double Volume { get; set; }

		Source CurrentSource { get; }
		Track CurrentTrack { get; }
		PlaybackKey CurrentPlaybackKey { get; }
		ListModel<Track> CurrentTrackList { get; }

		TimeSpan Duration { get; }
		TimeSpan Position { get; }
		double DownloadProgress { get; }

		bool CanPause { get; }
		bool CanSeek { get; }

		bool Shuffle { get; set; }
		RepeatMode Repeat { get; set; }

		/// <summary>
		/// Two ways to load a source: by start index with the outcome passed to loadCallback, or
		/// with the track list given and the outcome returned.
		/// </summary>
		void Load (Source source, int trackIndex, Action<bool> loadCallback);
		bool Load (Source source, ListModel<Track> tracks, int trackIndex);
		void Close ();
		void CycleRepeatMode ();
		void TogglePlay ();
		void Play ();
		void Pause ();
		void Stop ();
		void SkipNext ();
		void SkipPrevious ();
		void SkipToTrackIndex (int index);
		/// <summary>
		/// Takes the target position as milliseconds, while Position and Duration are TimeSpans.
		/// </summary>
		void SeekTo (int msec);
		void ToggleShuffle ();
		/// <summary>
		/// Asks for the saved player state to be cleared, restored or saved.
		/// </summary>
		void PerformPlayerStateOperation (PlayerStateOperation operation);
	}
}
