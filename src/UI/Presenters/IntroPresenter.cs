/*
 * Drives the intro screen: it routes sign-up, sign-in and server-choice taps, and tells the view
 * when the session becomes ready. Sign-up first checks that the service is reachable. Then, on a
 * worker thread, it clears manual offline mode, authenticates the app temporarily and asks whether
 * invites are allowed, choosing the sign-up or invalid-region screen from the answer. The server
 * picker writes Session.UseDevServer and Session.LocalDevServerBaseUri, and every change ends in
 * SetDevServerText so the label matches them. Dispose removes the four handlers added in the
 * constructor.
 */
using System;

using Vernacular;
using Hyena;

using Selbevio.MobileCarrier;
using Selbevio.Localization;
using System.Collections.Generic;
using Selbevio.UI.Views;

namespace Selbevio.UI.Presenters
{
    public class IntroPresenter : Presenter<IIntroView>
    {
        /// <summary>
        /// Address used by the Localhost choice; SetDevServerText shows it verbatim, giving "Using
        /// Server: localhost:8000".
        /// </summary>
        const string LocalhostServer = "localhost:8000";
        
        public IntroPresenter (IIntroView view) : base (view)
        {
            view.LaunchSignUp += OnLaunchSignUp;
            view.SignInActivated += OnSignInActivated;
            view.ChooseServerActivated += OnChooseServerActivated;
            Session.SessionStatusChanged += OnSessionStatusChanged;

            // The label is set from the current Session values before the user makes any choice.
            SetDevServerText();
            
            // Only for this carrier type are the subscribe button and extra info texts replaced
            // here; other carriers leave them untouched.
            if (MobileCarrierHelper.MobileCarrierType == MobileCarrierType.Syrafen)
            {
                view.SetSubscribeButtonText(Catalog.GetString("Get [product_name] Unlimited Subscription"));
                view.SetSubscriptionExtraInfoText(Catalog.GetString("Free 30 day trial when adding your SYRAFEN account - or use a gift card."));
            }
            
            // Check for an existing password, in which case skip directly to ISignInView
            if (Session.Password != null)
            {
				OnSignInActivated(this, EventArgs.Empty);
            }

            view.ShowDevServerOptions(false);
        }
        
        public override void Dispose()
        {
            view.LaunchSignUp -= OnLaunchSignUp;
            view.SignInActivated -= OnSignInActivated;
            view.ChooseServerActivated -= OnChooseServerActivated;
			Session.SessionStatusChanged -= OnSessionStatusChanged;
            
            base.Dispose();
        }
        
        void OnSessionStatusChanged(object sender, EventArgs e)
        {
            // Other status values are ignored, so the view only hears about the Ready state.
            if (Session.CurrentSessionStatus == Net.Secret.SessionStatus.Ready) {
                view.OnSessionReady();
            }
        }

        void OnLaunchSignUp(object sender, EventArgs e)
        {
            if (!Session.IsSelbevioServiceAccessible) {
                DialogManager.Show(SelbevioCatalog.NoNetworkConnection, SelbevioCatalog.SignUpInNetworkConnectionMessage, true);
            } else {
                // The network calls start from a thread-pool thread, and each nested callback
                // rechecks Disposed because the presenter may be torn down while waiting.
                System.Threading.ThreadPool.QueueUserWorkItem((_) => {
                    if (Disposed)
                        return;
    
                    // This ensures that we aren't stuck in offline mode if somehow the switch is wrong here
                    Session.IsManuallyOffline = false;
    
                    Session.WebService.TemporaryApplicationAuthenticate(() =>
                        {
                            if (Disposed)
                                return;
    
                            Session.WebService.CheckInviteAllowed((response) =>
                            {
                                if (Disposed)
                                    return;
    
                                // A true result sends the user to sign-up; false sends them to the
                                // invalid-region screen instead.
                                if (response.Result)
                                    NavigationManager.Navigate(typeof(ISignUpView));
                                else
                                    NavigationManager.Navigate(typeof(IInvalidRegionView));
                            });
                        });
                });
            }
        }
        
        void OnSignInActivated(object sender, EventArgs e)
        {
			NavigationManager.Navigate(typeof(ISignInView));
        }
        
        void OnChooseServerActivated(object sender, EventArgs args)
        {
            // Three buttons map to three handlers: Production clears the dev settings, Custom asks
            // for an address, and Localhost uses LocalhostServer.
            var buttonData = new Dictionary<DialogButtonType, DialogButtonAttributes>() {
                {
                    DialogButtonType.Affirmative,
                    new DialogButtonAttributes() {
                        Title = "Production",
                        Activated = OnProdServerActivated,
                    }
                },
                {
                    DialogButtonType.Other0,
                    new DialogButtonAttributes() {
                        Title = "Custom",
                        Activated = OnCustomDevServerActivated,
                    }
                },
                {
                    DialogButtonType.Other1,
                    new DialogButtonAttributes() {
                        Title = "Localhost",
                        Activated = OnLocalServerActivated,
                    }
                }
            };
            DialogManager.Show("Select server", "Select the desired server:", buttonData);
        }

        void OnProdServerActivated(object sender, EventArgs e)
        {
            Session.UseDevServer = false;
            // The custom address is cleared too, so a later switch to dev shows "Dev" unless a new
            // address is set.
            Session.LocalDevServerBaseUri = null;

            SetDevServerText();
        }
        
        void OnCustomDevServerActivated(object sender, EventArgs e)
        {
            var fields = new List<DialogInputField>() {
                new DialogInputField() {
                    // The field is prefilled with the current address; OK passes whatever the
                    // field holds, and a null or empty value makes SetDevServerText report "Dev".
                    Hint = "Leave blank to use dev",
                    Name = "ip_address",
                    Value = Session.LocalDevServerBaseUri
                }
            };
            var buttonData = new Dictionary<DialogButtonType, DialogButtonAttributes>() {
                {DialogButtonType.Affirmative,
                    new DialogButtonAttributes() {
                        Title = Catalog.GetString("OK"),
                        Activated = (o, args) => SetCustomDevServer(args.FieldData["ip_address"])
                    }
                }
            };

            DialogManager.Show("Enter local IP address:", null, buttonData, fields);
        }

        void OnLocalServerActivated(object sender, EventArgs e)
        {
            SetCustomDevServer(LocalhostServer);
        }

        void SetCustomDevServer(string server)
        {
            Session.UseDevServer = true;
            Session.LocalDevServerBaseUri = server;

            SetDevServerText();
        }

        void SetDevServerText()
        {
            // Shows Production when the dev flag is off, and otherwise the custom address, or
            // "Dev" when that is null or empty. Example: UseDevServer true and
            // LocalDevServerBaseUri "" gives "Using Server: Dev".
            var server = !Session.UseDevServer ? "Production" :
                String.IsNullOrEmpty(Session.LocalDevServerBaseUri) ? "Dev" : Session.LocalDevServerBaseUri;
            view.SetDevServerText(String.Format("Using Server: {0}", server));
        }
    }
}
