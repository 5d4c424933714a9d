/*
 * The now-playing screen raises its button, collapse and seek events, and its presenter pushes
 * into it the artwork, the album, artist and track names, the current index, the play and
 * buffering state, the download progress, the position, and the shuffle and repeat modes.
 */
using System;

using Selbevio.Player;

namespace Selbevio.UI.Views
{
	// The now-playing screen. SeekFinished gives the position chosen, in milliseconds.
	public interface IPlayerView : IView
	{
		event EventHandler PreviousClicked;
		event EventHandler NextClicked;
		event EventHandler PlayPauseClicked;
		event EventHandler CollapseClicked;
		event EventHandler ShuffleClicked;
		event EventHandler RepeatClicked;
		event Action SeekStarted;
		event Action<int> SeekFinished;

		void SetLargeIconUri (Uri uri);
		void SetFooterIconUri (Uri uri);
		void SetAlbumName (string name);
		void SetArtistName (string name);
		void SetTrackName (string name);
		void SetCurrentTrackIndex (int index);

		void SetPlayPause (bool playing);
		void SetBufferingState (bool buffering);
		void SetDownloadProgress (int percent);
		/// <summary>
		/// The view gets the position and the remaining time already as text, with the fraction as
		/// a separate number, so it does no time formatting itself.
		/// </summary>
		void SetPosition (string position, string remaining, double fraction);
		void SetShuffleState (bool shuffle);
		void SetRepeatModeState (RepeatMode mode);

		void Close ();
	}
}
