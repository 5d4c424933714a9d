/*
 * Keeps the online-only springboard destinations in step with the connection state and passes
 * destination taps to navigation. The state is recomputed at construction and on every connection
 * change, and is applied to the view on the main thread.
 */
using System;
using System.Collections.Generic;
using Selbevio.Net.Secret;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
	public class SpringboardPresenter : Presenter<ISpringboardView>
	{
		/// <summary>
		/// These destinations depend on the service and are the only ones UpdateView changes.
		/// </summary>
		readonly List<Type> online_destinations =
			new List<Type> {typeof(IQueueView), typeof(IHeavyRotationView),
				typeof(IActivityStreamView), typeof(IHistoryView), typeof(INewReleasesView),
				typeof(ITopChartsView), typeof(IRecommendedView)};
		
		public SpringboardPresenter(ISpringboardView view) : base(view)
		{
			Session.ConnectionStatusChanged += Session_ConnectionStatusChanged;
			view.DestinationActivated += view_DestinationActivated;
			UpdateView();
		}

		public override void Dispose ()
		{
			Session.ConnectionStatusChanged -= Session_ConnectionStatusChanged;
			view.DestinationActivated -= view_DestinationActivated;
	
			base.Dispose();
		}
		
		void Session_ConnectionStatusChanged (object sender, ConnectionStatusArgs e)
		{
			UpdateView();
		}

		void view_DestinationActivated(object sender, Type destination)
		{
			NavigationManager.Navigate(destination);
		}
		
		void UpdateView()
		{
			// active requires a reachable service. enabled also holds when the user went offline
			// manually but can go back online. Both values are read on the calling thread before
			// being applied on the main thread.
			var active = Session.IsSelbevioServiceAccessible;
			var enabled = Session.IsSelbevioServiceAccessible ||
				Session.IsManuallyOfflineAndCanGoOnline;
			Hyena.ThreadAssist.ProxyToMain(delegate{
				online_destinations.ForEach(destination => view.SetDestinationEnabled(destination, active, enabled));
			});
		}
	}
}
