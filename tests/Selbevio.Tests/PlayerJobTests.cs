using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

using Xunit;

using Selbevio.Player;
using Selbevio.UI.Views;

namespace Selbevio.Tests
{
    // Playing, playing elsewhere, playback events and the saved queue, typed as a user would into the running app:
    // the player's frontend and backend joined by the two buses, the silent audio output, and the server
    // replacement. The tracks last minutes: a seek near the end of one makes it finish.
    [Collection ("App")]
    public class PlayerJobTests : IDisposable
    {
        const string Ada = "ada@example.com";

        readonly AppFixture app;
        readonly int audio_bytes_per_second;

        public PlayerJobTests (AppFixture app)
        {
            this.app = app;
            // The app and server are shared by the tests in the App collection, so the server's
            // audio rate is saved here and put back in Dispose.
            app.SignIn ();
            audio_bytes_per_second = app.Server.AudioBytesPerSecond;
            app.Server.AudioBytesPerSecond = 200;
        }

        // Leaves the player stopped, the dialogs closed and the audio as it was
        public void Dispose ()
        {
            app.OnMain (() => { SelbevioPlayerFrontend.Stop (); return true; });
            WaitUntil (() => SelbevioPlayerFrontend.CurrentStatus == PlayerStatus.Stopped);
            if (app.Host.CurrentDialog != null) {
                app.Type ("dismiss");
            }
            app.Server.AudioBytesPerSecond = audio_bytes_per_second;
        }

        void OpenAlbum (string album, string thirdTrack)
        {
            int mark = app.Output.Length;
            app.Type ("open ISourceListView type=a key=" + album);
            // Waits for the third row, which shows the list has loaded.
            app.WaitFor ("  3. " + thirdTrack, mark);
        }

        // Taps a track of the list shown: the now-playing screen shows it playing. Returns the mark before the tap.
        int Tap (int item, string trackName)
        {
            int mark = app.Output.Length;
            app.Type ("do ItemActivated " + item);
            app.WaitFor ("IPlayerView.SetTrackName (\"" + trackName + "\")", mark);
            WaitUntil (() => SelbevioPlayerFrontend.CurrentStatus == PlayerStatus.Playing);
            return mark;
        }

        void WaitUntil (Func<bool> condition)
        {
            var watch = Stopwatch.StartNew ();
            while (!app.OnMain (condition)) {
                Assert.True (watch.Elapsed < TimeSpan.FromSeconds (20), "the player did not get there");
                System.Threading.Thread.Sleep (50);
            }
        }

        [Fact]
        public void PlaysAnAlbumWithPauseNextPreviousSeekToItsEnd ()
        {
            // the home screen, whose footer shows what plays
            app.Open (typeof (ISpringboardView));
            OpenAlbum ("a1", "Last Ferry Home");
            int mark = Tap (2, "Harbour Wall");
            // The position reaching 0:01 shows the audio is actually playing, not only that the
            // track was chosen.
            app.WaitFor ("IPlayerView.SetPosition (\"0:01\"", mark);
            app.WaitFor ("INowPlayingFooterView.SetPrimaryText (\"Harbour Wall\")", mark);

            app.Type ("do PlayPauseClicked");
            WaitUntil (() => SelbevioPlayerFrontend.IsPaused);
            app.Type ("do PlayPauseClicked");
            WaitUntil (() => SelbevioPlayerFrontend.IsPlaying);

            mark = app.Output.Length;
            app.Type ("do NextClicked");
            app.WaitFor ("IPlayerView.SetTrackName (\"Last Ferry Home\")", mark);
            // past 2 s, previous starts the track again
            WaitUntil (() => SelbevioPlayerFrontend.Position > TimeSpan.FromSeconds (2.5));
            mark = app.Output.Length;
            app.Type ("do PreviousClicked");
            var restarted = app.WaitFor ("IPlayerView.SetCurrentTrackIndex", mark);
            Assert.DoesNotContain ("Harbour Wall", restarted);
            WaitUntil (() => SelbevioPlayerFrontend.IsPlaying && SelbevioPlayerFrontend.Position < TimeSpan.FromSeconds (2));

            // the end of the last track is the end of the source
            mark = app.Output.Length;
            app.Type ("do SeekStarted");
            // 241000 ms is 4:01, near the end of Last Ferry Home, the album's last track.
            app.Type ("do SeekFinished 241000");
            app.WaitFor ("(IPlayerView closed)", mark);
            app.WaitFor ("INowPlayingFooterView.SetVisible (False)", mark);
            Assert.Equal (PlayerStatus.Stopped, app.OnMain (() => SelbevioPlayerFrontend.CurrentStatus));

            // t9 may not be streamed: its tap does nothing, and the album ends after t8
            OpenAlbum ("a3", "Winter Garden (Live) (t9)");
            // A track that cannot stream opens no player screen.
            Assert.DoesNotContain ("== IPlayerView", app.Type ("do ItemActivated 3"));
            mark = Tap (2, "Copper Rain");
            app.Type ("do SeekStarted");
            // 224000 ms is 3:44, near the end of Copper Rain; playback then ends instead of going
            // on to t9.
            app.Type ("do SeekFinished 224000");
            app.WaitFor ("(IPlayerView closed)", mark);
            Assert.DoesNotContain ("SetTrackName (\"Winter Garden", app.Output.Since (mark));
        }

