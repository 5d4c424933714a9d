using System;

using Selbevio.Data;
using Selbevio.Data.Models;

namespace Selbevio.UI.Views
{
	// An artist's albums and songs (MoreActivated: the type of which to show all), and the artist radio.
	public interface IArtistView : IListView<ObjectModel>, IHeaderedView, IContextMenuView
	{
		event EventHandler ArtistRadioActivated;
		/// <summary>
		/// The Type is the item type of the list to show in full, Album or Track as in SetResults.
		/// </summary>
		event Action<object, Type> MoreActivated;

		void SetArtistRadioEnabled (bool enabled);
		void SetArtistRadioLoading (bool loading);
		void SetResults (ListModel<Album> albums, ListModel<Track> tracks, long artistLength);
	}
}
