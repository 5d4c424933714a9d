/*
 * The shared surface of list screens: the presenter sets State, the loading indicators, drag
 * refresh and the empty or error texts, while IListViewEvents carries the user's actions back.
 */
using System;

namespace Selbevio.UI.Views
{
	public interface IListView<T> : IView, IListViewEvents<T>
	{
		ListViewState State { get; set; }
		bool ShowDragLoadingIndicator { get; set; }
		bool ShowScrollLoadingIndicator { get; set; }

		void EnableDragRefresh ();
		void DisableDragRefresh ();
		void SetDragRefreshUpdateTime (DateTime time);

		void SetEmptyText (string primary, string secondary);
		void SetErrorText (string text, bool serviceAccessible, bool manuallyOfflineAndCanGoOnline);
	}
}