        [Fact]
        public void AnotherDeviceTakingThePlayerPausesItWithTheDialog ()
        {
            OpenAlbum ("a1", "Last Ferry Home");
            Tap (1, "Paper Boats");
            var device = app.OnMain (() => Session.DeviceId);
            // The claim below reaches this app only once the server has it as the active player
            // and it is subscribed.
            WaitUntil (() => app.Server.GetActivePlayer (Ada) == device && app.Server.PubSubSubscribers (Ada) > 0);

            int mark = app.Output.Length;
            app.Server.ClaimPlayer (Ada, "ada-other-phone");
            app.WaitFor ("Your music is paused because you started playing from another location.", mark);
            WaitUntil (() => SelbevioPlayerFrontend.IsPaused);
            app.Type ("press ok");
        }

        [Fact]
        public void PlaysPausesSkipsAndFinishesReachTheServer ()
        {
            // Events already uploaded by earlier tests are skipped by this count.
            int before = app.Server.GetUploadedEvents (Ada).Count;
            OpenAlbum ("a1", "Last Ferry Home");
            Tap (1, "Paper Boats");
            app.Type ("do PlayPauseClicked");
            WaitUntil (() => SelbevioPlayerFrontend.IsPaused);
            app.Type ("do PlayPauseClicked");
            WaitUntil (() => SelbevioPlayerFrontend.IsPlaying);

            int mark = app.Output.Length;
            app.Type ("do NextClicked");
            var skipped = app.WaitFor ("IPlayerView.SetTrackName (\"Harbour Wall\")", mark);
            // a manual skip loads the track after the backend's short delay: the seek comes once it plays
            app.WaitFor ("IPlayerView.SetPosition (\"0:01\"", mark + skipped.IndexOf ("IPlayerView.SetTrackName (\"Harbour Wall\")"));
            mark = app.Output.Length;
            app.Type ("do SeekStarted");
            // 186000 ms is 3:06, near the end of Harbour Wall, so it finishes and Last Ferry Home
            // plays.
            app.Type ("do SeekFinished 186000");
            app.WaitFor ("IPlayerView.SetTrackName (\"Last Ferry Home\")", mark);

            // Play, pause, resume and skip of t1, then play and finish of t2, then the play of t3.
            var expected = new [] { "play", "pause", "resume", "skip", "play", "finish", "play" };
            JsonObject [] events = null;
            WaitUntil (() => {
                events = app.Server.GetUploadedEvents (Ada).Skip (before).Select (e => JsonNode.Parse (e).AsObject ())
                    .SkipWhile (e => (string)e["type"] != "play" || (string)e["key"] != "t1").ToArray ();
                return events.Length >= expected.Length;
            });
            Assert.Equal (expected, events.Select (e => (string)e["type"]));
            Assert.Equal ("t1", (string)events [0]["key"]);
            Assert.Equal ("a1", (string)events [0]["sourceKey"]);
            Assert.Equal ("t2", (string)events [4]["key"]);
            // the events of one play share its transaction
            Assert.Single (events.Take (4).Select (e => (string)e["tid"]).Distinct ());
        }

        [Fact]
        public void TheQueueComesBackAfterARestart ()
        {
            var state = Path.Combine (app.Root, "Selbevio", "desktop", "s1", "player", "state");
            // A second back, so a write within the same second still counts as new.
            var start_time = DateTime.UtcNow.AddSeconds (-1);
            OpenAlbum ("a1", "Last Ferry Home");
            Tap (2, "Harbour Wall");
            // The state file written after this play is what the second run restores.
            WaitUntil (() => File.Exists (state) && File.GetLastWriteTimeUtc (state) > start_time);
            app.OnMain (() => { SelbevioPlayerFrontend.Stop (); return true; });
            WaitUntil (() => SelbevioPlayerFrontend.CurrentStatus == PlayerStatus.Stopped);

            // a second start of the program over the same data folder, as the user would run it again:
            // the home screen's footer shows the restored track
            var output = app.RunProgram (app.Root, null, 60,
                "wait text Harbour Wall 30",
                "wait screen ISpringboardView 5",
                "do INowPlayingFooterView.FooterActivated",
                "wait 1",
                "do PlayPauseClicked",
                "wait text \"0:01\" 20");
            Assert.DoesNotContain ("! waited", output);
            // Only what the player screen printed after it opened in the second run.
            var player = output.Substring (output.IndexOf ("== IPlayerView"));
            Assert.Contains ("IPlayerView.SetTrackName (\"Harbour Wall\")", player);
            // The index counts from 0: 1 is the album's second track.
            Assert.Contains ("IPlayerView.SetCurrentTrackIndex (1)", player);
            Assert.Contains ("  3. Last Ferry Home (t3)", player);
        }
    }
}
