using System.Collections.Generic;

using Selbevio.Data;
using Selbevio.Data.Models;

namespace Selbevio.UI.Views
{
	// A user's playlists in groups (owned, collaborated, subscribed); ownedHeaderTitle heads the owned group.
	public interface IPlaylistsView : IListView<Playlist>, IHeaderedView, IContextMenuView
	{
		void SetPlaylists (IList<PlaylistGroup> groups, string ownedHeaderTitle);
	}
}
