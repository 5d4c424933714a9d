using System;

using Selbevio.Data;

namespace Selbevio.UI.Views
{
	// The albums of one artist in a user's collection.
	public interface IAlbumsInCollectionListView : IListModelView<Album>, IHeaderedView, IContextMenuView
	{
		event EventHandler MoreFromArtistActivated;

		/// <summary>
		/// Shows or hides the button that raises MoreFromArtistActivated, with its caption.
		/// </summary>
		void SetMoreButton (bool visible, string title);
	}
}
