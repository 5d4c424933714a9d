// Replacement of the Selbevio music service's servers, written from the client's calls (src/): not the
// service's code. This file: the API method table, the request parameters, errors, paging, and the JSON of
// each kind of object, with the field names and JSON types the client's models read (Track, Album, Artist,
// Playlist, Radio, User, AlbumFromCollection, ArtistFromCollection).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace Selbevio.Server
{
    // An answer {"status":"error","message":...} (HTTP 200)
    class ApiError : Exception
    {
        public ApiError (string message) : base (message)
        {
        }
    }

    class ApiRequest
    {
        public string Method;
        public Dictionary<string, string> Params = new Dictionary<string, string> ();
        public User User;          // null for a client (application) token
        public string ClientId;    // the OAuth 2 client or OAuth 1 consumer
        public string BaseUrl;     // "http://host:port" as the client addressed this server

        public string Str (string name)
        {
            string value;
            return Params.TryGetValue (name, out value) && !String.IsNullOrEmpty (value) ? value : null;
        }

        public string Required (string name)
        {
            var value = Str (name);
            if (value == null) {
                throw new ApiError ("Missing parameter: " + name);
            }
            return value;
        }

        public int Int (string name, int fallback)
        {
            long value = Long (name, fallback);
            if (value < Int32.MinValue || value > Int32.MaxValue) {
                throw new ApiError ("Parameter " + name + " must be a number");
            }
            return (int)value;
        }

        public long Long (string name, long fallback)
        {
            long value;
            var text = Str (name);
            if (text == null) {
                return fallback;
            }
            if (!Int64.TryParse (text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) {
                throw new ApiError ("Parameter " + name + " must be a number");
            }
            return value;
        }

        // true/false in any case (C# sends "True"), also 1/0 and yes/no
        public bool Bool (string name, bool fallback)
        {
            var text = Str (name);
            if (text == null) {
                return fallback;
            }
            switch (text.Trim ().ToLowerInvariant ()) {
            case "true": case "1": case "yes": case "on":
                return true;
            case "false": case "0": case "no": case "off":
                return false;
            }
            throw new ApiError ("Parameter " + name + " must be true or false");
        }

        // A comma-separated list
        public List<string> List (string name)
        {
            var text = Str (name);
            if (text == null) {
                return new List<string> ();
            }
            return text.Split (',').Select (s => s.Trim ()).Where (s => s.Length > 0).ToList ();
        }
    }

    partial class Api
    {
        class Entry
        {
            public Func<ApiRequest, JsonNode> Run;
            public bool NeedsUser;
        }

        readonly MusicServer server;
        readonly Catalogue data;
        readonly Dictionary<string, Entry> methods = new Dictionary<string, Entry> ();
        readonly Random random = new Random (20120101);

        public Api (MusicServer server, Catalogue data)
        {
            this.server = server;
            this.data = data;
            RegisterCatalogMethods ();
            RegisterCollectionMethods ();
            RegisterPlaylistMethods ();
            RegisterSocialMethods ();
            RegisterPlaybackMethods ();
            RegisterAccountMethods ();
        }

        public object Lock {
            get { return data; }
        }

        public IEnumerable<string> MethodNames {
            get { return methods.Keys.OrderBy (k => k, StringComparer.Ordinal); }
        }

        void Add (string name, Func<ApiRequest, JsonNode> run, bool needsUser = true)
        {
            methods[name] = new Entry { Run = run, NeedsUser = needsUser };
        }

        public bool Exists (string method)
        {
            return method != null && methods.ContainsKey (method);
        }

        public bool NeedsUser (string method)
        {
            return methods[method].NeedsUser;
        }

        // The "result" of a call; throws ApiError for an error answer
        public JsonNode Invoke (ApiRequest request)
        {
            lock (data) {
                return methods[request.Method].Run (request);
            }
        }

        #region Helpers

        static readonly Regex collection_key = new Regex (@"^(al|rl)(\d+)_(\d+)$");
        static readonly Regex artist_station_key = new Regex (@"^(rr|tr)(\d+)$");
        static readonly Regex user_station_key = new Regex (@"^(c|h|e)(\d+)$");

        public static string Iso (DateTime date)
        {
            return date.ToUniversalTime ().ToString ("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        static long UnixMs (DateTime date)
        {
            return new DateTimeOffset (date.ToUniversalTime ()).ToUnixTimeMilliseconds ();
        }

        static string Slug (string name)
        {
            var builder = new StringBuilder ();
            foreach (char c in name ?? "") {
                if (Char.IsLetterOrDigit (c)) {
                    builder.Append (c);
                } else if (c == ' ' && builder.Length > 0 && builder[builder.Length - 1] != '_') {
                    builder.Append ('_');
                }
            }
            return builder.ToString ();
        }

        static JsonArray Array (IEnumerable<JsonNode> items)
        {
            var array = new JsonArray ();
            foreach (var item in items) {
                array.Add (item);
            }
            return array;
        }

        static JsonArray Strings (IEnumerable<string> items)
        {
            return Array (items.Select (s => (JsonNode)JsonValue.Create (s)));
        }

        static JsonObject Ok (string name, bool value)
        {
            return new JsonObject { [name] = value };
        }

        // start (0-based) and count of a list call
        static IEnumerable<T> Page<T> (IEnumerable<T> items, ApiRequest request, int defaultCount)
        {
            int start = Math.Max (0, request.Int ("start", 0));
            int count = request.Int ("count", defaultCount);
            if (count <= 0) {
                count = defaultCount;
            }
            return items.Skip (start).Take (count);
        }

        User UserParam (ApiRequest request, string name = "user")
        {
            var key = request.Str (name);
            if (key == null) {
                if (request.User == null) {
                    throw new ApiError ("Missing parameter: " + name);
                }
                return request.User;
            }
            User user;
            if (!data.Users.TryGetValue (key, out user)) {
                throw new ApiError ("Unknown user: " + key);
            }
            return user;
        }

        Track TrackParam (string key)
        {
            Track track;
            if (key == null || !data.Tracks.TryGetValue (key, out track)) {
                throw new ApiError ("Unknown track: " + key);
            }
            return track;
        }

        Playlist PlaylistParam (ApiRequest request)
        {
            Playlist playlist;
            var key = request.Required ("playlist");
            if (!data.Playlists.TryGetValue (key, out playlist)) {
                throw new ApiError ("Unknown playlist: " + key);
            }
            return playlist;
        }

        // An artist key, or the key of an artist in a collection (rl..)
        Artist ArtistParam (ApiRequest request, string name = "artist")
        {
            var key = request.Required (name);
            Artist artist;
            var match = collection_key.Match (key);
            if (match.Success && match.Groups[1].Value == "rl") {
                key = "r" + match.Groups[2].Value;
            }
            if (!data.Artists.TryGetValue (key, out artist)) {
                throw new ApiError ("Unknown artist: " + key);
            }
            return artist;
        }

        static string CollectionAlbumKey (Album album, User owner)
        {
            return "al" + Catalogue.KeyNumber (album.Key) + "_" + Catalogue.KeyNumber (owner.Key);
        }

        static string CollectionArtistKey (Artist artist, User owner)
        {
            return "rl" + Catalogue.KeyNumber (artist.Key) + "_" + Catalogue.KeyNumber (owner.Key);
        }

        // The track keys a key stands for (a track, the tracks of an album or playlist)
        List<string> ExpandToTracks (string key)
        {
            if (data.Tracks.ContainsKey (key)) {
                return new List<string> { key };
            }
            if (data.Albums.ContainsKey (key)) {
                return data.Albums[key].TrackKeys.ToList ();
            }
            if (data.Playlists.ContainsKey (key)) {
                return data.Playlists[key].TrackKeys.ToList ();
            }
            var match = collection_key.Match (key);
            if (match.Success && match.Groups[1].Value == "al") {
                Album album;
                User owner;
                if (data.Albums.TryGetValue ("a" + match.Groups[2].Value, out album) &&
                    data.Users.TryGetValue ("s" + match.Groups[3].Value, out owner)) {
                    return album.TrackKeys.Where (owner.Collection.ContainsKey).ToList ();
                }
            }
            throw new ApiError ("Unknown key: " + key);
        }

        #endregion

        #region Object JSON

        JsonObject TrackJson (Track track)
        {
            var album = data.Albums[track.AlbumKey];
            var artist = data.Artists[track.ArtistKey];
            var album_artist = data.Artists[album.ArtistKey];
            return new JsonObject {
                ["key"] = track.Key,
                ["type"] = "t",
                ["name"] = track.Name,
                ["artist"] = artist.Name,
                ["artistKey"] = artist.Key,
                ["album"] = album.Name,
                ["albumKey"] = album.Key,
                ["albumArtist"] = album_artist.Name,
                ["albumArtistKey"] = album_artist.Key,
                ["albumUrl"] = AlbumUrl (album),
                ["duration"] = track.Duration,
                ["trackNum"] = track.TrackNum,
                ["length"] = 1,
                ["canStream"] = track.CanStream,
                ["canSample"] = true,
                ["canTether"] = track.CanStream,
                ["canDownload"] = false,
                ["canDownloadAlbumOnly"] = false,
                ["isExplicit"] = track.IsExplicit,
                ["isClean"] = !track.IsExplicit,
                ["isOnCompilation"] = album.IsCompilation,
                ["price"] = "0.99",
                ["playCount"] = data.PlayCount (track),
                ["isrc"] = track.Isrc,
                ["url"] = AlbumUrl (album) + "track/" + Slug (track.Name) + "/",
                ["shortUrl"] = "/x/" + track.Key + "/",
                ["embedUrl"] = "/embed/" + track.Key + "/",
                ["icon"] = AlbumIcon (album),
                ["baseIcon"] = AlbumIcon (album),
            };
        }

        static string AlbumIcon (Album album)
        {
            return "/album/" + album.Key + "/square-200.jpg";
        }

        string AlbumUrl (Album album)
        {
            return "/artist/" + Slug (data.Artists[album.ArtistKey].Name) + "/album/" + Slug (album.Name) + "/";
        }

        JsonObject AlbumJson (Album album, bool withTracks, IList<string> trackKeys = null)
        {
            var artist = data.Artists[album.ArtistKey];
            var keys = trackKeys ?? album.TrackKeys;
            var tracks = keys.Select (k => data.Tracks[k]).ToList ();
            var json = new JsonObject {
                ["key"] = album.Key,
                ["type"] = "a",
                ["name"] = album.Name,
                ["artist"] = artist.Name,
                ["artistKey"] = artist.Key,
                ["releaseDate"] = Iso (album.ReleaseDate),
                ["displayDate"] = album.ReleaseDate.ToString ("MMM d, yyyy", CultureInfo.InvariantCulture),
                ["isCompilation"] = album.IsCompilation,
                ["length"] = tracks.Count,
                ["duration"] = tracks.Sum (t => t.Duration),
                ["trackKeys"] = Strings (keys),
                ["canStream"] = tracks.Any (t => t.CanStream),
                ["canSample"] = true,
                ["canTether"] = tracks.Any (t => t.CanStream),
                ["isExplicit"] = tracks.Any (t => t.IsExplicit),
                ["isClean"] = !tracks.Any (t => t.IsExplicit),
                ["price"] = "9.99",
                ["playCount"] = data.PlayCount (album),
                ["upc"] = album.Upc,
                ["label"] = album.LabelKey != null && data.Labels.ContainsKey (album.LabelKey) ? data.Labels[album.LabelKey].Name : null,
                ["url"] = AlbumUrl (album),
                ["shortUrl"] = "/x/" + album.Key + "/",
                ["embedUrl"] = "/embed/" + album.Key + "/",
                ["icon"] = AlbumIcon (album),
                ["baseIcon"] = AlbumIcon (album),
            };
            if (withTracks) {
                json["tracks"] = Array (tracks.Select (t => (JsonNode)TrackJson (t)));
            }
            return json;
        }

        JsonObject ArtistJson (Artist artist)
        {
            var tracks = data.TracksOfArtist (artist.Key).ToList ();
            return new JsonObject {
                ["key"] = artist.Key,
                ["type"] = "r",
                ["name"] = artist.Name,
                ["artistName"] = artist.Name,
                ["albumCount"] = data.AlbumsOfArtist (artist.Key).Count (),
                ["length"] = tracks.Count,
                ["duration"] = tracks.Sum (t => t.Duration),
                ["hasRadio"] = true,
                ["radioKey"] = "rr" + Catalogue.KeyNumber (artist.Key),
                ["topSongsKey"] = "tr" + Catalogue.KeyNumber (artist.Key),
                ["canStream"] = tracks.Any (t => t.CanStream),
                ["canSample"] = true,
                ["playCount"] = data.PlayCount (artist),
                ["genre"] = artist.Genre,
                ["url"] = "/artist/" + Slug (artist.Name) + "/",
                ["shortUrl"] = "/x/" + artist.Key + "/",
                ["icon"] = "/artist/" + artist.Key + "/square-200.jpg",
                ["baseIcon"] = "/artist/" + artist.Key + "/square-200.jpg",
            };
        }

        JsonObject PlaylistJson (Playlist playlist, User viewer, bool withTracks)
        {
            var owner = data.Users[playlist.OwnerKey];
            var tracks = playlist.TrackKeys.Select (k => data.Tracks[k]).ToList ();
            var artists = tracks.Select (t => data.Artists[t.ArtistKey].Name).Distinct ().ToList ();
            var json = new JsonObject {
                ["key"] = playlist.Key,
                ["type"] = "p",
                ["name"] = playlist.Name,
                ["description"] = playlist.Description,
                ["owner"] = owner.DisplayName,
                ["ownerKey"] = owner.Key,
                ["ownerUrl"] = UserUrl (owner),
                ["ownerIcon"] = UserIcon (owner),
                ["lastUpdated"] = Iso (playlist.LastUpdated),
                ["allowCollaboration"] = viewer != null && MayCollaborate (playlist, viewer),
                ["collaborationMode"] = playlist.CollaborationMode,
                ["isCollaborating"] = viewer != null && playlist.Collaborators.Contains (viewer.Key),
                ["isSubscribed"] = viewer != null && viewer.Key != owner.Key && viewer.Collection.ContainsKey (playlist.Key),
                ["artistsTooltip"] = String.Join (", ", artists.Take (3)) + (artists.Count > 3 ? "..." : ""),
                ["length"] = tracks.Count,
                ["duration"] = tracks.Sum (t => t.Duration),
                ["trackKeys"] = Strings (playlist.TrackKeys),
                ["canStream"] = tracks.Any (t => t.CanStream),
                ["canSample"] = true,
                ["canTether"] = tracks.Any (t => t.CanStream),
                ["isExplicit"] = tracks.Any (t => t.IsExplicit),
                ["isClean"] = !tracks.Any (t => t.IsExplicit),
                ["playCount"] = data.PlayCount (playlist),
                ["url"] = UserUrl (owner) + "playlists/" + Catalogue.KeyNumber (playlist.Key) + "/" + Slug (playlist.Name) + "/",
                ["shortUrl"] = "/x/" + playlist.Key + "/",
                ["embedUrl"] = "/embed/" + playlist.Key + "/",
                ["icon"] = "/playlist/" + playlist.Key + "/square-200.jpg",
                ["baseIcon"] = "/playlist/" + playlist.Key + "/square-200.jpg",
            };
            if (withTracks) {
                json["tracks"] = Array (tracks.Select (t => (JsonNode)TrackJson (t)));
            }
            return json;
        }

        bool MayCollaborate (Playlist playlist, User user)
        {
            if (playlist.OwnerKey == user.Key) {
                return true;
            }
            switch (playlist.CollaborationMode) {
            case 1:
                return true;
            case 2:
                return data.Users[playlist.OwnerKey].Following.Contains (user.Key);
            default:
                return false;
            }
        }

        bool MayEdit (Playlist playlist, User user)
        {
            return playlist.OwnerKey == user.Key || (playlist.Collaborators.Contains (user.Key) && MayCollaborate (playlist, user));
        }

        static string UserUrl (User user)
        {
            return "/people/" + user.Username + "/";
        }

        static string UserIcon (User user)
        {
            return "/user/" + user.Key + "/square-100.jpg";
        }

        // A user as another sees them; self adds the account fields (e-mail, subscription details)
        JsonObject UserJson (User user, User viewer)
        {
            bool self = viewer != null && viewer.Key == user.Key;
            int number = Catalogue.KeyNumber (user.Key);
            var json = new JsonObject {
                ["key"] = user.Key,
                ["type"] = "s",
                ["firstName"] = user.FirstName,
                ["lastName"] = user.LastName,
                ["displayName"] = user.DisplayName,
                ["username"] = user.Username,
                ["gender"] = user.Gender == "m" || user.Gender == "f" ? user.Gender : "",
                ["location"] = user.Location ?? "",
                ["url"] = UserUrl (user),
                ["icon"] = UserIcon (user),
                ["baseIcon"] = UserIcon (user),
                ["libraryVersion"] = user.CollectionVersion,
                ["followerCount"] = data.Users.Values.Count (u => u.Following.Contains (user.Key)),
                ["followingCount"] = user.Following.Count,
                ["trackCount"] = user.Collection.Keys.Count (data.Tracks.ContainsKey),
                ["playlistCount"] = data.Playlists.Values.Count (p => p.OwnerKey == user.Key),
                ["isSubscriber"] = user.ActualSubscriptionType != 0,
                ["subscriptionType"] = user.SubscriptionType,
                ["actualSubscriptionType"] = user.ActualSubscriptionType,
                ["heavyRotationKey"] = "h" + number,
                ["networkHeavyRotationKey"] = "e" + number,
                ["collectionKey"] = "c" + number,
                ["followsYou"] = viewer != null && !self && user.Following.Contains (viewer.Key),
                ["canUnfollow"] = viewer != null && !self && viewer.Following.Contains (user.Key),
            };
            if (self) {
                json["email"] = user.Email;
                json["canGetMobileTrial"] = user.CanGetMobileTrial;
                if (user.CanGetMobileTrial) {
                    json["startTrialMessage"] = "Try Selbevio Unlimited on your phone free for 14 days.";
                }
                if (user.TrialEndDate.HasValue) {
                    json["trialEndDate"] = Iso (user.TrialEndDate.Value);
                }
                // What the client's upsell shows to an unpaid user with no trial to run or start
                if (user.ActualSubscriptionType == 0 && !user.IsInTrial && !user.CanGetMobileTrial) {
                    json["trialDoneMessage"] = user.TrialEndDate.HasValue
                        ? "Your free trial has ended. Subscribe to keep listening on your phone."
                        : "Subscribe to Selbevio Unlimited to listen on your phone.";
                }
                if (user.CompEndDate.HasValue) {
                    json["compEndDate"] = Iso (user.CompEndDate.Value);
                }
            } else {
                json["canGetMobileTrial"] = false;
            }
            return json;
        }

        // An album as it is in a user's collection (the tracks of it there)
        JsonObject CollectionAlbumJson (Album album, User owner, bool withTracks)
        {
            var keys = album.TrackKeys.Where (owner.Collection.ContainsKey).ToList ();
            var json = AlbumJson (album, withTracks, keys);
            json["key"] = CollectionAlbumKey (album, owner);
            json["type"] = "al";
            json["albumKey"] = album.Key;
            json["artistKey"] = CollectionArtistKey (data.Artists[album.ArtistKey], owner); // the artist in the collection
            json["userKey"] = owner.Key;
            return json;
        }

        JsonObject CollectionArtistJson (Artist artist, User owner)
        {
            var tracks = CollectionTracks (owner).Where (t => data.Albums[t.AlbumKey].ArtistKey == artist.Key).ToList ();
            var json = ArtistJson (artist);
            json["key"] = CollectionArtistKey (artist, owner);
            json["type"] = "rl";
            json["artistKey"] = artist.Key;
            json["userKey"] = owner.Key;
            json["albumCount"] = tracks.Select (t => t.AlbumKey).Distinct ().Count ();
            json["length"] = tracks.Count;
            json["duration"] = tracks.Sum (t => t.Duration);
            json["trackKeys"] = Strings (tracks.Select (t => t.Key));
            return json;
        }

        // The JSON of any key the server knows (null if none); withTracks adds "tracks" to sources
        JsonObject ObjectJson (string key, User viewer, bool withTracks)
        {
            if (key == null) {
                return null;
            }
            if (data.Tracks.ContainsKey (key)) {
                return TrackJson (data.Tracks[key]);
            }
            if (data.Albums.ContainsKey (key)) {
                return AlbumJson (data.Albums[key], withTracks);
            }
            if (data.Artists.ContainsKey (key)) {
                return ArtistJson (data.Artists[key]);
            }
            if (data.Playlists.ContainsKey (key)) {
                return PlaylistJson (data.Playlists[key], viewer, withTracks);
            }
            if (data.Users.ContainsKey (key)) {
                return UserJson (data.Users[key], viewer);
            }
            var match = collection_key.Match (key);
            if (match.Success) {
                User owner;
                if (!data.Users.TryGetValue ("s" + match.Groups[3].Value, out owner)) {
                    return null;
                }
                if (match.Groups[1].Value == "al") {
                    Album album;
                    return data.Albums.TryGetValue ("a" + match.Groups[2].Value, out album) ? CollectionAlbumJson (album, owner, withTracks) : null;
                }
                Artist artist;
                return data.Artists.TryGetValue ("r" + match.Groups[2].Value, out artist) ? CollectionArtistJson (artist, owner) : null;
            }
            if (artist_station_key.IsMatch (key) || user_station_key.IsMatch (key)) {
                try {
                    return StationJson (key, 25, withTracks);
                } catch (ApiError) {
                    return null; // a station of an unknown artist or user
                }
            }
            return null;
        }

        #endregion
    }
}
