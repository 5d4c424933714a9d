/*
 * Checks the data models built from server JSON. ModelFactory turns each JSON object into a model
 * whose class follows its 'type' field, and it keeps one live instance per key. A later load of
 * the same key updates that instance in place and raises change notifications. ListModel is built
 * from keys, which fill as ModelFactory loads or fails them, or from JSON arrays. Its Filter
 * follows a list that is still loading, but copies a list that has already loaded.
 * ObjectModelSerializer writes models and reads them back, either as new objects or into the
 * cached live ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Hyena;
using Hyena.Json;
using Selbevio.Data;
using Selbevio.Data.Models;
using Xunit;

namespace Selbevio.Tests
{
    // Models are shared through ModelFactory's static cache, so every test uses keys of its own.
    public class ModelTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this runs before every test.
        /// </summary>
        public ModelTests ()
        {
            // Property and list notifications then run inline on the test thread
            ThreadAssist.InitializeMainThread ();
        }

        static JsonObject Json (string text)
        {
            // Every apostrophe becomes a double quote, so test text needs no escaping. Names
            // written through it therefore cannot contain an apostrophe.
            return JsonObject.FromString (text.Replace ('\'', '"'));
        }

        static JsonObject TrackJson (string key, string name, long duration, bool canStream = true)
        {
            // Duration is in seconds: tracks of 185 and 200 add up to the 385 s asserted below.
            // Every track made here shares one artist and album key.
            return Json ("{'type': 't', 'key': '" + key + "', 'name': '" + name + "', 'duration': " + duration +
                ", 'canStream': " + (canStream ? "true" : "false") + ", 'artist': 'Ana Lua', 'artistKey': 'r8101'," +
                " 'album': 'Maré', 'albumKey': 'a8100', 'icon': 'http://media.test/a8100.jpg'}");
        }

        [Fact]
        public void ServerJsonBecomesOneLiveInstancePerKey ()
        {
            var track = ModelFactory.Load<Track> (TrackJson ("t8101", "Onda", 185));
            Assert.True (track.IsLoaded);
            Assert.False (track.HasErrors);

            // The requested type is Source, yet 'type' 'a' yields an Album.
            var album = ModelFactory.Load<Source> (Json ("{'type': 'a', 'key': 'a8100', 'name': 'Maré', 'artist': 'Ana Lua'," +
                " 'releaseDate': '2011-05-02T00:00:00Z', 'length': 2, 'trackKeys': ['t8101', 't8102'], 'tracks': [" +
                TrackJson ("t8101", "Onda", 185) + ", " + TrackJson ("t8102", "Areia", 200) + "]}"));
            Assert.IsType<Album> (album);
            Assert.True (album.Tracks.IsLoaded);
            Assert.Equal (TimeSpan.FromSeconds (385), album.Tracks.Duration);
            // The embedded t8101 resolves to the instance loaded first, not to a second object.
            Assert.Same (track, album.Tracks [0]);
            Assert.Same (ModelFactory.GetInstance<Track> ((ObjectKey)"t8102"), album.Tracks [1]);

            var playlist = ModelFactory.Load<Playlist> (Json ("{'type': 'p', 'key': 'p8100', 'name': 'Praia', 'owner': 'Rui'," +
                " 'ownerKey': 's8100', 'lastUpdated': 1300000000, 'isCollaborating': true, 'length': 1, 'trackKeys': ['t8102']}"));

            // The same key again updates the instance already handed out, and says so
            var changed = new List<string> ();
            playlist.PropertyChanged += (sender, e) => changed.Add (e.PropertyName);
            // This JSON has no owner fields, yet OwnerName keeps "Rui". Fields a load leaves out
            // keep their earlier values.
            var again = ModelFactory.Load<Playlist> (Json ("{'type': 'p', 'key': 'p8100', 'name': 'Praia 2', 'length': 2}"));
            Assert.Same (playlist, again);
            Assert.Equal ("Praia 2", playlist.Name);
            Assert.Equal ("Rui", playlist.OwnerName);
            Assert.Contains ("Name", changed);
            Assert.True (playlist.IsLoaded);
        }

        [Fact]
        public void KeyListLoadsAsItsObjectsArriveAndFilterFollowsIt ()
        {
            var keys = new ObjectKey [] { "t8201", "t8202", "t8203" };
            // None of these keys has loaded yet, so the list and its filter both start out
            // loading.
            var list = new ListModel<Track> (keys);
            var streamable = list.Filter (t => t.CanStream);
            var loaded = new List<bool> ();
            streamable.Loaded += (sender, e) => loaded.Add (e.Success);

            Assert.True (list.IsLoading);
            Assert.True (streamable.IsLoading);

            ModelFactory.Load<Track> (TrackJson ("t8201", "Um", 100));
            ModelFactory.Load<Track> (TrackJson ("t8203", "Três", 120, canStream: false));
            Assert.True (list.IsLoading);
            // While loading, the list enumerates only the tracks already present, in key order:
            // t8201 and t8203, but not the missing t8202.
            Assert.Equal (new [] { "Um", "Três" }, list.Select (t => t.Name));
            // Loaded has not fired yet, because one key is still outstanding.
            Assert.Empty (loaded);

            ModelFactory.Load<Track> (TrackJson ("t8202", "Dois", 110));
            Assert.True (list.IsLoaded);
            Assert.False (list.HasErrors);
            Assert.Equal (new [] { "Um", "Dois", "Três" }, list.Select (t => t.Name));
            // The total is 100 + 110 + 120 = 330 seconds.
            Assert.Equal (TimeSpan.FromSeconds (330), list.Duration);

            // The filter finished with its source and raised Loaded once, with success. It drops
            // t8203, whose canStream is false, leaving 100 + 110 = 210 seconds.
            Assert.True (streamable.IsLoaded);
            Assert.Equal (new [] { true }, loaded);
            Assert.Equal (new ObjectKey [] { "t8201", "t8202" }, streamable.Keys);
            Assert.Equal (TimeSpan.FromSeconds (210), streamable.Duration);

            // A filter of a loaded list is complete at once; it is a copy, later changes stay out of it
            var short_ones = list.Filter (t => t.Duration < TimeSpan.FromSeconds (115));
            // Tracks of 100 and 110 s fall under 115 s; the 120-second one does not.
            Assert.True (short_ones.IsLoaded);
            Assert.Equal (new ObjectKey [] { "t8201", "t8202" }, short_ones.Keys);
            list.Remove ((ObjectKey)"t8201");
            // Count stays 2 after t8201 is removed from the source, because this filter copied the
            // loaded list.
            Assert.Equal (2, short_ones.Count);
        }

        [Fact]
        public void FailedKeyFailsTheListAndItsFilter ()
        {
            var list = new ListModel<Track> (new ObjectKey [] { "t8301", "t8302" });
            var filtered = list.Filter (t => true);

            ModelFactory.Load<Track> (TrackJson ("t8301", "Sol", 90));
            // A failed key completes the list, but with HasErrors set. The filter takes the error
            // too, and lists only the key that loaded.
            ModelFactory.LoadFailed ("t8302");

            Assert.True (list.IsLoaded);
            Assert.True (list.HasErrors);
            Assert.True (filtered.IsLoaded);
            Assert.True (filtered.HasErrors);
            Assert.Equal (new ObjectKey [] { "t8301" }, filtered.Keys);

            // an object that arrives broken fails the list, also when a later one fills its last slot
            var broken = new ListModel<Track> (new ObjectKey [] { "t8303", "t8304" });
            ModelFactory.Load<Track> (Json ("{'type': 't', 'key': 't8303', 'name': 'Lua', 'url': 'http://'}"));
            ModelFactory.Load<Track> (TrackJson ("t8304", "Céu", 95));
            Assert.True (broken.IsLoaded);
            // The error from the broken t8303 remains after t8304 completes the list.
            Assert.True (broken.HasErrors);
        }

        [Fact]
        public void JsonArraysAppendToTheListSkippingUnknownTypes ()
        {
            // A list made without keys, filled only by IntegrateData.
            var list = new ListModel<ObjectModel> ();
            // The element of unknown type 'zz' is skipped. The list counts as loaded after this
            // first array.
            list.IntegrateData ((JsonArray)Json ("{'a': [" + TrackJson ("t8401", "Mar", 60) + ", {'type': 'zz', 'key': 'x8401'}]}") ["a"]);
            Assert.True (list.IsLoaded);
            // A second array appends to the keys already held rather than replacing them.
            list.IntegrateData ((JsonArray)Json ("{'a': [{'type': 'r', 'key': 'r8401', 'name': 'Ana Lua'}]}") ["a"]);

            Assert.True (list.IsLoaded);
            Assert.False (list.HasErrors);
            Assert.Equal (new ObjectKey [] { "t8401", "r8401" }, list.Keys);
            // The object of 'type' 'r' becomes an Artist.
            Assert.IsType<Artist> (list [1]);
            // An unknown type string converts to ObjectType without throwing.
            Assert.False (((ObjectType)"zz").IsPlaylist);
        }

        [Fact]
        public void BsonSerializerRoundTripsModels ()
        {
            var album = ModelFactory.Load<Album> (Json ("{'type': 'a', 'key': 'a8500', 'name': 'Vento', 'artist': 'Ana Lua'," +
                " 'artistKey': 'r8500', 'releaseDate': '2012-01-20T00:00:00Z', 'duration': 2400, 'length': 12, 'canStream': true," +
                " 'trackKeys': ['t8501', 't8502'], 'icon': 'http://media.test/a8500.jpg', 'url': 'http://www.test/ana/vento'}"));
            // firstName and lastName join into Name, and the codes map as the assertions show: 'f'
            // gives Female, subscriptionType 2 gives FamilyPlan, and 3 gives Web.
            var user = ModelFactory.Load<User> (Json ("{'type': 's', 'key': 's8500', 'firstName': 'Rui', 'lastName': 'Mar'," +
                " 'gender': 'f', 'subscriptionType': 2, 'actualSubscriptionType': 3, 'followerCount': 7," +
                " 'trialEndDate': '2013-02-01T12:00:00Z'}"));

            // Without the cache, reading builds a new Album whose fields equal the stored ones.
            var copy = (Album)RoundTrip (album, false);
            Assert.NotSame (album, copy);
            Assert.True (copy.IsLoaded);
            Assert.Equal (album.ObjectKey, copy.ObjectKey);
            Assert.Equal (album.Type, copy.Type);
            Assert.Equal ("Vento", copy.Name);
            Assert.Equal ((ObjectKey)"r8500", copy.ArtistKey);
            Assert.Equal (album.ReleaseDate, copy.ReleaseDate);
            Assert.Equal (TimeSpan.FromSeconds (2400), copy.Duration);
            Assert.Equal (12, copy.Length);
            Assert.True (copy.CanStream);
            Assert.Equal (album.TrackKeys, copy.TrackKeys);
            Assert.Equal (album.IconUri, copy.IconUri);
            Assert.Equal (album.Uri, copy.Uri);

            var user_copy = (User)RoundTrip (user, false);
            Assert.Equal ("Rui Mar", user_copy.Name);
            Assert.Equal (Gender.Female, user_copy.Gender);
            Assert.Equal (SubscriptionType.FamilyPlan, user_copy.SubscriptionType);
            Assert.Equal (SubscriptionType.Web, user_copy.ActualSubscriptionType);
            Assert.Equal (7, user_copy.FollowerCount);
            Assert.Equal (user.TrialEndDate, user_copy.TrialEndDate);

            // Read through the factory cache, the stored copy fills the live instance
            album.Name = "Changed";
            // With the cache, reading returns the live album and overwrites its "Changed" name
            // with the stored "Vento".
            Assert.Same (album, RoundTrip (copy, true));
            Assert.Equal ("Vento", album.Name);
        }

        /// <summary>
        /// Writes the model with one serializer and reads it with another. The stream is rewound in
        /// between so reading starts at the first byte written.
        /// </summary>
        static ObjectModel RoundTrip (ObjectModel model, bool useModelFactoryCache)
        {
            var stream = new MemoryStream ();
            using (var serializer = new ObjectModelSerializer ()) {
                serializer.Serialize (model, new BinaryWriter (stream));
            }
            stream.Position = 0;
            using (var serializer = new ObjectModelSerializer ()) {
                return serializer.Deserialize (new BinaryReader (stream), useModelFactoryCache);
            }
        }
    }
}
