/*
 * Contract for a sync manager view over a list of Source items. It shows two status lines and a
 * progress indicator, and lets the caller enable and relabel the sync button and hide the footer.
 */
using System;

using Selbevio.Data;

namespace Selbevio.UI.Views
{
	public interface ISyncManagerView : IContextMenuView, IHeaderedView, IView,
		IListView<Source>, IListModelView<Source>, IListViewEvents<Source>
	{
		event EventHandler SyncButtonActivated;

		void SetPrimaryStatusText(string primary);
		void SetSecondaryStatusText(string secondary);

		/// <summary>
		/// Progress only shows when visible is true, so the caller can hide the indicator without
		/// clearing the value.
		/// </summary>
		void SetProgress(bool visible, int progress);
		void SetSyncButtonEnabled(bool enabled);
		void SetSyncButtonText(string text);

		void SetFooterHidden(bool hidden);
	}
}
