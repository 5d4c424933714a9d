/*
 * Drives the running app like a user through search, source lists, artists, discovery, collection,
 * playlists and profiles, and checks both the printed screen calls and the session's models. Small
 * helpers wrap the fixture: TypeAndWait waits for several texts after a command, Number reads a
 * list index back from the output, Until polls a main-thread condition, and ServerCalls lists the
 * API methods the server answered during an action. Steps that change server data, such as
 * collection, playlists, follows or offline copies, are undone by later steps or in finally
 * blocks, since every test shares one app and one server. BrowseRuleTests checks list model rules
 * directly, without the app.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using Hyena;
using Hyena.Json;
using Xunit;

using Selbevio.Player;

using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Data.Updates;
using Selbevio.Host;
using Selbevio.Net.Secret;
using Selbevio.UI.Views;

namespace Selbevio.Tests
{
    // Search, sources, artists, discovery, collection, playlists and people, typed as a user
    // would into the running app against the server replacement. Every change made is undone.
    [Collection ("App")]
    public class BrowseJobTests
    {
        /// <summary>
        /// The collection's single app and server, shared by every test here.
        /// </summary>
        readonly AppFixture app;

        public BrowseJobTests (AppFixture app)
        {
            this.app = app;
            // Signing in again with the default user covers tests in other classes that leave
            // someone else signed in; SignIn does nothing if the default user is already ready.
            app.SignIn ();
        }

        // Types a command and waits until the app has printed each text after it; returns what was printed.
        string TypeAndWait (string command, params string [] texts)
        {
            int mark = app.Output.Length;
            app.Type (command);
            // The method group printed.Contains is applied to each wanted text, and all of them
            // must appear after the mark. With no texts given, All is true at once and the wait
            // returns straight away.
            return app.WaitFor (printed => texts.All (printed.Contains), mark);
        }

        // The number an item was printed with last (the user reads it before `do ... N`).
        static int Number (string printed, string item)
        {
            // The item is escaped because item names end in parentheses, such as "(t12)". The last
            // match counts because a list may be printed more than once; for "3. Brass Lanterns
            // (t12)" the number is 3.
            var matches = Regex.Matches (printed, @"(\d+)\. " + Regex.Escape (item));
            Assert.True (matches.Count > 0, item + " is not in the list printed:\n" + printed);
            return Int32.Parse (matches[matches.Count - 1].Groups[1].Value);
        }

        // Waits until the condition holds on the app's main thread.
        void Until (Func<bool> condition, string what)
        {
            var deadline = DateTime.UtcNow.AddSeconds (20);
            // Each check runs on the main thread through OnMain. The condition is polled every 50
            // ms and fails after 20 s, with the description in the message.
            while (!app.OnMain (condition)) {
                Assert.True (DateTime.UtcNow < deadline, "timed out waiting for " + what);
                Thread.Sleep (50);
            }
        }

        bool InCollection (string key)
        {
            // Reads the session's collection, so it is only called inside OnMain or Until.
            return Session.CurrentUser.Collection.Contains ((ObjectKey)key);
        }

        // The API methods the server answered while action ran ("getHeavyRotation"...), from its request log.
        string [] ServerCalls (Action action)
        {
            var log = new StringWriter ();
            // The log is attached only for the action and detached in finally, so calls made by
            // other steps are not counted.
            app.Server.Log = log;
            try {
                action ();
            } finally {
                app.Server.Log = null;
            }
            // Only answers logged as 200 count. A line with "/api/1/getHeavyRotation -> 200" gives
            // "getHeavyRotation", and one name appears per answered request.
            return Regex.Matches (log.ToString (), @"/api/1/(\w+) -> 200").Select (m => m.Groups[1].Value).ToArray ();
        }

        [Fact]
        public void SearchSplitsByTypePagesOneTypeAndOpensTheFirstResult ()
        {
            var printed = TypeAndWait ("open ISearchResultsView query=ferry", "ISearchResultsView.State = Loaded");
            Assert.Contains ("SetResults ([Track, Artist, Album, Playlist, User]", printed);
            Assert.Contains ("Last Ferry Home (t3)", printed);
            Assert.Contains ("Night Ferry (a2)", printed);

            // "more" of one type, a page of 10 then the next
            TypeAndWait ("do UpdatedQuery \"lanterns mira okapi nordlys\" false", "ISearchResultsView.State = Loaded");
            printed = TypeAndWait ("do MoreActivated Track", "ISearchResultListView.State = Loaded");
            Assert.Contains ("== ISearchResultListView (type=Track, query=lanterns mira okapi nordlys)", printed);
            // Paging one type shows 10 results first; scrolling from offset 10 adds the remaining
            // 5, so this query has 15 track results.
            Assert.Contains ("SetList (ListModel<ObjectModel>: 10 items)", printed);
            printed = TypeAndWait ("do LoadActivated ScrollLoad 10", "ShowScrollLoadingIndicator = False");
            Assert.Contains ("AddRangeToList (ListModel<ObjectModel>: 5 items)", printed);

            // play on load: the first result other than a user is opened
            app.Type ("back");
            // With play-on-load on, the first result that is not a user is opened; here that is an
            // album's source list.
            printed = TypeAndWait ("do UpdatedQuery \"glass orchard\" true", "ISourceListView.State = Loaded");
            Assert.Contains ("== ISourceListView (type=a, key=a3)", printed);
            Assert.Contains ("3. Winter Garden (Live) (t9)", printed);

            // play on load with only a user found: nothing is opened, the results show
            app.Type ("back");
            printed = TypeAndWait ("do UpdatedQuery Marchetti true", "ISearchResultsView.State = Loaded");
            Assert.Contains ("Cleo Marchetti (s3)", printed);
            // No "== " line means no screen was opened, because the only match was a user.
            Assert.DoesNotContain ("== ", printed);
        }

        [Fact]
        public void SourceListActsOnTheServerAndFollowsIt ()
        {
            // the playlist is seen first, so its tracks are in the model cache when a song is added to it
            TypeAndWait ("open ISourceListView type=p key=p1", "ISourceListView.State = Loaded");
            app.Type ("back");

            TypeAndWait ("open ISourceListView type=a key=a4", "3. Brass Lanterns (t12)",
                "SetSourceText (\"Low Tide Sessions\", \"Okapi Brass\", \"2008 - 3 songs (14:23)\")");
            // The album's tracks must start outside the collection, or the add below would prove
            // nothing.
            Assert.False (app.OnMain (() => InCollection ("t10")));

            // the album goes into the collection as its tracks, to the device, then out again
            app.Type ("do SourceActionActivated");
            TypeAndWait ("do SourceContextActionActivated AddToCollection", "ISourceListView.SetSource (Low Tide Sessions (a4))");
            // Adding to the collection finishes after the server answers, so the test polls until
            // all three of the album's tracks are in.
            Until (() => InCollection ("t10") && InCollection ("t11") && InCollection ("t12"), "the album's tracks in the collection");
            Assert.True (app.OnMain (() => ModelFactory.GetInstance<Album> ((ObjectKey)"a4").IsInCollection));

            app.Type ("do SourceContextActionActivated SyncToMobile");
            // Marking for the device and unmarking are checked on one track, t10, each waited for
            // because both happen in the background.
            Until (() => Session.CurrentUser.Collection.MarkedForOfflineKeys.Contains ((ObjectKey)"t10"), "t10 marked for the device");
            app.Type ("do SourceContextActionActivated RemoveFromMobile");
            Until (() => !Session.CurrentUser.Collection.MarkedForOfflineKeys.Contains ((ObjectKey)"t10"), "t10 no longer marked");

            app.Type ("do SourceContextActionActivated RemoveFromCollection");
            Until (() => !InCollection ("t10") && !InCollection ("t12"), "the album's tracks out of the collection");

            // a song of the album to a playlist
            app.Type ("do ItemActionActivated 3");
            var printed = TypeAndWait ("do SourceContextActionActivated AddToPlaylist", "IAddToPlaylistView.State = Loaded");
            Assert.Contains ("== IAddToPlaylistView (type=t, key=t12)", printed);
            // The playlist's number is read from the dialog's printed list, since its position
            // depends on the user's playlists.
            TypeAndWait ("do ItemActivated " + Number (printed, "Sunday Morning (p1)"), "toast (Success): Song added");

            // the playlist shows it; go to its album, then remove it from the playlist
            printed = TypeAndWait ("open ISourceListView type=p key=p1", "ISourceListView.SourceContextForTracks = Sunday Morning (p1)");
            // The added song's position in p1 is read from the output and used for both context
            // actions below.
            int number = Number (printed, "Brass Lanterns (t12)");
            app.Type ("do ItemActionActivated " + number);
            TypeAndWait ("do TrackContextActionActivated GoToAlbum", "== ISourceListView (key=a4, type=a)");
            app.Type ("back");
            app.Type ("do ItemActionActivated " + number);
            TypeAndWait ("do TrackContextActionActivated RemoveFromPlaylist", "ISourceListView list changed");
            // Removing the song from the playlist is checked on the playlist model, then against
            // the items the current screen still shows.
            Until (() => !ModelFactory.GetInstance<Playlist> ((ObjectKey)"p1").TrackKeys.Contains ((ObjectKey)"t12"), "t12 off the playlist");
            Assert.DoesNotContain (app.OnMain (() => ((IGenericView)app.Host.CurrentView).ShownItems),
                item => item is Track && ((Track)item).ObjectKey == (ObjectKey)"t12");
        }

        [Fact]
        public void AfterARestartASongRemovedFromAPlaylistKeptOnTheDeviceLeavesTheList ()
        {
            // p1 kept in the object database, as a sync keeps it
            TypeAndWait ("open ISourceListView type=p key=p1", "ISourceListView.SourceContextForTracks = Sunday Morning (p1)");
            app.Type ("back");
            // Storing p1 offline puts it in the object database, the way a sync would, so a
            // restarted program can open it from there.
            app.OnMain (() => { Session.ObjectModels.StoreOffline (ModelFactory.GetInstance<Playlist> ((ObjectKey)"p1")); return true; });
            Until (() => Session.ObjectModels.HaveOffline ("p1"), "p1 in the object database");
            try {
                // the program started again opens it from there, then from the service; its last song goes
                var output = app.RunProgram (app.Root, null, 60, "wait screen ISpringboardView 20",
                    "open ISourceListView type=p key=p1", "wait text \"4. Aurora Static (t13)\" 20", "wait 2",
                    "do ItemActionActivated 4", "do TrackContextActionActivated RemoveFromPlaylist", "wait text \"list changed\" 20");
                Assert.DoesNotContain ("! waited", output);
            } finally {
                var added = new ManualResetEventSlim ();
                app.OnMain (() => {
                    // The stored copy is dropped and t13 is added back to p1 on the server, and
                    // the test blocks until the server answers, so other tests find p1 as it was.
                    Session.ObjectModels.RemoveOffline ("p1");
                    Session.WebService.AddToPlaylist (result => added.Set (), "p1", new ObjectKey [] { "t13" });
                    return true;
                });
                Assert.True (added.Wait (20000));
            }
        }

        [Fact]
        public void ArtistPageRadioAndAllSongsPaged ()
        {
            TypeAndWait ("open IArtistView key=r1", "IArtistView.State = Loaded", "IArtistView.HeaderView.Title = \"The Lanterns\"",
                "SetResults (ListModel<Album>: 2 items, ListModel<Track>: 6 items, 7)", "IArtistView.SetArtistRadioEnabled (True)");

            // the station is generated and played: now playing opens over the artist page
            var calls = ServerCalls (() => TypeAndWait ("do ArtistRadioActivated", "IArtistView.SetArtistRadioLoading (False)", "== IPlayerView"));
            // The artist radio has to ask the server to generate a station, and the player screen
            // opens.
            Assert.Contains ("generateStation", calls);
            // The player is closed before going back, so the artist page is on top again.
            app.OnMain (() => { SelbevioPlayerFrontend.Close (); return true; });
            app.Type ("back");

            var printed = TypeAndWait ("do MoreActivated Track", "IMoreSourcesView.State = Loaded");
            // The artist's "more tracks" list opens with 6 sources; scrolling from offset 3 adds 3
            // more.
            Assert.Contains ("SetList (ListModel<Source>: 6 items)", printed);
            printed = TypeAndWait ("do LoadActivated ScrollLoad 3", "ShowScrollLoadingIndicator = False");
            Assert.Contains ("AddRangeToList (ListModel<Source>: 3 items)", printed);
        }

        [Fact]
        public void NewReleasesChartsHeavyRotationAndRecommendations ()
        {
            var printed = TypeAndWait ("open INewReleasesView", "INewReleasesView.State = Loaded");
            Assert.Contains ("1. Aurora Static (a5)", printed);
            Assert.Contains ("1. Night Ferry (a2)", TypeAndWait ("do HeaderView.ScopeChanged LastWeek", "INewReleasesView.State = Loaded"));
            // A scope with no releases has to end in the Empty state, not Loaded.
            TypeAndWait ("do HeaderView.ScopeChanged TwoWeeksAgo", "INewReleasesView.State = Empty");

            printed = TypeAndWait ("open ITopChartsView", "ITopChartsView.State = Loaded");
            Assert.Contains ("SetList (ListModel<ObjectModel>: 5 items)", printed);
            Assert.Contains ("(t7)", TypeAndWait ("do HeaderView.ScopeChanged Tracks", "ITopChartsView.State = Loaded"));
            Assert.Contains ("Okapi Brass (r3)", TypeAndWait ("do HeaderView.ScopeChanged Artists", "ITopChartsView.State = Loaded"));
            Assert.Contains ("Road Trip (p2)", TypeAndWait ("do HeaderView.ScopeChanged Playlists", "ITopChartsView.State = Loaded"));

            // heavy rotation: the network's (Ada follows Ben and Cleo) by default, each scope kept once loaded
            var calls = ServerCalls (() => {
                printed = TypeAndWait ("open IHeavyRotationView", "IHeavyRotationView.State = Loaded");
                Assert.Contains ("RegisterScopeButton ([You, YourNetwork, Everyone], YourNetwork)", printed);
                Assert.Contains ("Low Tide Sessions (a4)", printed);
                TypeAndWait ("do HeaderView.ScopeChanged You", "IHeavyRotationView.State = Loaded");
                TypeAndWait ("do HeaderView.ScopeChanged Everyone", "IHeavyRotationView.State = Loaded");
                app.Type ("back");
                // Reopening prints Loaded straight away during Type, with no wait, because the
                // scope is already kept in memory.
                Assert.Contains ("IHeavyRotationView.State = Loaded", app.Type ("open IHeavyRotationView"));
            });
            // Three getHeavyRotation calls mean one per scope (the default network scope, You,
            // Everyone); reopening the screen made no fourth call.
            Assert.Equal (3, calls.Count (c => c == "getHeavyRotation"));

            Assert.Contains (" like ", TypeAndWait ("open IRecommendedView", "IRecommendedView.State = Loaded"));
            // The first recommendation opens an album's source list; only the album type is
            // checked, not which album.
            Assert.Contains ("== ISourceListView (type=a, key=a", TypeAndWait ("do ItemActivated 1", "ISourceListView.State = Loaded"));
        }

        [Fact]
        public void HistoryActivityStreamAndQueue ()
        {
            Assert.Contains ("Glass Orchard (t7)", TypeAndWait ("open IHistoryView", "IHistoryView.State = Loaded"));
            Assert.Contains ("Low Tide Sessions (a4)", TypeAndWait ("open IQueueView", "IQueueView.State = Loaded"));

            // one user's updates: a comment, and a comment left empty
            var printed = TypeAndWait ("open IActivityStreamView key=s3", "IActivityStreamView.State = Loaded");
            Assert.Contains ("Glass Orchard (a3) \"Copper Rain is the one.\"", printed);
            // The review with an empty comment is printed with null as its text.
            Assert.Contains ("ReviewedItemUpdate by Cleo Marchetti on 2012-05-22 08:15: Pelican Walk (t11) null", printed);

            // the three scopes; the next page holds older updates only
            printed = TypeAndWait ("open IActivityStreamView", "IActivityStreamView.State = Loaded");
            Assert.Contains ("RegisterScopeButton ([You, YourNetwork, Everyone], YourNetwork)", printed);
            Assert.Contains ("by Cleo Marchetti", printed);
            Assert.Contains ("by Ada Lindqvist", TypeAndWait ("do HeaderView.ScopeChanged You", "IActivityStreamView.State = Loaded"));
            TypeAndWait ("do HeaderView.ScopeChanged Everyone", "IActivityStreamView.State = Loaded");
            TypeAndWait ("do LoadActivated ScrollLoad 1", "ShowScrollLoadingIndicator = False");
            var view = (IGenericView)app.Host.CurrentView;
            var first = (UpdateSet)view.LastCall ("SetUpdateSet").Arguments[0];
            var next = (UpdateSet)view.LastCall ("AddRangeToUpdateSet").Arguments[0];
            // The next page may be empty; if it is not, its last id has to be lower than the first
            // page's.
            Assert.True (next.Updates.Length == 0 || next.LastId < first.LastId);
            // Every update on the next page has to be dated no later than the oldest update on the
            // first page.
            Assert.All (next.Updates, u => Assert.True (u.Date <= first.Updates.Last ().Date));
        }

        [Fact]
        public void CollectionByArtistAlbumsRadioAndAnotherUsers ()
        {
            var printed = TypeAndWait ("open ICollectionView", "ICollectionView.SetCollectionRadioEnabled (True)");
            // Opening an artist group of the collection lists that user's albums by that artist
            // for the signed-in user, not limited to synced items.
            TypeAndWait ("do ItemActivated " + Number (printed, "The Lanterns (rl1_1)"), "IAlbumsInCollectionListView.State = Loaded",
                "== IAlbumsInCollectionListView (type=rl, key=rl1_1, user_key=s1, synced_only=False)", ". Paper Boats (al1_1)",
                "SetMoreButton (True, \"More The Lanterns\")");
            app.Type ("back");

            // the collection station is generated and played
            var calls = ServerCalls (() => TypeAndWait ("do CollectionRadioActivated", "ICollectionView.SetCollectionRadioLoading (False)", "== IPlayerView"));
            // The collection radio goes through the same station generation as the artist radio,
            // and the player is closed afterwards.
            Assert.Contains ("generateStation", calls);
            app.OnMain (() => { SelbevioPlayerFrontend.Close (); return true; });
            app.Type ("back");

            // Passing another user's key opens that user's collection, with the owner's name in
            // the header title.
            TypeAndWait ("open ICollectionView key=s2", "ICollectionView.State = Loaded", "Nordlys (rl4_2)",
                "ICollectionView.HeaderView.Title = \"Ben Okafor's Collection\"");
        }

        [Fact]
        public void PlaylistsGroupedOrderedAndANewOneWithASong ()
        {
            var printed = TypeAndWait ("open IPlaylistsView", "IPlaylistsView.SetPlaylists", "Road Trip (p2)");
            Assert.Contains ("], \"Yours\")", printed);
            Assert.Matches (@"\[Owned\]\s+1\. Sunday Morning \(p1\)", printed);
            Assert.Matches (@"\[Subscribed\]\s+\d+\. Road Trip \(p2\)", printed);

            TypeAndWait ("open IPlaylistsOrderedView", "IPlaylistsOrderedView.State = Loaded", "Sunday Morning (p1)", "Road Trip (p2)");

            // a new playlist with a song: an empty title is asked again; the ordered list shows the new one
            var title = "Mix " + Guid.NewGuid ().ToString ("N").Substring (0, 8);
            TypeAndWait ("open IAddToPlaylistView type=t key=t15", "IAddToPlaylistView.State = Loaded");
            Assert.Contains ("dialog: New Playlist", app.Type ("do ItemActivated 1 null"));
            // A title of only spaces counts as empty, and the dialog is asked again.
            Assert.Contains ("dialog: New Playlist", app.Type ("press OK \"title=  \""));
            printed = TypeAndWait ("press OK \"title=" + title + "\"", "IAddToPlaylistView.Close ()", ". " + title + " (p");
            // The new playlist's key is taken from the printed list, such as "p7" in "Mix … (p7)".
            var key = Regex.Match (printed, Regex.Escape (title) + @" \((p\d+)\)").Groups[1].Value;
            try {
                TypeAndWait ("open ISourceListView type=p key=" + key, "ISourceListView.State = Loaded", "1. Ice Signal (t15)");
            } finally {
                // The playlist is deleted on the server even if the check fails; the answer is not
                // waited for.
                app.OnMain (() => { Session.WebService.DeletePlaylist (r => { }, (ObjectKey)key); return true; });
            }
        }

        [Fact]
        public void ProfileFollowAndUnfollowWithFollowersAndFollowing ()
        {
            var printed = TypeAndWait ("open IUserView key=s3", "IUserView.SetLoading (False)");
            Assert.Contains ("IUserView.SetUser (\"Cleo Marchetti\", \"Torino\")", printed);
            Assert.Contains ("IUserView.SetFollow (True, \"Unfollow\")", printed);
            Assert.Contains ("IUserView.SetFollows (True, \"Cleo follows you\")", printed);
            long following = app.OnMain (() => Session.CurrentUser.FollowingCount);

            TypeAndWait ("do FollowActivated", "IUserView.SetFollow (True, \"Follow\")");
            // Unfollowing lowers the signed-in user's following count by one.
            Assert.Equal (following - 1, app.OnMain (() => Session.CurrentUser.FollowingCount));
            // After the unfollow, this profile's followers list is empty.
            TypeAndWait ("do FollowersActivated", "IUsersView.State = Empty");
            app.Type ("back");

            TypeAndWait ("do FollowActivated", "IUserView.SetFollow (True, \"Unfollow\")");
            // Following again puts the count back and makes the signed-in user this profile's
            // first follower.
            Assert.Equal (following, app.OnMain (() => Session.CurrentUser.FollowingCount));
            printed = TypeAndWait ("do FollowersActivated", "IUsersView.State = Loaded");
            Assert.Contains ("== IUsersView (type=s, key=s3, list_type=followers)", printed);
            Assert.Contains ("1. Ada Lindqvist (s1)", printed);
            app.Type ("back");

            printed = TypeAndWait ("do FollowingActivated", "IUsersView.State = Loaded");
            Assert.Contains ("Ben Okafor (s2)", printed);
            // Choosing the signed-in user in the following list opens their own profile.
            Assert.Contains ("== IUserView (type=s, key=s1)", TypeAndWait ("do ItemActivated " + Number (printed, "Ada Lindqvist (s1)"), "IUserView.SetLoading (False)"));
        }

        [Fact]
        public void ObjectsFetchedByKeyMakeALoadedList ()
        {
            // Get returns the list at once and fills it when the server answers, so the test polls
            // IsLoaded before looking at it.
            var list = app.OnMain (() => Session.WebService.Get (r => { }, new ObjectKey [] { "t1", "a1" }));
            Until (() => list.IsLoaded, "the list to load");
            Assert.False (list.HasErrors);
            // The keys are sorted before comparing, because the loaded list's order is not what is
            // checked.
            Assert.Equal (new ObjectKey [] { "a1", "t1" }, list.Keys.OrderBy (k => (string)k));
        }
    }

    // What the browse screens' lists rest on.
    public class BrowseRuleTests
    {
        public BrowseRuleTests ()
        {
            // The test thread is made ThreadAssist's main thread, since these tests build models
            // directly and not through the fixture's app.
            ThreadAssist.InitializeMainThread ();
        }

        [Fact]
        public void AnItemThatFailsToLoadFailsItsList ()
        {
            var list = new ListModel<Artist> ();
            // The second artist has an empty name. The list still loads, but that item and the
            // list as a whole must report errors.
            list.IntegrateData ((JsonArray)JsonObject.FromString (
                "{\"a\": [{\"type\": \"r\", \"key\": \"r8601\", \"name\": \"Ana Lua\"}, {\"type\": \"r\", \"key\": \"r8602\", \"name\": \"\"}]}") ["a"]);

            Assert.True (list.IsLoaded);
            Assert.True (list [1].HasErrors);
            Assert.True (list.HasErrors);
        }
    }
}
