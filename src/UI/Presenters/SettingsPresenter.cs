/*
 * Drives the settings screen: account name, email and icon, membership text, connection status,
 * the high-quality streaming and auto-sync choices, and the subscribe, gift-card and legal-link
 * actions. The constructor fills the view from Session and then subscribes to Session,
 * SubscriptionMonitor and view events, all of which Dispose removes again. A refresh reloads the
 * current user and then rewrites the membership text, while the network and sync sections are
 * rewritten at once from Session settings. The gift-card and carrier subscribe flows set
 * SubscriptionMonitor.SuppressNagEvents while their dialogs are up and clear it from a dialog
 * button.
 */
using System;
using System.Collections.Generic;
using Selbevio.Data;
using Selbevio.Net;
using Selbevio.UI.Views;
using Hyena;
using Vernacular;
using Selbevio.Services;
using Selbevio.Net.Secret;
using Selbevio.Sleepers;
using Selbevio.Player;
using Selbevio.Local;
using Selbevio.MobileCarrier;
using Selbevio.MobileCarrier.Subscription;
using Selbevio.Localization;

namespace Selbevio.UI.Presenters
{
    public class SettingsPresenter : Presenter<ISettingsView>
    {
        public bool AllowEmptyLogReasons { get; set; }

        const string TAG = "SettingsPresenter";

        /// <summary>
        /// The view is filled by calling the Update methods directly before any event is
        /// subscribed, so the first display does not wait for an event to fire.
        /// </summary>
        public SettingsPresenter (ISettingsView view) : base (view)
        {
            view.SetEmail (Session.Email);
            view.SetUserName (Session.CurrentUser.Name);
            view.SetUserIcon (Session.CurrentUser.IconUri);

            UpdateSubscriptionInfo ();
            UpdateNetworkSettings ();
            UpdateSyncSettings ();

            Session.ConnectionStatusChanged += OnConnectionStatusChanged;
            Session.SubscriptionMonitor.SubscriptionChangedEvent += OnSubscriptionChanged;
            view.RefreshNeeded += OnRefreshNeeded;
            view.SubscribeButtonActivated += OnSubscribeActivated;
            view.GiftCardButtonActivated += OnGiftCardActivated;
            view.TermsOfServiceActivated += view_TermsOfServiceActivated;
            view.PrivacyPolicyActivated += view_PrivacyPolicyActivated;
            view.HighQualityStreamSettingChosen += view_HighQualityStreamSettingChosen;
            view.AutoSyncSettingChosen += view_AutoSyncSettingChosen;

            view.HeaderView.Title = Catalog.GetString ("Settings");
        }

        /// <summary>
        /// Every handler attached in the constructor is detached here before the base class is
        /// disposed. Without this, Session and the SubscriptionMonitor would keep calling into a
        /// disposed presenter.
        /// </summary>
        public override void Dispose ()
        {
            Session.ConnectionStatusChanged -= OnConnectionStatusChanged;
            Session.SubscriptionMonitor.SubscriptionChangedEvent -= OnSubscriptionChanged;
            view.RefreshNeeded -= OnRefreshNeeded;
            view.SubscribeButtonActivated -= OnSubscribeActivated;
            view.GiftCardButtonActivated -= OnGiftCardActivated;
            view.TermsOfServiceActivated -= view_TermsOfServiceActivated;
            view.PrivacyPolicyActivated -= view_PrivacyPolicyActivated;
            view.HighQualityStreamSettingChosen -= view_HighQualityStreamSettingChosen;
            view.AutoSyncSettingChosen -= view_AutoSyncSettingChosen;

            base.Dispose ();
        }

        /// <summary>
        /// The update is marshalled to the main thread through ThreadAssist.ProxyToMain and is
        /// skipped if the presenter has been disposed by the time it runs.
        /// </summary>
        void OnSubscriptionChanged (object sender, EventArgs e)
        {
            ThreadAssist.ProxyToMain (() => {
                if (Disposed) {
                    return;
                }

                UpdateSubscriptionInfo ();
            });
        }

