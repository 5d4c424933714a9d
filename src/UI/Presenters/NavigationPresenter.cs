/*
 * Keeps the navigation view's connection indicator in step with the session, once at construction
 * and again on every connection status change.
 */
using Vernacular;

using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class NavigationPresenter : Presenter<INavigationView>
    {
        public NavigationPresenter (INavigationView view) : base (view)
        {
            Session.ConnectionStatusChanged += session_ConnectionStatusChanged;
			UpdateNetworkStatus ();
        }
        
        public override void Dispose ()
        {
            Session.ConnectionStatusChanged -= session_ConnectionStatusChanged;

            base.Dispose ();
        }

        void session_ConnectionStatusChanged (object sender, Net.Secret.ConnectionStatusArgs args)
        {
            UpdateNetworkStatus();
        }

        void UpdateNetworkStatus ()
        {
            var isConnected = Session.IsSelbevioServiceAccessible;

            // The label offers the opposite of the current state: unreachable shows "Go Online",
            // reachable shows "Go Offline".
            var text =
                (!Session.IsSelbevioServiceAccessible ? Catalog.GetString("Go Online") : Catalog.GetString("Go Offline"));

			view.SetConnectionStatus (isConnected, text);
        }
    }
}
