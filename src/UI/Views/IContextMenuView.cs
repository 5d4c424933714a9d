using System;

using Selbevio.Data;

namespace Selbevio.UI.Views
{
	// The action menu of a source or of a track in a source; the chosen action comes back through the events
	// (SourceContextForTracks is the source the menu's tracks belong to).
	public interface IContextMenuView : IView
	{
		event Action<Source, ContextMenuItemAction> SourceContextActionActivated;
		event Action<Track, Source, int, ContextMenuItemAction> TrackContextActionActivated;

		/// <summary>
		/// Set before showing a track's menu, so TrackContextActionActivated can name the source
		/// the track belongs to.
		/// </summary>
		Source SourceContextForTracks { set; }

		void ShowMenu (Source source, object userData);
		/// <summary>
		/// index is the track's position in its list and comes back with the chosen action.
		/// </summary>
		void ShowMenu (Track track, int index, object userData);
	}
}