        /// <summary>
        /// Only the status line and the enabled state of the subscribe and gift-card buttons are
        /// rewritten. The stream-quality choice is left as it is.
        /// </summary>
        void OnConnectionStatusChanged (object sender, ConnectionStatusArgs args)
        {
            UpdateNetworkStatus ();
        }

        /// <summary>
        /// Public, and also called from the subscribe, trial and gift-card success paths as well as
        /// by the view. The membership text waits for the user reload to finish, because it depends
        /// on the reloaded user. The network and sync sections are updated immediately from
        /// Session.
        /// </summary>
        public void OnRefreshNeeded (object sender, EventArgs e)
        {
            Hyena.Log.Info (TAG, "Refreshing Settings");
            Session.ReloadCurrentUser (user => {
                if (Disposed) {
                    return;
                }

                UpdateSubscriptionInfo ();
            });

            UpdateNetworkSettings ();
            UpdateSyncSettings ();
        }

        void view_PrivacyPolicyActivated (object sender, EventArgs e)
        {
            NavigationManager.NavigateToExternalUri (new Uri (SelbevioCatalog.PrivacyPolicyUrl));
        }

        void view_TermsOfServiceActivated (object sender, EventArgs e)
        {
            NavigationManager.NavigateToExternalUri (new Uri (SelbevioCatalog.TermsOfServiceUrl));
        }

        /// <summary>
        /// Does nothing while the service is unreachable. Syrafen carrier users subscribe through
        /// the carrier. Other users who cannot get a mobile trial are sent to a subscription URL
        /// fetched from the web service. Users who can get a trial start it, and the screen is
        /// refreshed afterwards.
        /// </summary>
        void OnSubscribeActivated (object sender, EventArgs e)
        {
            if (!Session.IsSelbevioServiceAccessible) {
                return;
            }

            if (MobileCarrierHelper.MobileCarrierType == MobileCarrierType.Syrafen) {
                PerformTelusSubscribe ();
            } else {
                if (!Session.CurrentUser.CanGetMobileTrial) {
                    view.OnSubscribeStarted ();
                    Session.WebService.GetSubscriptionUrl (result => {
                        if (Disposed) {
                            return;
                        }

                        var success = false;
                        // Success means only that the service returned a URL, which is opened
                        // externally. The view is told the outcome on the main thread, with
                        // Disposed checked again there because the presenter may have been
                        // disposed in between.
                        if (result != null && result.Result != null) {
                            success = true;
                            NavigationManager.NavigateToExternalUri (result.Result);
                        }

                        ThreadAssist.ProxyToMain (() => {
                            if (Disposed) {
                                return;
                            }

                            view.OnSubscribeFinished (success);
                        });
                    });
                } else {
                    view.OnStartMobileTrialStarted ();
                    // The trial result and its message are shown on the main thread. A full
                    // refresh follows, because the trial changes the user's account state and
                    // therefore the upsell shown.
                    SubscriptionUpsell.HandleStartMobileTrial (Session.CurrentUser, (success, message) => {
                        ThreadAssist.ProxyToMain (() => {
                            if (Disposed) {
                                return;
                            }
                            view.OnStartMobileTrialFinished (success, message);
                            OnRefreshNeeded (this, EventArgs.Empty);
                        });
                    });
                }
            }
        }

