using System.Collections.Generic;

using Selbevio.Data;
using Selbevio.Data.Models;

namespace Selbevio.UI.Views
{
	// Choose the playlist to add a track to: ItemActivated with a null item is the "new playlist" row.
	public interface IAddToPlaylistView : IListView<Playlist>, IHeaderedView
	{
		void SetPlaylists (IList<PlaylistGroup> groups);
		/// <summary>
		/// Dismisses this chooser screen.
		/// </summary>
		void Close ();
	}
}
