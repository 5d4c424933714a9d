using System;
using System.Threading;

using Xunit;

using Selbevio.UI;

using Selbevio.Net;
using Selbevio.Net.Secret;
using Selbevio.UI.Views;

namespace Selbevio.Tests
{
    // The update check, maintenance mode and the subscription monitor, run in the app against the
    // server replacement.
    [Collection ("App")]
    public class MonitorJobTests
    {
        /// <summary>
        /// Tests in the "App" collection share this fixture, so each test resets any server state
        /// it changes.
        /// </summary>
        readonly AppFixture app;

        public MonitorJobTests (AppFixture app)
        {
            this.app = app;
        }

        // An optional update is offered once in a run; a required one every time, and cannot be dismissed
        [Fact]
        public void TheUpdateCheckOffersANewerVersionAndForcesARequiredOne ()
        {
            app.SignIn ();
            // Once the first version is newer than the app an update is offered; raising the
            // second value to match makes it required.
            app.Server.SetAppVersions ("9.0", "1.0");
            try {
                // WaitFor searches only output written after this mark, so earlier dialogs cannot
                // match.
                int mark = app.Output.Length;
                CheckForUpdateNow ();
                var dialog = app.WaitFor ("button Third: Not Now", mark);
                Assert.Contains ("** dialog: Update Available", dialog);
                app.Type ("press Third");

                app.Server.SetAppVersions ("9.0", "9.0");
                mark = app.Output.Length;
                CheckForUpdateNow ();
                dialog = app.WaitFor ("button First: Update", mark);
                Assert.Contains ("** dialog: Required Update Available", dialog);
                Assert.False (app.OnMain (() => app.Host.CurrentDialog.CanCancel));
            } finally {
                // Hides the dialog and restores versions even on failure, so later tests in the
                // collection start without a pending update.
                app.OnMain (() => { DialogManager.Hide (); return true; });
                app.Server.SetAppVersions ("1.0", "1.0");
            }
        }

        [Fact]
        public void MaintenanceModeFromTheServerTakesTheServiceOfflineUntilItEnds ()
        {
            app.SignIn ();
            int mark = app.Open (typeof (ISpringboardView));
            // Maintenance with a ten-minute duration is reported as Scheduled.
            app.Server.SetMaintenance (true, TimeSpan.FromMinutes (10));
            try {
                mark = app.Output.Length;
                app.Open (typeof (ICollectionView));
                app.WaitFor ("IConnectionStatusView.SetServiceAvailable (False)", mark);
                Assert.Contains ("INavigationView.SetConnectionStatus (False, \"Go Online\")", app.Output.Since (mark));
                Assert.Equal (MaintenanceModeType.Scheduled, app.OnMain (() => Session.SelbevioServiceMaintenanceMode.Type));
                // a short stay offline keeps the user signed in
                Assert.True (app.OnMain (() => Session.CurrentUser != null));
            } finally {
                app.Server.SetMaintenance (false);
            }
            mark = app.Output.Length;
            ReloadUser ();
            app.WaitFor ("IConnectionStatusView.SetServiceAvailable (True)", mark);
            Assert.True (app.OnMain (() => Session.IsSelbevioServiceAccessible));
        }

        [Fact]
        public void TooLongWithoutTheServiceSignsTheUserOut ()
        {
            app.SignIn ();
            // the user was last loaded from the server 25 days ago (the allowance is 24 days)
            app.OnMain (() => Session.CurrentUser.Timestamp = DateTime.UtcNow - TimeSpan.FromDays (25));
            // Maintenance starts only after the timestamp is aged, so the next reload sees the
            // user out of reach for too long.
            app.Server.SetMaintenance (true);
            try {
                ReloadUser ();
                // A mark of 0 with a predicate waits on app state instead of on output text.
                app.WaitFor (_ => app.OnMain (() => Session.CurrentUser == null), 0);
                Assert.Equal (DeauthenticationReason.OfflineForTooLong, app.OnMain (() => Session.LastDeauthenticationReason));
                Assert.NotEqual (SessionStatus.Ready, app.OnMain (() => Session.CurrentSessionStatus));
            } finally {
                app.Server.SetMaintenance (false);
                // the next answer of the service ends the maintenance mode, then ada signs in again
                CheckForUpdateNow ();
                app.WaitFor (_ => app.OnMain (() => Session.IsSelbevioServiceAccessible), 0);
                app.SignIn ();
            }
        }

        void CheckForUpdateNow ()
        {
            app.OnMain (() => {
                // The stored time of the last check is cleared so the monitor checks again right
                // away.
                Session.Settings.Remove ("LastCheckForUpdates");
                Session.UpdateMonitor.CheckForUpdate ();
                return true;
            });
        }

        // What the maintenance-mode refresh does every minute or more.
        void ReloadUser ()
        {
            app.OnMain (() => {
                Session.ReloadCurrentUser (null);
                return true;
            });
        }
    }
}