        /// <summary>
        /// Nag events stay suppressed while the code dialog is open. Dismiss re-enables them. OK
        /// passes the text entered in the "code" field to OnApplyGiftCardCode, whose result dialog
        /// re-enables them when its OK is pressed.
        /// </summary>
        void OnGiftCardActivated (object sender, EventArgs e)
        {
            Session.SubscriptionMonitor.SuppressNagEvents = true;

            var fields = new List<DialogInputField> (1);
            fields.Add (new DialogInputField () {
                Name = "code",
                Hint = SelbevioCatalog.Code,
            });

            var buttons = new Dictionary<DialogButtonType, DialogButtonAttributes> (2);
            buttons[DialogButtonType.Positive] = new DialogButtonAttributes () {
                Title = SelbevioCatalog.Ok,
                Activated = (o, args) => OnApplyGiftCardCode (args.FieldData["code"]),
            };
            buttons[DialogButtonType.Negative] = new DialogButtonAttributes () {
                Title = SelbevioCatalog.Dismiss,
                Activated = (o, args) => Session.SubscriptionMonitor.SuppressNagEvents = false
            };

            DialogManager.Show (SelbevioCatalog.RedeemGiftCard, null, buttons, fields);
        }

        /// <summary>
        /// Three outcomes are distinguished. If the call failed or returned no JSON, a generic
        /// error is shown. If the JSON "success" flag is true, the server's "message" is shown
        /// under a thank-you title and the screen refreshes. Any other JSON shows that message,
        /// possibly null, under an error title. When result itself is null, no dialog is shown and
        /// the view is told false.
        /// </summary>
        void OnApplyGiftCardCode (string code)
        {
            view.OnGiftCardApplyStarted ();
            Session.WebService.ApplyRedemptionCode (result => {
                var buttons = new Dictionary<DialogButtonType, DialogButtonAttributes> (1);
                buttons[DialogButtonType.Positive] = new DialogButtonAttributes () {
                    Title = SelbevioCatalog.Ok,
                    Activated = (o, args) => Session.SubscriptionMonitor.SuppressNagEvents = false
                };

                var success = false;
                if (result != null) {
                    if (result.Success && result.Result != null) {
                        var json = result.Result;

                        string message = null;
                        json.TryGetValue<string> ("message", out message);
                        // success ends up true only when the "success" key is present and reads as
                        // true. That same value is what OnGiftCardApplyFinished receives.
                        if (json.TryGetValue<bool> ("success", out success) && success) {
                            DialogManager.Show (SelbevioCatalog.ThankYouExclamation, message, buttons);
                            OnRefreshNeeded (this, EventArgs.Empty);
                        } else {
                            DialogManager.Show (SelbevioCatalog.ErrorString, message, buttons);
                        }
                    } else {
                        DialogManager.Show (
                            SelbevioCatalog.ErrorString,
                            SelbevioCatalog.GenericError,
                            buttons
                        );
                    }
                }

                view.OnGiftCardApplyFinished (success);
            }, code);
        }


        /// <summary>
        /// The Session setting and the sync controller are written only when the choice differs, so
        /// picking the current value again does nothing.
        /// </summary>
        void view_AutoSyncSettingChosen (object sender, AutoSyncSetting setting)
        {
            if (setting != Session.EnableAutoSyncing) {
                Session.EnableAutoSyncing = setting;
                UpdateSyncSettings ();
            }
        }

        /// <summary>
        /// Same pattern for stream quality: the choice is stored and the network section redrawn
        /// only when the value actually changes.
        /// </summary>
        void view_HighQualityStreamSettingChosen (object sender, HighQualityStreamSetting setting)
        {
            if (setting != Session.EnableHighQualityStreams) {
                Session.EnableHighQualityStreams = setting;
                UpdateNetworkSettings ();
            }
        }

        /// <summary>
        /// An upsell for the user means an upgrade is on offer: its account-type message is shown,
        /// and the subscribe button appears titled with its action. With no upsell, the account is
        /// shown as unlimited and the button is hidden. A CompEndDate other than default(DateTime)
        /// adds a days-remaining detail.
        /// </summary>
        void UpdateSubscriptionInfo ()
        {
            var upsell = SubscriptionUpsell.GetUpsellForUser (Session.CurrentUser);
            var compDate = Session.CurrentUser.CompEndDate;
            var membershipAccountType = upsell != null ?  upsell.AccountTypeMessage : SelbevioCatalog.UnlimitedSubTypeString;
            string membershipDetails = null;
            if (upsell != null) {
                view.SetSubscribeButtonVisible (true);
                view.SetSubscribeButtonTitle (upsell.Action);
            } else {
                view.SetSubscribeButtonVisible (false);

                if (compDate != default(DateTime)) {
                    membershipDetails = SelbevioCatalog.GetCompDaysRemainingString (compDate);
                }
            }

            view.SetAccountType (membershipAccountType, membershipDetails);
        }

