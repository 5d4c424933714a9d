using System;

namespace Selbevio.UI.Views
{
	// What the user does on a list: activate an item, ask for its actions (userData: where, e.g. the anchor of
	// the menu), load (drag to refresh, scroll to the end: index is the last item shown, or refresh), go online.
	public interface IListViewEvents<T>
	{
		/// <summary>
		/// int is the item's position in the list shown, and T is the item itself.
		/// </summary>
		event Action<object, int, T> ItemActivated;
		event Action<object, int, T, object> ItemActionActivated;
		event ListLoadHandler LoadActivated;
		event EventHandler GoOnlineActivated;
	}
}
