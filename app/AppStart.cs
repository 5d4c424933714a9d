using System;
using System.IO;

using Hyena;

using Selbevio.Host;
using Selbevio.MobileCarrier;
using Selbevio.MobileCarrier.Subscription;
using Selbevio.Net.Secret;
using Selbevio.UI;
using Selbevio.UI.Views;

namespace Selbevio.App
{
    // The start: the session over a data folder, the platform doors, the phone's stand-in, the first screen.
    // Call on the main thread (after ThreadAssist.InitializeMainThread); a process has one session.
    public static class AppStart
    {
        const string TAG = "AppStart";

        public static AppSession Session { get; private set; }
        public static ConsoleHost Host { get; private set; }

        // server: "HOST:PORT" of the music service to use instead of the production one, as the intro screen sets it.
        public static ConsoleHost Start (string dataPath, string server, TextWriter output)
        {
            Session = new AppSession (dataPath);
            var process = new AppProcess (Session.DataPath);

            Host = new ConsoleHost (output, Screens.CreatePresenter);
            Host.Install ();
            Power.Implementation = new AppPower ();
            MobileCarrierHelper.Implementation = new NoMobileCarrier ();
            SubscriptionHelper.Implementation = new AppSubscriptionHelper ();
            LogSubmitter.Implementation = new AppLogSubmitter (process.LogPath);

            Selbevio.Session.Implementation = Session;
            if (server != null) {
                Selbevio.Session.UseDevServer = true;
                Selbevio.Session.LocalDevServerBaseUri = server;
            }
            // As the phone's home screen does: it listens for the nag, which shows the upsell; listening again when a
            // user is signed in checks that user at once
            EventHandler<SubscriptionNagEventArgs> nag = (o, e) => ShowUpsell ();
            Selbevio.Session.SubscriptionMonitor.SubscriptionNagEvent += nag;
            Selbevio.Session.SessionStatusChanged += (o, e) => {
                if (e.NewStatus == SessionStatus.Ready) {
                    Selbevio.Session.SubscriptionMonitor.SubscriptionNagEvent -= nag;
                    Selbevio.Session.SubscriptionMonitor.SubscriptionNagEvent += nag;
                }
            };
            Session.ReportNetworkAvailable ();

            AppPlayer.Start ();
            // The phone's screens all show the playing-elsewhere dialog: one view for them, over whatever is shown
            var playing_elsewhere = GenericView.Create (typeof (IPlayingElsewhereView), Host);
            Screens.CreatePresenter (typeof (IPlayingElsewhereView), playing_elsewhere, null, null);
            AppPlayer.Frontend.PlayingElsewhere += (o, e) =>
                ((IGenericView)playing_elsewhere).Raise ("PlayingElsewhere", playing_elsewhere, EventArgs.Empty);

            Log.Info (TAG, "Started with data in {0}", Session.DataPath);
            Host.Open (typeof (IIntroView));
            return Host;
        }

        // The upsell dialog for the signed-in user (none for a user who needs none); its button opens the settings
        // screen, whose subscribe button does what the upsell names
        public static void ShowUpsell ()
        {
            if (Selbevio.Session.CurrentUser != null) {
                SubscriptionHelper.CheckSubscription (() => NavigationManager.Navigate (typeof (ISettingsView)));
            }
        }
    }
}
