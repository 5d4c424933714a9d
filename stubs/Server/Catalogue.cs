// Replacement of the Selbevio music service's servers, written from the client's calls (src/): not the
// service's code. This file: the data (catalogue.json loaded into memory) and the per-user state the calls
// change (collection and its version, playlists, queue, history, follows, offline keys, devices, events...).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selbevio.Server
{
    class Artist
    {
        public string Key, Name, Genre;
        public List<string> Similar = new List<string> ();
        public long BasePlayCount;
        public int Number { get { return Catalogue.KeyNumber (Key); } }
    }

    class Label
    {
        public string Key, Name;
    }

    class Album
    {
        public string Key, Name, ArtistKey, LabelKey, Upc;
        public DateTime ReleaseDate;
        public bool IsCompilation;
        public List<string> TrackKeys = new List<string> ();
    }

    class Track
    {
        public string Key, Name, ArtistKey, AlbumKey, Isrc;
        public int Duration, TrackNum, KeyVersion = 1;
        public bool CanStream = true, IsExplicit;
        public long BasePlayCount;
    }

    class Playlist
    {
        public string Key, Name, Description, OwnerKey;
        public List<string> TrackKeys = new List<string> ();
        public DateTime LastUpdated;
        public int CollaborationMode; // 0 nobody, 1 anybody, 2 the owner's followers
        public HashSet<string> Collaborators = new HashSet<string> ();
    }

    class PlayRecord
    {
        public string TrackKey, SourceKey, DeviceId;
        public DateTime Time;
    }

    class Device
    {
        public string Id;
        public byte [] UserKey;
        public JsonObject Info = new JsonObject ();
        public DateTime Registered;
    }

    class CollectionEntry
    {
        public bool Offline;
        public DateTime Added;
    }

    // One activity-stream entry (Selbevio.Data.Updates.UpdateType numbers)
    class Update
    {
        public const int AddTrackToLibrary = 0, AddTrackToPlaylist = 3, UserFollowed = 8, UserSubscribed = 9, UserJoined = 10;
        // a comment on a track, album, artist or playlist: 4 + the index of the item's type code
        public const string CommentedTypes = "tarp";
        public long Id;
        public int Type;
        public string OwnerKey, PlaylistKey, ItemKey, Comment;
        public DateTime Date;
        public List<string> AlbumKeys = new List<string> ();
        public List<string> PeopleKeys = new List<string> ();
    }

    class User
    {
        public string Key, Email, Password, FirstName, LastName, Username, Gender, Location;
        public DateTime Joined;
        // Selbevio.Data.SubscriptionType numbers: 0 None, 1 Unlimited, 2 FamilyPlan, 3 Web
        public int ActualSubscriptionType;
        public DateTime? TrialEndDate, CompEndDate;
        public bool TrialAvailable;
        public HashSet<string> Following = new HashSet<string> ();

        // state changed by the calls
        public Dictionary<string, CollectionEntry> Collection = new Dictionary<string, CollectionEntry> ();
        public int CollectionVersion = 1;
        public long LastSyncTimestamp;
        public List<string> PlaylistOrder = new List<string> ();
        public List<string> Queue = new List<string> ();
        public List<PlayRecord> History = new List<PlayRecord> (); // most recent first
        public Dictionary<string, Device> Devices = new Dictionary<string, Device> ();
        public string ActivePlayer;
        public List<JsonNode> Events = new List<JsonNode> ();
        public JsonObject CarrierInfo; // stored by setCarrierSubscription (StoreInfo); grants nothing
        public string PubSubTopic { get { return PubSubServer.UserTopic (Key); } }

        public string DisplayName { get { return (FirstName + " " + LastName).Trim (); } }

        // subscriptionType as the client reads it: the paid one, else Unlimited during a trial
        public int SubscriptionType {
            get {
                if (ActualSubscriptionType != 0) {
                    return ActualSubscriptionType;
                }
                if (IsInTrial) {
                    return 1;
                }
                return 0;
            }
        }

        public bool IsInTrial {
            get { return ActualSubscriptionType == 0 && TrialEndDate.HasValue && TrialEndDate.Value > DateTime.UtcNow; }
        }

        public bool CanGetMobileTrial {
            get { return ActualSubscriptionType == 0 && TrialAvailable && !TrialEndDate.HasValue; }
        }

        // Unlimited and FamilyPlan (paid or trial) may play on mobile devices; Web and None may not
        public bool MayStreamOnMobile {
            get { int type = SubscriptionType; return type == 1 || type == 2; }
        }
    }

    class AppCredentials
    {
        public string ClientId, ClientSecret;
        public int TokenLifetimeSeconds = 3600;
    }

    class OAuth1App
    {
        public string ConsumerKey, ConsumerSecret, Name, Description;
    }

    class Catalogue
    {
        public readonly DateTime LoadTime = DateTime.UtcNow;

        public AppCredentials App = new AppCredentials ();
        public List<OAuth1App> OAuth1Apps = new List<OAuth1App> ();
        public bool InviteAllowed = true;
        public int MinimumAge = 13;
        public Dictionary<string, JsonObject> AppVersions = new Dictionary<string, JsonObject> ();
        public string MediaSecret = "selbevio-media-secret";

        public Dictionary<string, Label> Labels = new Dictionary<string, Label> ();
        public Dictionary<string, Artist> Artists = new Dictionary<string, Artist> ();
        public Dictionary<string, Album> Albums = new Dictionary<string, Album> ();
        public Dictionary<string, Track> Tracks = new Dictionary<string, Track> ();
        public Dictionary<string, Playlist> Playlists = new Dictionary<string, Playlist> ();
        public Dictionary<string, User> Users = new Dictionary<string, User> ();
        public List<Update> Updates = new List<Update> ();

        // order of the file, for stable listings
        public List<string> ArtistOrder = new List<string> (), AlbumOrder = new List<string> (),
            TrackOrder = new List<string> (), PlaylistOrder = new List<string> (), UserOrder = new List<string> ();

        long next_update_id = 1;
        int next_playlist_number;
        int next_user_number;

        public static Catalogue Load (string path)
        {
            var catalogue = new Catalogue ();
            using (var document = JsonDocument.Parse (File.ReadAllText (path),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })) {
                catalogue.Read (document.RootElement);
            }
            return catalogue;
        }

        #region Reading the file

        void Read (JsonElement root)
        {
            JsonElement e;
            if (root.TryGetProperty ("app", out e)) {
                App.ClientId = Str (e, "clientId");
                App.ClientSecret = Str (e, "clientSecret");
                App.TokenLifetimeSeconds = Int (e, "tokenLifetimeSeconds", App.TokenLifetimeSeconds);
            }
            foreach (var a in Array (root, "oauth1Apps")) {
                OAuth1Apps.Add (new OAuth1App {
                    ConsumerKey = Str (a, "consumerKey"), ConsumerSecret = Str (a, "consumerSecret"),
                    Name = Str (a, "name"), Description = Str (a, "description")
                });
            }
            if (root.TryGetProperty ("signup", out e)) {
                InviteAllowed = Bool (e, "inviteAllowed", true);
                MinimumAge = Int (e, "minimumAge", MinimumAge);
            }
            if (root.TryGetProperty ("appVersions", out e) && e.ValueKind == JsonValueKind.Object) {
                foreach (var p in e.EnumerateObject ()) {
                    AppVersions[p.Name] = JsonNode.Parse (p.Value.GetRawText ()).AsObject ();
                }
            }
            MediaSecret = Str (root, "mediaSecret") ?? MediaSecret;

            foreach (var l in Array (root, "labels")) {
                var label = new Label { Key = Key (l, "l"), Name = Str (l, "name") };
                Labels[label.Key] = label;
            }

            foreach (var a in Array (root, "artists")) {
                var artist = new Artist {
                    Key = Key (a, "r"), Name = Str (a, "name"), Genre = Str (a, "genre"),
                    BasePlayCount = Int (a, "playCount", 0)
                };
                artist.Similar.AddRange (Strings (a, "similar"));
                Artists[artist.Key] = artist;
                ArtistOrder.Add (artist.Key);
            }

            foreach (var a in Array (root, "albums")) {
                var album = new Album {
                    Key = Key (a, "a"), Name = Str (a, "name"), ArtistKey = Str (a, "artist"),
                    LabelKey = Str (a, "label"), Upc = Str (a, "upc"), IsCompilation = Bool (a, "isCompilation", false)
                };
                if (!Artists.ContainsKey (album.ArtistKey ?? "")) {
                    throw new InvalidDataException ("Album " + album.Key + ": unknown artist " + album.ArtistKey);
                }
                int days_ago = Int (a, "releasedDaysAgo", -1);
                album.ReleaseDate = days_ago >= 0 ? LoadTime.Date.AddDays (-days_ago) : Date (a, "releaseDate") ?? new DateTime (2000, 1, 1);
                int number = 1;
                foreach (var t in Array (a, "tracks")) {
                    var track = new Track {
                        Key = Key (t, "t"), Name = Str (t, "name"), AlbumKey = album.Key,
                        ArtistKey = Str (t, "artist") ?? album.ArtistKey, Isrc = Str (t, "isrc"),
                        Duration = Int (t, "duration", 180), TrackNum = number++,
                        CanStream = Bool (t, "canStream", true), IsExplicit = Bool (t, "isExplicit", false),
                        BasePlayCount = Int (t, "playCount", 0), KeyVersion = Int (t, "keyVersion", 1)
                    };
                    if (!Artists.ContainsKey (track.ArtistKey)) {
                        throw new InvalidDataException ("Track " + track.Key + ": unknown artist " + track.ArtistKey);
                    }
                    Tracks[track.Key] = track;
                    TrackOrder.Add (track.Key);
                    album.TrackKeys.Add (track.Key);
                }
                Albums[album.Key] = album;
                AlbumOrder.Add (album.Key);
            }

            foreach (var u in Array (root, "users")) {
                var user = new User {
                    Key = Key (u, "s"), Email = Str (u, "email"), Password = Str (u, "password"),
                    FirstName = Str (u, "firstName") ?? "", LastName = Str (u, "lastName") ?? "",
                    Username = Str (u, "username"), Gender = Str (u, "gender"), Location = Str (u, "location"),
                    // Every user starts unpaid: only a test's own call (MusicServer.SetSubscription) makes a subscriber
                    Joined = Date (u, "joined") ?? LoadTime, TrialAvailable = Bool (u, "trialAvailable", false)
                };
                Users[user.Key] = user;
                UserOrder.Add (user.Key);
                next_user_number = Math.Max (next_user_number, KeyNumber (user.Key));
            }

            foreach (var p in Array (root, "playlists")) {
                var playlist = new Playlist {
                    Key = Key (p, "p"), Name = Str (p, "name"), Description = Str (p, "description") ?? "",
                    OwnerKey = Str (p, "owner"), CollaborationMode = Int (p, "collaborationMode", 0),
                    LastUpdated = Date (p, "lastUpdated") ?? LoadTime
                };
                if (!Users.ContainsKey (playlist.OwnerKey ?? "")) {
                    throw new InvalidDataException ("Playlist " + playlist.Key + ": unknown owner " + playlist.OwnerKey);
                }
                playlist.TrackKeys.AddRange (Strings (p, "tracks").Where (Tracks.ContainsKey));
                foreach (var c in Strings (p, "collaborators")) {
                    playlist.Collaborators.Add (c);
                }
                Playlists[playlist.Key] = playlist;
                PlaylistOrder.Add (playlist.Key);
                Users[playlist.OwnerKey].PlaylistOrder.Add (playlist.Key);
                next_playlist_number = Math.Max (next_playlist_number, KeyNumber (playlist.Key));
            }

            // per-user lists that refer to other objects, and the activity they imply
            foreach (var u in Array (root, "users")) {
                var user = Users[Str (u, "key")];
                AddUpdate (new Update { Type = Update.UserJoined, OwnerKey = user.Key, Date = user.Joined });

                foreach (var f in Strings (u, "following").Where (Users.ContainsKey)) {
                    user.Following.Add (f);
                }

                var added = user.Joined.AddDays (1);
                foreach (var key in Strings (u, "collection").Where (k => Tracks.ContainsKey (k) || Playlists.ContainsKey (k))) {
                    user.Collection[key] = new CollectionEntry { Added = added };
                    if (Playlists.ContainsKey (key) && Playlists[key].OwnerKey != user.Key) {
                        user.PlaylistOrder.Add (key);
                    }
                }
                var album_keys = Strings (u, "collection").Where (Tracks.ContainsKey).Select (k => Tracks[k].AlbumKey).Distinct ().ToList ();
                if (album_keys.Count > 0) {
                    var update = new Update { Type = Update.AddTrackToLibrary, OwnerKey = user.Key, Date = added };
                    update.AlbumKeys.AddRange (album_keys);
                    AddUpdate (update);
                }

                var time = LoadTime;
                foreach (var key in Strings (u, "history").Where (Tracks.ContainsKey)) {
                    time = time.AddHours (-1);
                    user.History.Add (new PlayRecord { TrackKey = key, SourceKey = Tracks[key].AlbumKey, Time = time });
                }

                user.Queue.AddRange (Strings (u, "queue").Where (k => ObjectExists (k)));

                // reviews: {item, comment (may be left out)}, each one day after the previous, from the joining day
                var reviewed = user.Joined;
                foreach (var r in Array (u, "reviews")) {
                    var item = Str (r, "item");
                    if (!ObjectExists (item) || Update.CommentedTypes.IndexOf (item[0]) < 0) {
                        throw new InvalidDataException ("User " + user.Key + ": cannot review " + item);
                    }
                    reviewed = reviewed.AddDays (1);
                    AddUpdate (new Update { Type = 4 + Update.CommentedTypes.IndexOf (item[0]), OwnerKey = user.Key,
                        ItemKey = item, Comment = Str (r, "comment"), Date = reviewed });
                }
            }

            foreach (var p in Playlists.Values) {
                foreach (var c in p.Collaborators.Where (Users.ContainsKey)) {
                    if (!Users[c].PlaylistOrder.Contains (p.Key)) {
                        Users[c].PlaylistOrder.Add (p.Key);
                    }
                }
            }
            Updates.Sort ((a, b) => a.Date.CompareTo (b.Date));
            long id = 1;
            foreach (var update in Updates) {
                update.Id = id++;
            }
            next_update_id = id;
        }

        static IEnumerable<JsonElement> Array (JsonElement e, string name)
        {
            JsonElement a;
            if (e.TryGetProperty (name, out a) && a.ValueKind == JsonValueKind.Array) {
                return a.EnumerateArray ().ToList ();
            }
            return new JsonElement [0];
        }

        static List<string> Strings (JsonElement e, string name)
        {
            return Array (e, name).Where (x => x.ValueKind == JsonValueKind.String).Select (x => x.GetString ()).ToList ();
        }

        static string Str (JsonElement e, string name)
        {
            JsonElement v;
            return e.TryGetProperty (name, out v) && v.ValueKind == JsonValueKind.String ? v.GetString () : null;
        }

        static string Key (JsonElement e, string prefix)
        {
            var key = Str (e, "key");
            if (key == null || !key.StartsWith (prefix) || KeyNumber (key) < 0 ||
                !key.Substring (prefix.Length).All (Char.IsDigit)) {
                throw new InvalidDataException ("Bad key '" + key + "': expected " + prefix + "<number>");
            }
            return key;
        }

        static int Int (JsonElement e, string name, int fallback)
        {
            JsonElement v;
            int i;
            return e.TryGetProperty (name, out v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32 (out i) ? i : fallback;
        }

        static bool Bool (JsonElement e, string name, bool fallback)
        {
            JsonElement v;
            if (e.TryGetProperty (name, out v)) {
                if (v.ValueKind == JsonValueKind.True) {
                    return true;
                }
                if (v.ValueKind == JsonValueKind.False) {
                    return false;
                }
            }
            return fallback;
        }

        static DateTime? Date (JsonElement e, string name)
        {
            DateTime date;
            var text = Str (e, name);
            if (text != null && DateTime.TryParse (text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date)) {
                return date;
            }
            return null;
        }

        #endregion

        #region Lookups and changes

        // The number after the type code of a key ("t12" -> 12), -1 if none
        public static int KeyNumber (string key)
        {
            int i = 0;
            while (i < key.Length && Char.IsLetter (key[i])) {
                i++;
            }
            int n;
            return i < key.Length && Int32.TryParse (key.Substring (i), NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : -1;
        }

        public bool ObjectExists (string key)
        {
            return key != null && (Tracks.ContainsKey (key) || Albums.ContainsKey (key) || Artists.ContainsKey (key) ||
                Playlists.ContainsKey (key) || Users.ContainsKey (key));
        }

        public User FindUserByEmail (string email)
        {
            if (String.IsNullOrEmpty (email)) {
                return null;
            }
            return Users.Values.FirstOrDefault (u => String.Equals (u.Email, email.Trim (), StringComparison.OrdinalIgnoreCase));
        }

        public User FindUserByUsername (string username)
        {
            if (String.IsNullOrEmpty (username)) {
                return null;
            }
            return Users.Values.FirstOrDefault (u => String.Equals (u.Username, username.Trim (), StringComparison.OrdinalIgnoreCase));
        }

        public OAuth1App FindOAuth1App (string consumerKey)
        {
            return OAuth1Apps.FirstOrDefault (a => a.ConsumerKey == consumerKey);
        }

        public void AddUpdate (Update update)
        {
            update.Id = next_update_id++;
            Updates.Add (update);
        }

        public Playlist NewPlaylist (string ownerKey)
        {
            var playlist = new Playlist { Key = "p" + (++next_playlist_number), OwnerKey = ownerKey, LastUpdated = DateTime.UtcNow };
            Playlists[playlist.Key] = playlist;
            PlaylistOrder.Add (playlist.Key);
            return playlist;
        }

        public User NewUser ()
        {
            var user = new User { Key = "s" + (++next_user_number), Joined = DateTime.UtcNow };
            Users[user.Key] = user;
            UserOrder.Add (user.Key);
            return user;
        }

        // Play count of a track: the catalogue's figure plus the plays in every user's history
        public long PlayCount (Track track)
        {
            return track.BasePlayCount + Users.Values.Sum (u => u.History.Count (h => h.TrackKey == track.Key));
        }

        public long PlayCount (Album album)
        {
            return album.TrackKeys.Sum (k => PlayCount (Tracks[k]));
        }

        public long PlayCount (Artist artist)
        {
            return artist.BasePlayCount + Tracks.Values.Where (t => t.ArtistKey == artist.Key)
                .Sum (t => Users.Values.Sum (u => u.History.Count (h => h.TrackKey == t.Key)));
        }

        public long PlayCount (Playlist playlist)
        {
            return Users.Values.Sum (u => u.History.Count (h => h.SourceKey == playlist.Key));
        }

        public IEnumerable<Track> TracksOfArtist (string artistKey)
        {
            return TrackOrder.Select (k => Tracks[k]).Where (t => t.ArtistKey == artistKey);
        }

        public IEnumerable<Album> AlbumsOfArtist (string artistKey)
        {
            return AlbumOrder.Select (k => Albums[k]).Where (a => a.ArtistKey == artistKey);
        }

        // Albums on which an artist appears without being the album artist
        public IEnumerable<Album> AlbumsFeaturingArtist (string artistKey)
        {
            return AlbumOrder.Select (k => Albums[k])
                .Where (a => a.ArtistKey != artistKey && a.TrackKeys.Any (t => Tracks[t].ArtistKey == artistKey));
        }

        #endregion
    }
}
