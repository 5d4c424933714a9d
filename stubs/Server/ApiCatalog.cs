// Replacement of the Selbevio music service's servers, written from the client's calls (src/): not the
// service's code. This file: catalogue methods (get, search, charts, new releases, heavy rotation,
// artist albums / tracks, stations, recommendations), each computed from the data and the request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Selbevio.Server
{
    partial class Api
    {
        void RegisterCatalogMethods ()
        {
            Add ("get", Get, false);
            Add ("search", Search, false);
            Add ("splitSearch", SplitSearch, false);
            Add ("getTopCharts", GetTopCharts, false);
            Add ("getNewReleases", GetNewReleases, false);
            Add ("getHeavyRotation", GetHeavyRotation);
            Add ("getAlbumsForArtist", GetAlbumsForArtist, false);
            Add ("getTracksForArtist", GetTracksForArtist, false);
            Add ("generateStation", GenerateStation);
            Add ("getRecommendationsForUser", GetRecommendationsForUser);
        }

        static bool WantsTracks (ApiRequest request)
        {
            return request.List ("extras").Contains ("tracks");
        }

        // {"<key>": {object}, ...} for every key known; unknown keys are left out
        JsonNode Get (ApiRequest request)
        {
            var keys = request.List ("keys");
            if (keys.Count == 0) {
                throw new ApiError ("Missing parameter: keys");
            }
            bool with_tracks = WantsTracks (request);
            var result = new JsonObject ();
            foreach (var key in keys.Distinct ()) {
                var json = ObjectJson (key, request.User, with_tracks);
                if (json != null) {
                    result[key] = json;
                }
            }
            return result;
        }

        #region Search

        class Hit
        {
            public string Key, Type, Name;
            public int Score;
            public long Plays;
        }

        static string Normalize (string text)
        {
            var builder = new StringBuilder ();
            foreach (char c in (text ?? "").Normalize (NormalizationForm.FormD)) {
                if (CharUnicodeInfo.GetUnicodeCategory (c) != UnicodeCategory.NonSpacingMark) {
                    builder.Append (Char.IsLetterOrDigit (c) ? Char.ToLowerInvariant (c) : ' ');
                }
            }
            return String.Join (" ", builder.ToString ().Split (new [] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        static string [] Words (string text)
        {
            return Normalize (text).Split (new [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // Type codes a "types" list asks for ("Artist", "tracks", "r"...); all when empty
        static HashSet<string> SearchTypes (IEnumerable<string> names)
        {
            var types = new HashSet<string> ();
            foreach (var name in names) {
                switch (name.Trim ().ToLowerInvariant ()) {
                case "artist": case "artists": case "r":
                    types.Add ("r"); break;
                case "album": case "albums": case "a":
                    types.Add ("a"); break;
                case "track": case "tracks": case "song": case "songs": case "t":
                    types.Add ("t"); break;
                case "playlist": case "playlists": case "p":
                    types.Add ("p"); break;
                case "user": case "users": case "people": case "s":
                    types.Add ("s"); break;
                default:
                    throw new ApiError ("Unknown search type: " + name);
                }
            }
            if (types.Count == 0) {
                types.UnionWith (new [] { "r", "a", "t", "p", "s" });
            }
            return types;
        }

        // Every word of the query must start a word of the name (2 points) or of the related text
        // (1 point); with orMode one matching word is enough. Whole-name matches score more.
        static int Score (string [] query, string name, string related, bool orMode)
        {
            var name_words = Words (name);
            var related_words = Words (related);
            int score = 0, matched = 0;
            foreach (var word in query) {
                if (name_words.Any (w => w.StartsWith (word, StringComparison.Ordinal))) {
                    score += 2;
                    matched++;
                } else if (related_words.Any (w => w.StartsWith (word, StringComparison.Ordinal))) {
                    score += 1;
                    matched++;
                }
            }
            if (matched == 0 || (!orMode && matched < query.Length)) {
                return 0;
            }
            var whole_name = Normalize (name);
            var whole_query = String.Join (" ", query);
            if (whole_name == whole_query) {
                score += 10;
            } else if (whole_name.StartsWith (whole_query, StringComparison.Ordinal)) {
                score += 4;
            }
            return score;
        }

        List<Hit> FindHits (string query, HashSet<string> types, bool orMode)
        {
            var words = Words (query);
            var hits = new List<Hit> ();
            if (words.Length == 0) {
                return hits;
            }
            Action<string, string, string, string, long> consider = (key, type, name, related, plays) => {
                if (!types.Contains (type)) {
                    return;
                }
                int score = Score (words, name, related, orMode);
                if (score > 0) {
                    hits.Add (new Hit { Key = key, Type = type, Name = name, Score = score, Plays = plays });
                }
            };
            foreach (var artist in data.ArtistOrder.Select (k => data.Artists[k])) {
                consider (artist.Key, "r", artist.Name, artist.Genre, data.PlayCount (artist));
            }
            foreach (var album in data.AlbumOrder.Select (k => data.Albums[k])) {
                consider (album.Key, "a", album.Name, data.Artists[album.ArtistKey].Name, data.PlayCount (album));
            }
            foreach (var track in data.TrackOrder.Select (k => data.Tracks[k])) {
                consider (track.Key, "t", track.Name, data.Artists[track.ArtistKey].Name + " " + data.Albums[track.AlbumKey].Name,
                    data.PlayCount (track));
            }
            foreach (var playlist in data.PlaylistOrder.Select (k => data.Playlists[k])) {
                consider (playlist.Key, "p", playlist.Name, data.Users[playlist.OwnerKey].DisplayName + " " + playlist.Description,
                    data.PlayCount (playlist));
            }
            foreach (var user in data.UserOrder.Select (k => data.Users[k])) {
                consider (user.Key, "s", user.DisplayName + " " + user.Username, user.Location,
                    data.Users.Values.Count (u => u.Following.Contains (user.Key)));
            }
            return hits.OrderByDescending (h => h.Score).ThenByDescending (h => h.Plays)
                .ThenBy (h => h.Name, StringComparer.OrdinalIgnoreCase).ToList ();
        }

        // All words first; when nothing matches, any word (unless never_or)
        List<Hit> SearchHits (ApiRequest request, HashSet<string> types)
        {
            var query = request.Required ("query");
            var hits = FindHits (query, types, false);
            if (hits.Count == 0 && !request.Bool ("never_or", false)) {
                hits = FindHits (query, types, true);
            }
            return hits;
        }

        JsonNode Search (ApiRequest request)
        {
            var hits = SearchHits (request, SearchTypes (request.List ("types")));
            var results = Page (hits, request, 10).Select (h => (JsonNode)ObjectJson (h.Key, request.User, WantsTracks (request)));
            return new JsonObject {
                ["results"] = Array (results),
                ["number_results"] = hits.Count,
                ["person_count"] = hits.Count (h => h.Type == "s"),
                ["track_count"] = hits.Count (h => h.Type == "t"),
                ["album_count"] = hits.Count (h => h.Type == "a"),
                ["artist_count"] = hits.Count (h => h.Type == "r"),
                ["playlist_count"] = hits.Count (h => h.Type == "p"),
            };
        }

        const int SPLIT_SEARCH_GROUP_SIZE = 5;

        JsonNode SplitSearch (ApiRequest request)
        {
            var hits = SearchHits (request, SearchTypes (new string [0]));
            var result = new JsonObject ();
            if (hits.Count > 0) {
                result["top"] = ObjectJson (hits[0].Key, request.User, false);
            }
            var groups = new [] { new [] { "r", "artists", "artist_count" }, new [] { "a", "albums", "album_count" },
                new [] { "t", "tracks", "track_count" }, new [] { "p", "playlists", "playlist_count" },
                new [] { "s", "users", "user_count" } };
            foreach (var group in groups) {
                var of_type = hits.Where (h => h.Type == group[0]).ToList ();
                result[group[1]] = Array (of_type.Take (SPLIT_SEARCH_GROUP_SIZE)
                    .Select (h => (JsonNode)ObjectJson (h.Key, request.User, false)));
                result[group[2]] = of_type.Count;
            }
            return result;
        }

        #endregion

        #region Charts, releases, rotation

        // type Artist / Album / Track / Playlist, ranked by play count
        JsonNode GetTopCharts (ApiRequest request)
        {
            var type = SearchTypes (new [] { request.Required ("type") });
            if (type.Count != 1 || type.Contains ("s")) {
                throw new ApiError ("Unknown chart type: " + request.Str ("type"));
            }
            IEnumerable<KeyValuePair<string, long>> ranked;
            switch (type.First ()) {
            case "r":
                ranked = data.ArtistOrder.Select (k => new KeyValuePair<string, long> (k, data.PlayCount (data.Artists[k])));
                break;
            case "a":
                ranked = data.AlbumOrder.Select (k => new KeyValuePair<string, long> (k, data.PlayCount (data.Albums[k])));
                break;
            case "t":
                ranked = data.TrackOrder.Select (k => new KeyValuePair<string, long> (k, data.PlayCount (data.Tracks[k])));
                break;
            default:
                // playlists: plays from the playlist, then how many collections hold it
                ranked = data.PlaylistOrder.Select (k => new KeyValuePair<string, long> (k,
                    data.PlayCount (data.Playlists[k]) * 1000 + data.Users.Values.Count (u => u.Collection.ContainsKey (k))));
                break;
            }
            var list = ranked.OrderByDescending (p => p.Value).Select (p => p.Key).ToList ();
            return Array (Page (list, request, 20).Select (k => (JsonNode)ObjectJson (k, request.User, false)));
        }

        // time: thisweek (last 7 days), lastweek (7-14 days ago), twoweeks (14-21 days ago); none: last 21 days
        JsonNode GetNewReleases (ApiRequest request)
        {
            var today = DateTime.UtcNow.Date;
            int from_days, to_days;
            switch ((request.Str ("time") ?? "").ToLowerInvariant ()) {
            case "thisweek": from_days = 0; to_days = 7; break;
            case "lastweek": from_days = 7; to_days = 14; break;
            case "twoweeks": from_days = 14; to_days = 21; break;
            case "": from_days = 0; to_days = 21; break;
            default: throw new ApiError ("Unknown time: " + request.Str ("time"));
            }
            var albums = data.AlbumOrder.Select (k => data.Albums[k]).Where (a => {
                double age = (today - a.ReleaseDate.Date).TotalDays;
                return age >= from_days && age < to_days;
            }).OrderByDescending (a => a.ReleaseDate).ThenBy (a => a.Name);
            return Array (Page (albums, request, 20).Select (a => (JsonNode)AlbumJson (a, WantsTracks (request))));
        }

        // The albums (type=albums, default) or artists (type=artists) most played by a user, by the users they
        // follow (friends=true), or by everybody (no user); limit caps the ranking before paging.
        JsonNode GetHeavyRotation (ApiRequest request)
        {
            IEnumerable<User> listeners;
            var user_key = request.Str ("user");
            if (request.Bool ("friends", false)) {
                var who = UserParam (request);
                listeners = who.Following.Select (k => data.Users[k]);
            } else if (user_key != null) {
                listeners = new [] { UserParam (request) };
            } else {
                listeners = data.Users.Values;
            }
            var plays = listeners.SelectMany (u => u.History).Select (h => data.Tracks[h.TrackKey]).ToList ();
            bool artists = (request.Str ("type") ?? "albums").StartsWith ("artist", StringComparison.OrdinalIgnoreCase);
            var ranked = plays.GroupBy (t => artists ? t.ArtistKey : t.AlbumKey)
                .OrderByDescending (g => g.Count ()).ThenBy (g => g.Key, StringComparer.Ordinal).Select (g => g.Key).ToList ();
            int limit = request.Int ("limit", 0);
            if (limit > 0) {
                ranked = ranked.Take (limit).ToList ();
            }
            return Array (Page (ranked, request, 20).Select (k => {
                var json = ObjectJson (k, request.User, false);
                json["hits"] = plays.Count (t => (artists ? t.ArtistKey : t.AlbumKey) == k);
                return (JsonNode)json;
            }));
        }

        #endregion

        #region Artists

        IEnumerable<T> SortSources<T> (IEnumerable<T> items, string sort, Func<T, string> name, Func<T, DateTime> date, Func<T, long> plays)
        {
            switch ((sort ?? "releaseDate").ToLowerInvariant ()) {
            case "name":
                return items.OrderBy (name, StringComparer.OrdinalIgnoreCase);
            case "releasedate":
                return items.OrderByDescending (date).ThenBy (name, StringComparer.OrdinalIgnoreCase);
            case "playcount":
                return items.OrderByDescending (plays).ThenBy (name, StringComparer.OrdinalIgnoreCase);
            default:
                throw new ApiError ("Unknown sort: " + sort);
            }
        }

        static bool MatchesQuery (string name, string query)
        {
            return query == null || Normalize (name).Contains (Normalize (query));
        }

        JsonNode GetAlbumsForArtist (ApiRequest request)
        {
            var artist = ArtistParam (request);
            var albums = data.AlbumsOfArtist (artist.Key);
            if (request.Bool ("featuring", false)) {
                albums = albums.Concat (data.AlbumsFeaturingArtist (artist.Key));
            }
            var query = request.Str ("query");
            albums = SortSources (albums.Where (a => MatchesQuery (a.Name, query)), request.Str ("sort"),
                a => a.Name, a => a.ReleaseDate, a => data.PlayCount (a));
            return Array (Page (albums, request, 20).Select (a => (JsonNode)AlbumJson (a, WantsTracks (request))));
        }

        // The artist's tracks on their own albums; appears_on=true adds their tracks on others' albums
        JsonNode GetTracksForArtist (ApiRequest request)
        {
            var artist = ArtistParam (request);
            bool appears_on = request.Bool ("appears_on", false);
            var tracks = data.TrackOrder.Select (k => data.Tracks[k]).Where (t =>
                t.ArtistKey == artist.Key && (appears_on || data.Albums[t.AlbumKey].ArtistKey == artist.Key));
            var query = request.Str ("query");
            var sort = request.Str ("sort") ?? "playCount";
            tracks = SortSources (tracks.Where (t => MatchesQuery (t.Name, query)), sort,
                t => t.Name, t => data.Albums[t.AlbumKey].ReleaseDate, t => data.PlayCount (t));
            return Array (Page (tracks, request, 20).Select (t => (JsonNode)TrackJson (t)));
        }

        #endregion

        #region Stations

        // Artists near an artist: its similar list, then the same genre
        IEnumerable<string> RelatedArtists (Artist artist)
        {
            return artist.Similar.Where (data.Artists.ContainsKey)
                .Concat (data.ArtistOrder.Where (k => k != artist.Key && data.Artists[k].Genre == artist.Genre))
                .Distinct ().Where (k => k != artist.Key);
        }

        List<string> Shuffle (IEnumerable<string> keys)
        {
            var list = keys.ToList ();
            for (int i = list.Count - 1; i > 0; i--) {
                int j = random.Next (i + 1);
                var tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
            return list;
        }

        // The tracks of a station key: rr<n> artist radio, tr<n> artist top songs, c<n> a user's collection,
        // h<n> a user's heavy rotation, e<n> the heavy rotation of the people a user follows.
        // Stations only hold tracks that may be streamed.
        List<string> StationTracks (string key, int count, out string name, out string artistName, out bool reload)
        {
            var match = artist_station_key.Match (key);
            reload = true;
            artistName = null;
            if (match.Success) {
                Artist artist;
                if (!data.Artists.TryGetValue ("r" + match.Groups[2].Value, out artist)) {
                    throw new ApiError ("Unknown station: " + key);
                }
                artistName = artist.Name;
                if (match.Groups[1].Value == "tr") {
                    name = artist.Name + " Top Songs";
                    reload = false;
                    return data.TracksOfArtist (artist.Key).Where (t => t.CanStream)
                        .OrderByDescending (t => data.PlayCount (t)).Select (t => t.Key).Take (count).ToList ();
                }
                name = artist.Name + " Radio";
                // two of the artist's tracks, then one of a related artist, over and over
                var own = Shuffle (data.TracksOfArtist (artist.Key).Where (t => t.CanStream).Select (t => t.Key));
                var related = Shuffle (RelatedArtists (artist).SelectMany (a => data.TracksOfArtist (a))
                    .Where (t => t.CanStream).Select (t => t.Key));
                var result = new List<string> ();
                int o = 0, r = 0;
                while (result.Count < count && (o < own.Count || r < related.Count)) {
                    for (int i = 0; i < 2 && o < own.Count && result.Count < count; i++) {
                        result.Add (own[o++]);
                    }
                    if (r < related.Count && result.Count < count) {
                        result.Add (related[r++]);
                    }
                }
                return result;
            }

            match = user_station_key.Match (key);
            User user;
            if (!match.Success || !data.Users.TryGetValue ("s" + match.Groups[2].Value, out user)) {
                throw new ApiError ("Unknown station: " + key);
            }
            IEnumerable<string> tracks;
            switch (match.Groups[1].Value) {
            case "c":
                name = user.DisplayName + "'s Collection";
                tracks = Shuffle (user.Collection.Keys.SelectMany (k => data.Playlists.ContainsKey (k) ? data.Playlists[k].TrackKeys : new List<string> { k }));
                break;
            case "h":
                name = user.DisplayName + "'s Heavy Rotation";
                tracks = user.History.GroupBy (h => h.TrackKey).OrderByDescending (g => g.Count ()).Select (g => g.Key);
                break;
            default:
                name = user.DisplayName + "'s Network";
                tracks = user.Following.SelectMany (f => data.Users[f].History).GroupBy (h => h.TrackKey)
                    .OrderByDescending (g => g.Count ()).Select (g => g.Key);
                break;
            }
            return tracks.Distinct ().Where (k => data.Tracks[k].CanStream).Take (count).ToList ();
        }

        JsonObject StationJson (string key, int count, bool withTracks)
        {
            string name, artist_name;
            bool reload;
            var keys = StationTracks (key, count, out name, out artist_name, out reload);
            var tracks = keys.Select (k => data.Tracks[k]).ToList ();
            var type = artist_station_key.IsMatch (key) ? key.Substring (0, 2) : key.Substring (0, 1);
            var icon = tracks.Count > 0 ? AlbumIcon (data.Albums[tracks[0].AlbumKey]) : "/station/" + key + "/square-200.jpg";
            var json = new JsonObject {
                ["key"] = key,
                ["type"] = type,
                ["name"] = name,
                ["artistName"] = artist_name ?? name,
                ["reloadOnRepeat"] = reload,
                ["length"] = tracks.Count,
                ["duration"] = tracks.Sum (t => t.Duration),
                ["trackKeys"] = Strings (keys),
                ["canStream"] = tracks.Count > 0,
                ["canSample"] = true,
                ["canTether"] = tracks.Count > 0,
                ["icon"] = icon,
                ["baseIcon"] = icon,
            };
            if (withTracks) {
                json["tracks"] = Array (tracks.Select (t => (JsonNode)TrackJson (t)));
            }
            return json;
        }

        JsonNode GenerateStation (ApiRequest request)
        {
            int count = request.Int ("count", 25);
            if (count <= 0 || count > 500) {
                throw new ApiError ("Bad count");
            }
            return StationJson (request.Required ("station_key"), count, true);
        }

        #endregion

        #region Recommendations

        // Albums the user does not have, by artists related to those in the user's collection and history
        // (most listened first); "artist" is the artist each one is recommended for.
        JsonNode GetRecommendationsForUser (ApiRequest request)
        {
            var user = UserParam (request);
            int count = request.Int ("count", 10);
            var owned_albums = new HashSet<string> (user.Collection.Keys.Where (data.Tracks.ContainsKey).Select (k => data.Tracks[k].AlbumKey));

            var weights = new Dictionary<string, int> ();
            foreach (var track in user.Collection.Keys.Where (data.Tracks.ContainsKey).Select (k => data.Tracks[k])
                    .Concat (user.History.Select (h => data.Tracks[h.TrackKey]))) {
                int w;
                weights.TryGetValue (track.ArtistKey, out w);
                weights[track.ArtistKey] = w + 1;
            }
            var seeds = weights.OrderByDescending (p => p.Value).ThenBy (p => p.Key, StringComparer.Ordinal).Select (p => p.Key).ToList ();

            var picked = new List<KeyValuePair<string, string>> (); // album, because of artist
            var seen = new HashSet<string> (owned_albums);
            foreach (var seed in seeds) {
                foreach (var related in RelatedArtists (data.Artists[seed]).Concat (new [] { seed })) {
                    foreach (var album in data.AlbumsOfArtist (related).OrderByDescending (a => a.ReleaseDate)) {
                        if (seen.Add (album.Key)) {
                            picked.Add (new KeyValuePair<string, string> (album.Key, seed));
                        }
                    }
                }
            }
            // then the most played albums nobody recommended yet
            foreach (var album in data.AlbumOrder.Select (k => data.Albums[k]).OrderByDescending (a => data.PlayCount (a))) {
                if (seen.Add (album.Key)) {
                    picked.Add (new KeyValuePair<string, string> (album.Key, null));
                }
            }

            return Array (picked.Take (count).Select (p => {
                var entry = new JsonObject { ["album"] = AlbumJson (data.Albums[p.Key], false) };
                if (p.Value != null) {
                    entry["artist"] = ArtistJson (data.Artists[p.Value]);
                }
                return (JsonNode)entry;
            }));
        }

        #endregion
    }
}
