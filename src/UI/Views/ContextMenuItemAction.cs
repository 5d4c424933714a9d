/*
 * The actions a context menu offers; IContextMenuView's events hand the chosen one back.
 */
namespace Selbevio.UI.Views
{
	public enum ContextMenuItemAction
	{
		AddToCollection,
		RemoveFromCollection,
		Subscribe,
		Unsubscribe,
		SyncToMobile,
		RemoveFromMobile,
		AddToPlaylist,
		RemoveFromPlaylist,
		GoToAlbum
	}
}
