/*
 * Handles the sign-in form. Email and password are pre-filled from Session, and a sign-in request
 * is checked for connectivity and empty fields before Session.Authenticate runs on a thread-pool
 * thread. The outcome arrives as a SessionStatusChanged event rather than as a return value. Ready
 * leads to the initial navigation, after an extra store-info carrier call for Syrafen users. A
 * drop from Connecting back to NotReady shows a login-failed dialog. Both reactions run on the
 * main thread and are skipped once the presenter is disposed.
 */
using System;
using Hyena;
using Selbevio.Data;
using Selbevio.Net;
using Selbevio.UI.Views;
using System.Threading;
using Selbevio.Sleepers;
using Selbevio.Net.Secret;
using Selbevio.MobileCarrier.Subscription;
using Selbevio.MobileCarrier;
using Selbevio.Localization;

namespace Selbevio.UI.Presenters
{
    public class SignInPresenter : Presenter<ISignInView>
    {

        public SignInPresenter (ISignInView view) : base (view)
        {
            view.Email = Session.Email;
            view.Password = Session.Password;

            Session.SessionStatusChanged += OnSessionStatusChanged;
            view.SignInActivated += OnViewSignInActivated;
        }

        public override void Dispose ()
        {
            Session.SessionStatusChanged -= OnSessionStatusChanged;
            view.SignInActivated -= OnViewSignInActivated;

            base.Dispose ();
        }

        /// <summary>
        /// Only two transitions act on the view. Any other status change leaves action null, and
        /// nothing is dispatched. The failure branch requires the previous status to be Connecting,
        /// so reaching NotReady from any other status raises no login error.
        /// </summary>
        void OnSessionStatusChanged(object sender, EventArgs e)
        {
            Action action = null;

            if (Session.CurrentSessionStatus == SessionStatus.Ready) {
                action = () => {
                    if (MobileCarrierHelper.MobileCarrierType == MobileCarrierType.Syrafen) {
                        // The carrier call's result is not inspected. Navigation proceeds once the
                        // call reports back.
                        SubscriptionHelper.SetSyrafenCarrierSubscription(result => {
                            NavigateToSpringboard();
                        }, SubscriptionOperation.StoreInfo);
                    } else {
                        NavigateToSpringboard();
                    }
                };
            } else if (Session.PreviousSessionStatus == SessionStatus.Connecting && Session.CurrentSessionStatus == SessionStatus.NotReady) {
                action = () => {
                    view.OnAuthenticationFinished (false);
                    DialogManager.Show (SelbevioCatalog.ErrorString, SelbevioCatalog.LoginFailedMessage);
                };
            }

            if (action != null) {
                ThreadAssist.ProxyToMain (() => {
                    if (!Disposed) {
                        action.Invoke ();
                    }
                });
            }
        }

        /// <summary>
        /// The order is fixed: the view is told authentication succeeded, then performs its initial
        /// navigation, then is told the session is ready.
        /// </summary>
        void NavigateToSpringboard()
        {
            if (view != null) {
                view.OnAuthenticationFinished (true);
            }

            view.DoInitialNavigation ();

            if (view != null) {
                view.OnSessionReady ();
            }
        }

        void OnViewSignInActivated (object sender, EventArgs e)
        {
            if (!Session.IsSelbevioServiceAccessible) {
                DialogManager.Show (SelbevioCatalog.NoNetworkConnection, SelbevioCatalog.SignUpInNetworkConnectionMessage);
                return;
            }

            if (String.IsNullOrEmpty (view.Email) || String.IsNullOrEmpty (view.Password)) {
                DialogManager.Show (SelbevioCatalog.ErrorString, SelbevioCatalog.LoginFormEmptyMessage);
            } else {
                view.OnAuthenticationStarted ();
                // Email and password are copied on the calling thread, so the worker authenticates
                // with the values present at the moment of the request. The manual offline flag is
                // cleared before Session.Authenticate is called.
                var email = view.Email;
                var passwd = view.Password;
                ThreadPool.QueueUserWorkItem (_ => {
                    if (Disposed) {
                        return;
                    }

                    Session.IsManuallyOffline = false;
                    Session.Authenticate (email, passwd);
                });
            }
        }
    }
}
