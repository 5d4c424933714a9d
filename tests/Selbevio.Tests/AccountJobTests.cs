/*
 * Drives the running app the way a user would for the account screens: third-party authorization,
 * settings, the unpaid upsell, the log submission and the home screen's connection toggle. Each
 * test records the output's length as a mark before it acts, then waits for text printed after
 * that mark, so earlier output cannot satisfy a check. Tests that switch users, change
 * subscriptions, settings or connection state put them back in a finally block, because every test
 * in the collection shares the one app and its signed-in user.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

using Hyena.Net.OAuth;

using Xunit;

using Selbevio.Host;
using Selbevio.Local;
using Selbevio.Player;
using Selbevio.UI.Views;

namespace Selbevio.Tests
{
    // Third-party authorization, settings, the log submission and the home screen, typed as a user would into the
    // running app.
    [Collection ("App")]
    public class AccountJobTests
    {
        /// <summary>
        /// The collection's single app, with its server replacement and output, which xUnit hands
        /// to every test class in the "App" collection.
        /// </summary>
        readonly AppFixture app;

        public AccountJobTests (AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void ThirdPartyAppGetsATokenOnlyWithItsSecret ()
        {
            app.SignIn ();
            int mark = app.Output.Length;
            app.Type ("open IOAuthAuthorizationView consumer_key=partyplay-key consumer_secret=partyplay-secret-91b2");
            app.WaitFor ("AppName = \"PartyPlay DJ\"", mark);
            app.Type ("do AllowOAuthActivated");
            app.WaitFor ("OnOAuthFinished (True)", mark);
            // The token secret is read on the main thread from the screen that is still shown; a
            // token granted with the right secret must carry a non-empty one.
            Assert.False (String.IsNullOrEmpty ((string)app.OnMain (() => ((IGenericView)app.Host.CurrentView).Get ("TokenSecret"))));
            app.Type ("back");

            mark = app.Output.Length;
            // The same app key with a wrong secret must finish the flow with False. No name wait
            // is needed here, because only the finish is checked.
            app.Type ("open IOAuthAuthorizationView consumer_key=partyplay-key consumer_secret=wrong");
            app.Type ("do AllowOAuthActivated");
            app.WaitFor ("OnOAuthFinished (False)", mark);
            app.Type ("back");
        }

        [Fact]
        public void WithoutASignedInUserTheThirdPartyAppAsksForOneRequestToken ()
        {
            // Collects the server's request log for this test only; it is wrapped in
            // TextWriter.Synchronized because the server writes it from its own threads while the
            // test reads it.
            var log = new StringWriter ();
            app.SignOut ();
            try {
                app.Server.Log = TextWriter.Synchronized (log);
                app.Type ("open IOAuthAuthorizationView consumer_key=partyplay-key consumer_secret=partyplay-secret-91b2");
                app.Type ("do AllowOAuthActivated");
                // The condition ignores the app's output and polls the server's log instead, until
                // the request-token call shows up.
                app.WaitFor (printed => log.ToString ().Contains ("/oauth/request_token"));
                // The extra second leaves time for a repeated request to arrive, so Assert.Single
                // can catch a second request-token call and not just the first one.
                System.Threading.Thread.Sleep (1000);
                Assert.Single (log.ToString ().Split ('\n'), line => line.Contains ("/oauth/request_token"));
                app.Type ("back");
            } finally {
                // Detaching the log and signing back in with the default user restores the state
                // that the other tests expect, even if an assertion failed.
                app.Server.Log = null;
                app.SignIn ();
            }
        }

        [Fact]
        public void TheCallbackListenerTakesTheVerifierOnceAndOutlivesBadRequests ()
        {
            var listener = new OAuthCallbackListener { Timeout = TimeSpan.FromSeconds (2) };
            var uri = new Uri (listener.Bind ());
            var answers = new System.Collections.Concurrent.ConcurrentQueue<bool> ();
            // Each callback the listener makes is queued with its success flag, so the end of the
            // test can check how many answers came and what they were.
            listener.WaitForAuthentication ((success, parameters) => answers.Enqueue (success));

            Func<string, string> browse = request => {
                using (var client = new TcpClient ("localhost", uri.Port)) {
                    var stream = client.GetStream ();
                    var bytes = Encoding.ASCII.GetBytes (request);
                    stream.Write (bytes, 0, bytes.Length);
                    return new StreamReader (stream).ReadToEnd ();
                }
            };
            // A request line with an empty path has to get a 400 answer.
            Assert.StartsWith ("HTTP/1.1 400", browse ("GET  HTTP/1.1\r\n\r\n"));
            using (var reset = new TcpClient ("localhost", uri.Port)) {
                // A zero-second linger makes the dispose reset the connection instead of closing
                // it normally, so the listener meets an aborted client before the real callback.
                reset.LingerState = new LingerOption (true, 0);
            }
            // A well-formed callback with a verifier and a token has to be answered with a 301
            // redirect, even after the bad request and the reset before it.
            Assert.StartsWith ("HTTP/1.0 301", browse ("GET " + uri.AbsolutePath + "?oauth_verifier=v1&oauth_token=t1 HTTP/1.1\r\n\r\n"));

            // Sleeping 3 s runs past the 2 s timeout set above, so any late callback would be in
            // the queue. Exactly one true is then expected: the verifier was taken once, and no
            // timeout or failure was reported.
            System.Threading.Thread.Sleep (3000);
            Assert.Equal (new [] { true }, answers.ToArray ());
        }

        [Fact]
        public void SettingsShowTheAccountKeepChoicesAndAnswerBillingUnpaid ()
        {
            app.SignOut ();
            app.Server.SetSubscription ("cleo@example.com", 3);
            app.SignIn ("cleo@example.com", "cleo-secret-3");
            // The current stream and sync choices are saved here so the finally block can restore
            // them for the tests that run later.
            var quality = app.OnMain (() => Session.EnableHighQualityStreams);
            var sync = app.OnMain (() => Session.EnableAutoSyncing);
            try {
                int mark = app.Open (typeof (ISettingsView));
                var shown = app.WaitFor ("SetAutoSyncStatus", mark);
                Assert.Contains ("SetEmail (\"cleo@example.com\")", shown);
                Assert.Contains ("SetAccountType (\"Brightwave Selbevio Web\", null)", shown);
                Assert.Contains ("SetSubscribeButtonTitle (\"Upgrade Now\")", shown);

                app.Type ("do HighQualityStreamSettingChosen Always");
                app.Type ("do AutoSyncSettingChosen Disabled");
                Assert.Equal (HighQualityStreamSetting.Always, app.OnMain (() => Session.EnableHighQualityStreams));
                Assert.Equal (AutoSyncSetting.Disabled, app.OnMain (() => Session.EnableAutoSyncing));
                Assert.Contains ("open http://www.brightwave.example/mobile/termsOfService", app.Type ("do TermsOfServiceActivated"));
                Assert.Contains ("open http://www.brightwave.example/mobile/privacyPolicy", app.Type ("do PrivacyPolicyActivated"));

                mark = app.Output.Length;
                app.Type ("do SubscribeButtonActivated");
                // The subscribe URL carries the user's key and a device id; the test waits for the
                // subscribe flow to finish with True.
                Assert.Contains ("/subscribe?user=s3&deviceid=", app.WaitFor ("OnSubscribeFinished (True)", mark));
                app.Type ("do GiftCardButtonActivated");
                app.Type ("press OK code=GIFT-1");
                // This wait uses the mark taken before the subscribe step, so the text it searches
                // also covers the subscribe output; the invalid-code message has to appear with a
                // failed apply.
                Assert.Contains ("The code GIFT-1 is not valid.", app.WaitFor ("OnGiftCardApplyFinished (False)", mark));
                app.Type ("press ok");

                // Moving the subscription from level 3 to level 1 on the server, then asking for a
                // refresh, has to change the shown account type without signing in again.
                app.Server.SetSubscription ("cleo@example.com", 1);
                mark = app.Output.Length;
                app.Type ("do RefreshNeeded");
                app.WaitFor ("SetAccountType (\"Brightwave Selbevio Unlimited\", null)", mark);
                app.Type ("back");
            } finally {
                // Resetting to 0 returns this user to unpaid, the server's starting state; signing
                // out and in again brings back the default user.
                app.Server.SetSubscription ("cleo@example.com", 0);
                app.OnMain (() => { Session.EnableHighQualityStreams = quality; Session.EnableAutoSyncing = sync; return true; });
                app.SignOut ();
                app.SignIn ();
            }
        }

        [Fact]
        public void AnUnpaidUserIsShownTheUpsellAfterSignInAndOnATappedSong ()
        {
            // its own run of the program over a new data folder: the monitor nags once in a run
            var root = Path.Combine (Path.GetTempPath (), "selbevio-unpaid-" + Guid.NewGuid ().ToString ("N"));
            var output = app.RunProgram (root, null, 60,
                "do SignInActivated", "set Email cleo@example.com", "set Password cleo-secret-3", "do SignInActivated",
                "wait dialog 30", "press Positive", "wait screen ISettingsView 20",
                "open ISourceListView type=a key=a4", "wait list 30", "do ItemActivated 2", "wait text \"** dialog: Subscribe\" 30");
            // The folder is deleted before any assertion, so a failed assertion does not leave it
            // behind.
            Directory.Delete (root, true);
            Assert.DoesNotContain ("! waited", output);
            // Only output after the successful sign-in is searched, so the subscribe dialog has to
            // follow authentication and be followed by the settings screen.
            var nag = output.Substring (output.IndexOf ("OnAuthenticationFinished (True)"));
            Assert.Matches (@"\*\* dialog: Subscribe\s+Subscribe to Selbevio Unlimited", nag);
            Assert.Contains ("== ISettingsView", nag);
            // A second slice starts at the tapped list item; the subscribe dialog has to appear
            // again after the tap.
            var tap = output.Substring (output.IndexOf ("raise ISourceListView.ItemActivated"));
            Assert.Contains ("** dialog: Subscribe", tap);
        }

        [Fact]
        public void SettingsStartNoTrialOnTheServer ()
        {
            try {
                app.SignOut ();
                app.SignIn ("ben@example.com", "ben-secret-2");
                int mark = app.Open (typeof (ISettingsView));
                app.WaitFor ("SetSubscribeButtonTitle (\"Start Trial\")", mark);
                app.Type ("do SubscribeButtonActivated");
                app.WaitFor ("OnStartMobileTrialFinished (False, null)", mark);
                // The server refused the trial, yet the user still counts as able to get one.
                Assert.True (app.OnMain (() => Session.CurrentUser.CanGetMobileTrial));
                app.Type ("back");
            } finally {
                app.SignOut ();
                app.SignIn ();
            }
        }

        [Fact]
        public void SubmitLogAsksForAReasonThenSendsTheLog ()
        {
            app.SignIn ();
            app.Open (typeof (ISubmitLogView));
            app.Type ("do SubmitLogActivated");
            // An empty reason must not send anything: the submit dialog is shown again.
            Assert.Contains ("** dialog: Submit Log", app.Type ("press OK reason="));
            int mark = app.Output.Length;
            // The reason is quoted because it contains spaces and must reach the dialog as one
            // value.
            app.Type ("press OK \"reason=music stops after a minute\"");
            app.WaitFor ("OnSubmitLogFinished (True)", mark);
            // The server's stored logs must hold both the signed-in user's manual-submission line
            // and the reason as it was typed.
            Assert.Contains (app.Server.SubmittedLogs, log => log.Log.Contains ("ada@example.com manually submitted log") &&
                log.Log.Contains ("Reason: music stops after a minute"));
            app.Type ("back");
        }

        [Fact]
        public void HomeScreenFollowsTheConnectionToggle ()
        {
            app.SignIn ();
            try {
                int mark = app.Open (typeof (ISpringboardView));
                app.WaitFor ("IConnectionStatusView.SetServiceAvailable (True)", mark);
                // The mark comes back from Open, so this checks output since the screen opened,
                // with no extra wait.
                Assert.Contains ("SetDestinationEnabled (ITopChartsView, True, True)", app.Output.Since (mark));

                mark = app.Output.Length;
                // Each activation flips the manual offline state; the first one has to disable the
                // charts destination and offer "Go Online".
                app.Type ("do IConnectionStatusView.ConnectionStatusActivated");
                var offline = app.WaitFor ("IConnectionStatusView.SetServiceAvailable (False)", mark);
                Assert.Contains ("SetDestinationEnabled (ITopChartsView, False, True)", offline);
                Assert.Contains ("INavigationView.SetConnectionStatus (False, \"Go Online\")", offline);

                mark = app.Output.Length;
                app.Type ("do IConnectionStatusView.ConnectionStatusActivated");
                var online = app.WaitFor ("IConnectionStatusView.SetServiceAvailable (True)", mark);
                Assert.Contains ("INavigationView.SetConnectionStatus (True, \"Go Offline\")", online);
                Assert.True (app.OnMain (() => Session.IsSelbevioServiceAccessible));
            } finally {
                // Clearing the manual offline flag leaves the shared app online, even if an
                // assertion failed between the two toggles.
                app.OnMain (() => Session.IsManuallyOffline = false);
            }
        }
    }
}
