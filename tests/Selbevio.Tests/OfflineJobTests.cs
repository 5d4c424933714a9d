using System;
using System.IO;
using System.Linq;
using System.Threading;

using Selbevio.Player;
using Xunit;

using Selbevio.Data;
using Selbevio.Local;
using Selbevio.UI.Views;

namespace Selbevio.Tests
{
    // Offline sync, synced-only browsing and cover images, and the sync rules they
    // rest on, run in the app against the server replacement. Album a2 (t4-t6) and playlist p1 (t1, t7, t10, t13)
    // share no track; a1 (t1-t3) is The Lanterns' album in ada's collection.
    [Collection ("App")]
    public class OfflineJobTests
    {
        static readonly string [] a2 = { "t4", "t5", "t6" };
        static readonly string [] p1 = { "t1", "t7", "t10", "t13" };

        readonly AppFixture app;

        public OfflineJobTests (AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void MarkedSourcesAreSyncedPlayableWhileUnreachableAndDeletedWhenUnmarked ()
        {
            app.SignIn ();
            // The mark is the output length when the screen opens; WaitFor reads only what follows
            // it, so text printed by earlier tests cannot satisfy a wait.
            int mark = app.Open (typeof (ISyncManagerView));
            try {
                SetOnDevice ("a", "a2", true);
                WaitSynced (a2);
                var screen = app.WaitFor ("Synced 3 songs", mark);
                Assert.Contains ("ISyncManagerView.SetPrimaryStatusText (\"Syncing 3 songs\")", screen);
                Assert.Contains ("% done\")", screen);
                Assert.Contains ("(a2)", screen);

                // A fresh mark, so the "Sync complete" waited for below must come from the
                // playlist's sync and not the album's.
                mark = app.Output.Length;
                SetOnDevice ("p", "p1", true);
                WaitSynced (p1);
                app.WaitFor ("Sync complete", mark);
                // metadata and cover art came with the audio
                Assert.True (app.OnMain (() => Session.ObjectModels.HaveOffline ("p1") && Session.ObjectModels.HaveOffline ("t13")));
                // Covers are stored under their image-server query with the size in the key, so
                // this 200 px entry and the 120 px one in the cover test are separate files.
                Assert.True (FileStorage.GetStorage ("images").Has ("?m=/album/a2/square-200.jpg&w=200&h=200"));

                // Checks every progress call of the run. The percent is the second field, between
                // the first comma and the closing parenthesis; Int32.Parse accepts its leading
                // space.
                foreach (var line in app.Output.Since (0).Split ('\n').Where (l => l.StartsWith ("ISyncManagerView.SetProgress ("))) {
                    Assert.InRange (Int32.Parse (line.Split (',', ')') [1]), 0, 100);
                }

                // with the service unreachable the sync screen says so and the device copy opens and decrypts to
                // the server's audio
                mark = app.Output.Length;
                // Manual offline stands in for an unreachable service.
                app.OnMain (() => Session.IsManuallyOffline = true);
                // The sync button turning off shows the screen has taken in the offline state, so
                // the status asserts below read the offline screen.
                screen = app.WaitFor ("ISyncManagerView.SetSyncButtonEnabled (False)", mark);
                Assert.Contains ("ISyncManagerView.SetPrimaryStatusText (\"Sync complete\")", screen);
                Assert.DoesNotContain ("No songs to sync", screen);
                Assert.Equal (app.Server.GetPlainAudio ("t5"), ReadSynced ("t5"));
                Assert.Equal (app.Server.GetPlainAudio ("t10"), ReadSynced ("t10"));
                // t2 belongs to a1, which is not marked in this test, so the device has no copy of
                // it.
                Assert.Null (ReadSynced ("t2"));

                // the player plays the device copy without asking the service
                var log = new StringWriter ();
                // Every request the server gets is written here; no getPlaybackInfo means the
                // audio came from the device.
                app.Server.Log = log;
                mark = app.Output.Length;
                app.Type ("open ISourceListView type=a key=a2");
                app.WaitFor ("ISourceListView.State = Loaded", mark);
                // Items count from 1, so this is the album's first track, t4.
                app.Type ("do ItemActivated 1");
                app.WaitFor ("IPlayerView.SetPosition (\"0:01\"", mark);
                app.Server.Log = null;
                Assert.DoesNotContain ("getPlaybackInfo", log.ToString ());

                // played past 30 s, its "time" event is kept on the device; once uploaded, the device keeps none
                app.Type ("do SeekStarted");
                // 29500 ms leaves the position half a second short of 30 s, so playing on soon
                // crosses it.
                app.Type ("do SeekFinished 29500");
                // Polls the event store directly, off the main thread, for up to 20 s.
                Assert.True (SpinWait.SpinUntil (() => KeptEvents ().Contains ("time"), 20000), "no time event kept");
                app.OnMain (() => Session.IsManuallyOffline = false);
                // Kept events carry a "tid" field, so its absence means nothing is left to upload,
                // not only that the time event is gone.
                Assert.True (SpinWait.SpinUntil (() => !KeptEvents ().Contains ("tid"), 20000), "uploaded events still kept");
                app.OnMain (() => { SelbevioPlayerFrontend.Close (); return true; });
                // stopped before the test ends, so that the next sync does not find the player playing
                WaitUntil (() => !SelbevioPlayerFrontend.IsPlaying, "stopped");
            } finally {
                // Runs even when an assertion fails, so the shared app is not left offline, or
                // holding these sources, for the next test in the App collection.
                app.OnMain (() => Session.IsManuallyOffline = false);
                SetOnDevice ("a", "a2", false);
                SetOnDevice ("p", "p1", false);
            }
            // Outside the finally, so it runs only when the test got this far, and a timeout here
            // cannot hide an earlier failure.
            WaitDeleted (a2.Concat (p1));
            // Idle before returning, so the next test's sync starts from rest.
            WaitUntil (() => Session.OfflineSync.Coordinator.State == OfflineSyncCoordinator.SyncState.Idle, "idle");
        }

        [Fact]
        public void TheSyncScreenSaysNeverCheckedOnANewDevice ()
        {
            // a first start over a new data folder, on a UTC clock, before signing in
            var root = Path.Combine (Path.GetTempPath (), "selbevio-new-" + Guid.NewGuid ().ToString ("N"));
            // A separate run of the program; it shares nothing with the signed-in app of the other
            // tests.
            var output = app.RunProgram (root, "UTC", 30, "open ISyncManagerView");
            Assert.Contains ("ISyncManagerView.SetSecondaryStatusText (\"Last checked: never\")", output);
            Directory.Delete (root, true);
        }

        [Fact]
        public void AutoSyncFollowsItsSetting ()
        {
            app.SignIn ();
            app.Open (typeof (ISettingsView));
            // Set before the sync screen opens, so marking the album below does not start a sync
            // on its own.
            app.Type ("do AutoSyncSettingChosen Disabled");
            int mark = app.Open (typeof (ISyncManagerView));
            try {
                SetOnDevice ("a", "a2", true);
                app.WaitFor ("Auto Syncing Disabled", mark);
                // A second for a sync to start if it were going to; none of a2's tracks may be on
                // the device after it.
                Thread.Sleep (1000);
                Assert.False (app.OnMain (() => a2.Any (k => Session.OfflineSync.CanStreamTrack (k))));
                Assert.Contains ("ISyncManagerView.SetSyncButtonText (\"Begin Sync\")", app.Output.Since (mark));

                mark = app.Output.Length;
                // Only the button starts the sync while auto syncing is off.
                app.Type ("do SyncButtonActivated");
                WaitSynced (a2);
                Assert.Contains ("ISyncManagerView.SetPrimaryStatusText (\"Syncing 3 songs\")", app.WaitFor ("Synced 3 songs", mark));
            } finally {
                app.Open (typeof (ISettingsView));
                // Put back so that marking a source in later tests syncs it without the button.
                app.Type ("do AutoSyncSettingChosen WifiOnly");
                SetOnDevice ("a", "a2", false);
            }
            WaitDeleted (a2);
        }

        [Fact]
        public void OfflineBrowsingShowsOnlySyncedItems ()
        {
            app.SignIn ();
            app.OnMain (() => Session.IsManuallyOffline = true);
            try {
                var nothing = Shown (typeof (ICollectionView), "ICollectionView.State = ");
                // Offline with nothing synced, the collection lists no artist at all.
                Assert.Contains ("ICollectionView.SetList (ListModel<Artist>: 0 items)", nothing);
            } finally {
                app.OnMain (() => Session.IsManuallyOffline = false);
            }

            // Marked while online, so the album can be fetched before going offline.
            SetOnDevice ("a", "a1", true);
            try {
                WaitSynced ("t1", "t2", "t3");
                app.OnMain (() => Session.IsManuallyOffline = true);

                var collection = Shown (typeof (ICollectionView), "ICollectionView.SetList");
                Assert.Contains ("The Lanterns (rl1_1)", collection);
                Assert.DoesNotContain ("Mira Vale", collection);
                int mark = app.Output.Length;
                // The only artist listed offline, The Lanterns.
                app.Type ("do ItemActivated 1");
                Assert.Contains ("Paper Boats (al1_1)", app.WaitFor ("IAlbumsInCollectionListView.SetList", mark));

                var playlists = Shown (typeof (IPlaylistsView), "IPlaylistsView.SetPlaylists");
                Assert.Contains ("Sunday Morning (p1)", playlists);
                Assert.DoesNotContain ("Road Trip", playlists);

                // p1 holds t1 of a1 and three songs that are not on the device
                mark = app.Output.Length;
                app.Type ("open ISourceListView type=p key=p1");
                var tracks = app.WaitFor ("ISourceListView.SetList", mark);
                Assert.Contains ("Paper Boats (t1)", tracks);
                Assert.DoesNotContain ("(t7)", tracks);

                // opened for its synced songs only, the list keeps to them when the service comes back
                mark = app.Output.Length;
                app.OnMain (() => Session.IsManuallyOffline = false);
                // Waits both for the service to show as available and for the list to be set
                // again, since the reload after reconnecting is what could bring back t7.
                tracks = app.WaitFor (shown => shown.Contains ("IConnectionStatusView.SetServiceAvailable (True)") &&
                    shown.Contains ("ISourceListView.SetList"), mark);
                // A second for any late reload to print before checking that t7 never appears.
                Thread.Sleep (1000);
                Assert.DoesNotContain ("(t7)", app.Output.Since (mark));
            } finally {
                app.OnMain (() => Session.IsManuallyOffline = false);
                SetOnDevice ("a", "a1", false);
            }
            WaitDeleted ("t1", "t2", "t3");
        }

        [Fact]
        public void CoverImagesComeFromTheImageServerOnceThenFromTheDiskCache ()
        {
            app.SignIn ();
            var requests = new StringWriter ();
            app.Server.Log = requests;
            try {
                // a5 is synced by no test here, so its cover can only come from the image server.
                var icon = new Uri (app.Server.BaseUri, "/album/a5/square-200.jpg");
                var first = GetImage (app.OnMain (() => Session.Images), icon);
                // Asked for at 120 x 120 by GetImage; the width shows the sized image came back.
                Assert.Equal (120, first.Width);
                Assert.Equal (1, ImageRequests (requests));
                // The fetched image is written to the disk store under its sized query.
                Assert.True (FileStorage.GetStorage ("images").Has ("?m=/album/a5/square-200.jpg&w=120&h=120"));

                // a new image cache over the same disk store, as after a restart: no request reaches the server
                var second = GetImage (app.OnMain (() => new Images ()), icon);
                Assert.Equal (120, second.Height);
                // Still the one request from the first fetch.
                Assert.Equal (1, ImageRequests (requests));
            } finally {
                app.Server.Log = null;
            }
        }

        // The sync rules

        [Fact]
        public void TheServerListIsAuthoritative ()
        {
            app.SignIn ();
            SetOnDevice ("a", "a2", true);
            WaitSynced (a2);

            // another device takes the album off: the next check deletes its songs here
            var done = new ManualResetEventSlim ();
            app.OnMain (() => {
                // Unmarked through the web service rather than the UI, as another device would do
                // it; done is set on any result, success or not.
                Session.WebService.SetAvailableOffline (result => done.Set (), a2.Select (k => (ObjectKey)k), false);
                return true;
            });
            Assert.True (done.Wait (10000));
            app.Open (typeof (ISyncManagerView));
            // The sync button makes the next check happen now.
            app.Type ("do SyncButtonActivated");
            WaitDeleted (a2);
            // Brings the app's collection up to the server's state before the next test.
            app.OnMain (() => { Session.CurrentUser.Collection.RefreshIfNeeded (true); return true; });
        }

        [Fact]
        public void AnAlbumMarkedAgainCountsItsSongsOnceAndASongRefusedLeavesTheSync ()
        {
            app.SignIn ();
            int mark = app.Open (typeof (ISyncManagerView));
            try {
                SetOnDevice ("a", "a2", true);
                WaitSynced (a2);
                app.WaitFor ("Sync complete", mark);
                // Unmarked and marked again, the album must count 3 songs once, never 6.
                SetOnDevice ("a", "a2", false);
                WaitDeleted (a2);
                mark = app.Output.Length;
                SetOnDevice ("a", "a2", true);
                WaitSynced (a2);
                // Three seconds for a second status line to print before the output is checked for
                // "6 songs".
                Thread.Sleep (3000);
                Assert.Contains ("Synced 3 songs", app.WaitFor ("Sync complete", mark));
                Assert.DoesNotContain ("6 songs", app.Output.Since (mark));

                // a3's t9 may not be streamed: the service refuses it and the sync completes without it
                SetOnDevice ("a", "a3", true);
                WaitSynced ("t7", "t8");
                // Only t7 and t8 can sync, so the coordinator must reach Idle with t9 left out,
                // not keep retrying it.
                WaitUntil (() => Session.OfflineSync.Coordinator.State == OfflineSyncCoordinator.SyncState.Idle, "idle", 10);
                Assert.False (app.OnMain (() => Session.OfflineSync.CanStreamTrack ("t9")));
            } finally {
                SetOnDevice ("a", "a2", false);
                SetOnDevice ("a", "a3", false);
            }
            WaitDeleted (a2.Concat (new [] { "t7", "t8" }));
        }

        [Fact]
        public void ATrackThatFailsToDecryptIsDeleted ()
        {
            app.SignIn ();
            SetOnDevice ("a", "a2", true);
            try {
                WaitSynced (a2);
                // the playback key in front of the audio encrypted with another device's key
                var path = FileStorage.GetStorage ("audio").GetPath ("t6.1");
                using (var file = new FileStream (path, FileMode.Open, FileAccess.Write)) {
                    // Overwrites the first 48 bytes, where the playback key sits, with a random
                    // key encrypted under another random key; the audio after it stays as it was.
                    file.Write (CryptoHelper.Encrypt (CryptoHelper.MakeKey (), CryptoHelper.MakeKey ()), 0, 48);
                }
                // The read fails to decrypt and gives no stream; the failure also deletes the
                // track.
                Assert.Null (ReadSynced ("t6"));
                WaitDeleted ("t6");
                // The album's other tracks still read back as the server's audio.
                Assert.Equal (app.Server.GetPlainAudio ("t4"), ReadSynced ("t4"));
            } finally {
                SetOnDevice ("a", "a2", false);
            }
            WaitDeleted (a2);
        }

        [Fact]
        public void SyncStopsBelowTheFreeSpaceThresholdUntilSpaceComesBack ()
        {
            app.SignIn ();
            // no collection album of p1's songs on the device: the playlist alone brings them
            app.OnMain (() => {
                foreach (var key in new [] { "al1_1", "al3_1", "al4_1", "al5_1" }) {
                    Session.ObjectModels.RemoveOffline (key);
                }
                return true;
            });
            app.Open (typeof (ISyncManagerView));
            // Kept to restore the real free space, both after the low-space check and in the
            // finally.
            var provider = FileStorage.ExternalStorageProvider;
            var images = FileStorage.GetStorage ("images");
            try {
                // 349 MB free is below the 350 MB the sync needs
                FileStorage.Initialize (new FreeSpaceProvider (provider, 349L * 1024 * 1024));
                // Runs the space check against the new provider; the wait below then sees
                // FileStorage.IsOutOfSpace set.
                images.CheckStorageSpace (true);
                app.WaitFor (_ => app.OnMain (() => FileStorage.IsOutOfSpace), 0);
                SetOnDevice ("p", "p1", true);
                // A second for the coordinator to react to the marking before checking why it did
                // not sync.
                Thread.Sleep (1000);
                Assert.Equal (SyncPreventedReason.StorageFull, app.OnMain (() => Session.OfflineSync.Coordinator.Controller.SyncPreventedReason));
                Assert.False (app.OnMain (() => p1.Any (k => Session.OfflineSync.CanStreamTrack (k))));

                // with space again the playlist is taken in; the next check brings its songs
                FileStorage.Initialize (provider);
                images.CheckStorageSpace (true);
                // The playlist leaves the keys still to sync once it is taken in; its songs only
                // come with a later check.
                WaitUntil (() => !Session.OfflineSync.Coordinator.WillSyncKey ("p1") &&
                    Session.OfflineSync.Coordinator.State == OfflineSyncCoordinator.SyncState.Idle, "playlist taken in");
                app.Type ("do SyncButtonActivated");
                WaitSynced (p1);
            } finally {
                // Restored here as well, so a failed assert cannot leave storage full for the
                // tests that follow.
                FileStorage.Initialize (provider);
                SetOnDevice ("p", "p1", false);
            }
            WaitDeleted (p1);
        }

        // Opens the album / playlist and takes it on or off the device from its menu.
        void SetOnDevice (string type, string key, bool on)
        {
            int mark = app.Output.Length;
            app.Type ("open ISourceListView type=" + type + " key=" + key);
            // Waits until the list shows this source, so the menu action applies to it and not to
            // a list left open before.
            app.WaitFor ("ISourceListView.SetSource (", mark);
            app.Type ("do SourceContextActionActivated " + (on ? "SyncToMobile" : "RemoveFromMobile"));
            // Returns at once; callers wait for the tracks to sync or be deleted themselves.
            app.Type ("back");
        }

        string Shown (Type viewType, string call)
        {
            int mark = app.Open (viewType);
            return app.WaitFor (call, mark);
        }

        void WaitSynced (params string [] keys)
        {
            WaitUntil (() => keys.All (k => Session.OfflineSync.CanStreamTrack (k)), "synced: " + String.Join (", ", keys));
        }

        void WaitDeleted (System.Collections.Generic.IEnumerable<string> keys)
        {
            WaitDeleted (keys.ToArray ());
        }

        void WaitDeleted (params string [] keys)
        {
            var audio = FileStorage.GetStorage ("audio");
            // Both must hold: the sync no longer lists the track as streamable and its file is
            // gone from the audio store.
            WaitUntil (() => keys.All (k => !Session.OfflineSync.CanStreamTrack (k) && !audio.Has (k + ".1")),
                "deleted: " + String.Join (", ", keys));
        }

        void WaitUntil (Func<bool> condition, string what, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds (seconds);
            // The condition runs on the main thread every 100 ms; the timeout message carries the
            // app's whole output.
            while (!app.OnMain (condition)) {
                if (DateTime.UtcNow > deadline) {
                    throw new TimeoutException ("not " + what + "; the app printed:\n" + app.Output.Since (0));
                }
                Thread.Sleep (100);
            }
        }

        // The play events that the event log keeps on the device for a later upload, as text (off the main thread).
        static string KeptEvents ()
        {
            // An empty store reads as an empty string rather than null.
            return System.Text.Encoding.ASCII.GetString (FileStorage.GetStorage ("eventlog").GetBytes ("events") ?? new byte [0]);
        }

        // The device copy of a track as the player's stream reads it (off the main thread), or null.
        static byte [] ReadSynced (string key)
        {
            byte [] bytes = null;
            Session.OfflineSync.GetStreamForTrack (key, (stream, length) => {
                // A null stream, as for a track not on the device or one that fails to decrypt,
                // leaves the result null.
                if (stream != null) {
                    using (stream)
                    using (var copy = new MemoryStream ()) {
                        stream.CopyTo (copy);
                        bytes = copy.ToArray ();
                    }
                }
            });
            return bytes;
        }

        Android.Graphics.Bitmap GetImage (Images images, Uri icon)
        {
            var done = new ManualResetEventSlim ();
            Android.Graphics.Bitmap image = null;
            app.OnMain (() => {
                images.Get (icon, 120, 120, (uri, bitmap) => { image = bitmap; done.Set (); });
                return true;
            });
            // Ten seconds for the image callback.
            Assert.True (done.Wait (10000), "the image did not come");
            Assert.NotNull (image);
            return image;
        }

        static int ImageRequests (StringWriter log)
        {
            // Counts requests under the image server's path, one per log line.
            return log.ToString ().Split ('\n').Count (line => line.Contains (" /_is/"));
        }

        // The machine's storage with the free space the test says.
        sealed class FreeSpaceProvider : FileStorageProvider
        {
            readonly IStorageProvider inner;
            readonly long free;

            public FreeSpaceProvider (IStorageProvider inner, long free)
            {
                this.inner = inner;
                this.free = free;
            }

            public override string RootPath {
                // Files go to the real storage root; only the free space reported differs. inner
                // must be a FileStorageProvider, or the cast throws.
                get { return ((FileStorageProvider)inner).RootPath; }
            }

            public override long AvailableFreeSpace {
                get { return free; }
            }
        }
    }
}
