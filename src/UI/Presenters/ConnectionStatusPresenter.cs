/*
 * Keeps a connection indicator in sync with whether the service is reachable, refreshing it on
 * both connection and session status events. Activating the indicator switches between manual
 * offline mode and online, or reports that going online is impossible without a network.
 */
using System;
using Selbevio.Net.Secret;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class ConnectionStatusPresenter : Presenter<IConnectionStatusView>
    {
        public ConnectionStatusPresenter (IConnectionStatusView view) : base (view)
        {
            view.SetServiceAvailable (Session.IsSelbevioServiceAccessible);
            Session.ConnectionStatusChanged += ConnectionStatusChanged;
            Session.SessionStatusChanged += SessionStatusChanged;
            view.ConnectionStatusActivated += view_ConnectionStatusActivated;
        }

        void ConnectionStatusChanged (object sender, ConnectionStatusArgs args)
        {
            view.SetServiceAvailable (Session.IsSelbevioServiceAccessible);
        }

        void SessionStatusChanged (object sender, SessionStatusArgs args)
        {
            view.SetServiceAvailable (Session.IsSelbevioServiceAccessible);
        }

        void view_ConnectionStatusActivated (object sender, EventArgs args)
        {
            // Online goes manually offline. Offline with a network and manual offline goes back
            // online. With no network a toast is shown. Any other offline case does nothing.
            if (Session.IsSelbevioServiceAccessible) {
                Session.IsManuallyOffline = true;
            } else if (Session.IsNetworkConnectionAvailable && Session.IsManuallyOffline) {
                Session.IsManuallyOffline = false;
            } else if ( ! Session.IsNetworkConnectionAvailable ) {
                DialogManager.ShowToast (ToastType.Error, Vernacular.Catalog.GetString ("Cannot go online"));
            }
        }

        public override void Dispose ()
        {
            Session.ConnectionStatusChanged -= ConnectionStatusChanged;
            Session.SessionStatusChanged -= SessionStatusChanged;
            view.ConnectionStatusActivated -= view_ConnectionStatusActivated;
            base.Dispose ();
        }
    }
}
