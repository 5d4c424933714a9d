using Selbevio.Data;
using Selbevio.Data.Models;

namespace Selbevio.UI.Views
{
	// The current user's playlists in one ordered list (playlists may be null: none).
	public interface IPlaylistsOrderedView : IListView<Playlist>, IContextMenuView
	{
		void SetPlaylists (ListModel<Playlist> playlists);
	}
}
