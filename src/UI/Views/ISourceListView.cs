/*
 * Contract for a view listing tracks from one source. It combines source display, context menus
 * and list events, and adds a more-from-artist button with a caller-set title.
 */
using System;

using Selbevio.Data;

namespace Selbevio.UI.Views
{
	public interface ISourceListView : IContextMenuView, IHeaderedView, ISourceView, IView,
		IListModelView<Track>, IListView<Track>, IListViewEvents<Track>
	{
		event EventHandler MoreFromArtistActivated;

		void SetDisplayArtists(bool display_artists);
		void SetMoreButton(bool visible, string title);
	}
}