        /// <summary>
        /// Exactly one of isOnline and isOffline is true, and both follow
        /// Session.IsSelbevioServiceAccessible. The subscribe and gift-card buttons are enabled
        /// only while the service is reachable. The third argument to SetConnectionStatus is always
        /// true.
        /// </summary>
        void UpdateNetworkStatus ()
        {
            var isOffline = false;
            var isOnline = false;
            string statusMessage = null;
            string actionMessage = null;

            if (Session.IsSelbevioServiceAccessible) {
                isOnline = true;
                statusMessage = SelbevioCatalog.Online;
                actionMessage = SelbevioCatalog.GoOffline;
            } else {
                isOffline = true;
                statusMessage = SelbevioCatalog.Offline;
                actionMessage = SelbevioCatalog.GoOnline;
            }

            view.SetSubscribeButtonEnabled (Session.IsSelbevioServiceAccessible);
            view.SetGiftCardButtonEnabled (Session.IsSelbevioServiceAccessible);
            view.SetConnectionStatus (isOffline, statusMessage, true, isOnline, actionMessage);
        }

        void UpdateNetworkSettings ()
        {
            view.SetHighQualityStreamSetting (Session.EnableHighQualityStreams);
            UpdateNetworkStatus ();
        }

        /// <summary>
        /// The setting is also pushed to the offline sync controller, so the choice changes
        /// auto-sync behaviour and not just the displayed status.
        /// </summary>
        void UpdateSyncSettings ()
        {
            view.SetAutoSyncStatus (Session.EnableAutoSyncing);

            // Update sync controller
            Session.OfflineSync.Coordinator.Controller.AutoSync = Session.EnableAutoSyncing;
        }

        /// <summary>
        /// Reports the subscribe as started and suppresses nag events until the result dialog's OK
        /// is pressed. The reply's JSON chooses the dialog. With no JSON, a generic error is shown.
        /// When "success" is true, the screen refreshes and the subscribed message appears.
        /// Otherwise the server's "message" is shown under an error title. The view is then told
        /// the success value.
        /// </summary>
        void PerformTelusSubscribe ()
        {
            view.OnSubscribeStarted ();
            Session.SubscriptionMonitor.SuppressNagEvents = true;
            SubscriptionHelper.SetSyrafenCarrierSubscription (result => {
                var json = result.Result;
                var success = false;
                string message = null;
                string title = null;

                var buttons = new Dictionary<DialogButtonType, DialogButtonAttributes> (1);
                buttons [DialogButtonType.Positive] = new DialogButtonAttributes () {
                    Title = SelbevioCatalog.Ok,
                    Activated = (o, args) => Session.SubscriptionMonitor.SuppressNagEvents = false
                };

                if (json == null) {
                    title = SelbevioCatalog.ErrorString;
                    message = SelbevioCatalog.GenericError;
                } else {
                    json.TryGetValue<bool> ("success", out success);
                    json.TryGetValue<string> ("message", out message);

                    if (success) {
                        OnRefreshNeeded (this, EventArgs.Empty);
                        title = SelbevioCatalog.ThankYouExclamation;
                        message = SelbevioCatalog.YouAreNowSubscribed;
                    } else {
                        title = SelbevioCatalog.ErrorString;
                    }
                }

                DialogManager.Show (title, message, buttons);
                view.OnSubscribeFinished (success);

            }, SubscriptionOperation.OptIn);
        }
    }
}
