// Replacement of the Selbevio music service's servers, written from the client's calls (src/): not the
// service's code. This file: the user's collection (keys and version, add / remove, offline flags, the
// offline "sync" check, listings by artist / album). A collection holds track and playlist keys;
// artists and albums in it are shown as "rl<artist>_<user>" / "al<album>_<user>" objects (album artist).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Selbevio.Server
{
    partial class Api
    {
        void RegisterCollectionMethods ()
        {
            Add ("getKeysInCollection", GetKeysInCollection);
            Add ("addToCollection", AddToCollection);
            Add ("removeFromCollection", RemoveFromCollection);
            Add ("setAvailableOffline", SetAvailableOffline);
            Add ("sync", Sync);
            Add ("getArtistsInCollection", GetArtistsInCollection);
            Add ("getAlbumsForArtistInCollection", GetAlbumsForArtistInCollection);
        }

        IEnumerable<Track> CollectionTracks (User owner)
        {
            return owner.Collection.OrderBy (p => p.Value.Added).ThenBy (p => p.Key, StringComparer.Ordinal)
                .Select (p => p.Key).Where (data.Tracks.ContainsKey).Select (k => data.Tracks[k]);
        }

        static long NowMs ()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds ();
        }

        // {version, online: [keys], offline: [keys]}; the version grows with every change
        JsonNode GetKeysInCollection (ApiRequest request)
        {
            var user = request.User;
            var keys = user.Collection.OrderBy (p => p.Value.Added).ThenBy (p => p.Key, StringComparer.Ordinal).ToList ();
            return new JsonObject {
                ["version"] = user.CollectionVersion,
                ["online"] = Strings (keys.Where (p => !p.Value.Offline).Select (p => p.Key)),
                ["offline"] = Strings (keys.Where (p => p.Value.Offline).Select (p => p.Key)),
            };
        }

        // Track and playlist keys (album keys stand for their tracks)
        List<string> CollectionKeysParam (ApiRequest request)
        {
            var keys = request.List ("keys");
            if (keys.Count == 0) {
                throw new ApiError ("Missing parameter: keys");
            }
            var result = new List<string> ();
            foreach (var key in keys) {
                if (data.Playlists.ContainsKey (key)) {
                    result.Add (key);
                } else {
                    result.AddRange (ExpandToTracks (key));
                }
            }
            return result.Distinct ().ToList ();
        }

        JsonNode AddToCollection (ApiRequest request)
        {
            var user = request.User;
            var now = DateTime.UtcNow;
            var added = new List<string> ();
            foreach (var key in CollectionKeysParam (request)) {
                if (user.Collection.ContainsKey (key)) {
                    continue;
                }
                user.Collection[key] = new CollectionEntry { Added = now };
                added.Add (key);
                if (data.Playlists.ContainsKey (key) && !user.PlaylistOrder.Contains (key)) {
                    user.PlaylistOrder.Add (key);
                }
            }
            if (added.Count > 0) {
                user.CollectionVersion++;
                var albums = added.Where (data.Tracks.ContainsKey).Select (k => data.Tracks[k].AlbumKey).Distinct ().ToList ();
                if (albums.Count > 0) {
                    var update = new Update { Type = Update.AddTrackToLibrary, OwnerKey = user.Key, Date = now };
                    update.AlbumKeys.AddRange (albums);
                    data.AddUpdate (update);
                }
            }
            return true;
        }

        JsonNode RemoveFromCollection (ApiRequest request)
        {
            var user = request.User;
            bool changed = false;
            foreach (var key in CollectionKeysParam (request)) {
                if (!user.Collection.Remove (key)) {
                    continue;
                }
                Playlist playlist;
                if (data.Playlists.TryGetValue (key, out playlist) && playlist.OwnerKey != user.Key &&
                    !playlist.Collaborators.Contains (user.Key)) {
                    user.PlaylistOrder.Remove (key);
                }
                changed = true;
            }
            if (changed) {
                user.CollectionVersion++;
            }
            return true;
        }

        // offline=true adds the keys to the collection if needed and marks them for the user's devices;
        // only an account that may play on mobile devices may do that
        JsonNode SetAvailableOffline (ApiRequest request)
        {
            var user = request.User;
            bool offline = request.Bool ("offline", true);
            var keys = CollectionKeysParam (request);
            if (offline && !user.MayStreamOnMobile) {
                throw new ApiError ("A Selbevio Unlimited subscription is needed to sync music to a device.");
            }
            var now = DateTime.UtcNow;
            bool changed = false;
            foreach (var key in keys) {
                CollectionEntry entry;
                if (!user.Collection.TryGetValue (key, out entry)) {
                    if (!offline) {
                        continue;
                    }
                    entry = user.Collection[key] = new CollectionEntry { Added = now };
                    if (data.Playlists.ContainsKey (key) && !user.PlaylistOrder.Contains (key)) {
                        user.PlaylistOrder.Add (key);
                    }
                }
                if (entry.Offline != offline) {
                    entry.Offline = offline;
                    changed = true;
                }
            }
            if (changed) {
                user.CollectionVersion++;
            }
            return true;
        }

        // What the user's devices must hold: {offline: [keys], changed: [keys], timestamp}.
        // offline lists each offline track with its album, collection album and collection artist, and each offline
        // playlist with its tracks; changed lists the offline playlists updated after the given timestamp
        // (milliseconds since 1970, as returned by the previous call). A key newly marked is not "changed": the
        // client finds it in offline, against what it holds, and loads it once.
        JsonNode Sync (ApiRequest request)
        {
            var user = request.User;
            long since = request.Long ("timestamp", 0);
            long now = NowMs ();

            var offline = new List<string> ();
            foreach (var pair in user.Collection.Where (p => p.Value.Offline).OrderBy (p => p.Value.Added).ThenBy (p => p.Key, StringComparer.Ordinal)) {
                if (data.Tracks.ContainsKey (pair.Key)) {
                    var album = data.Albums[data.Tracks[pair.Key].AlbumKey];
                    offline.Add (pair.Key);
                    offline.Add (album.Key);
                    offline.Add (CollectionAlbumKey (album, user));
                    offline.Add (CollectionArtistKey (data.Artists[album.ArtistKey], user));
                } else if (data.Playlists.ContainsKey (pair.Key)) {
                    offline.Add (pair.Key);
                    offline.AddRange (data.Playlists[pair.Key].TrackKeys);
                }
            }
            offline = offline.Distinct ().ToList ();

            var changed = new List<string> ();
            if (since > 0) {
                foreach (var key in offline) {
                    Playlist playlist;
                    if (data.Playlists.TryGetValue (key, out playlist) && UnixMs (playlist.LastUpdated) > since) {
                        changed.Add (key);
                    }
                }
            }
            user.LastSyncTimestamp = now;
            return new JsonObject {
                ["offline"] = Strings (offline),
                ["changed"] = Strings (changed),
                ["timestamp"] = now,
            };
        }

        IEnumerable<Album> CollectionAlbums (User owner)
        {
            return CollectionTracks (owner).Select (t => t.AlbumKey).Distinct ().Select (k => data.Albums[k]);
        }

        IEnumerable<Album> SortCollectionAlbums (IEnumerable<Album> albums, string sort)
        {
            switch ((sort ?? "name").ToLowerInvariant ()) {
            case "name":
                return albums.OrderBy (a => a.Name, StringComparer.OrdinalIgnoreCase);
            case "releasedate":
                return albums.OrderByDescending (a => a.ReleaseDate);
            case "artist":
                return albums.OrderBy (a => data.Artists[a.ArtistKey].Name, StringComparer.OrdinalIgnoreCase).ThenBy (a => a.Name);
            case "dateadded":
                return albums;
            case "playcount":
                return albums.OrderByDescending (a => data.PlayCount (a));
            default:
                throw new ApiError ("Unknown sort: " + sort);
            }
        }

        JsonNode GetArtistsInCollection (ApiRequest request)
        {
            var owner = UserParam (request);
            var query = request.Str ("query");
            var artists = CollectionAlbums (owner).Select (a => a.ArtistKey).Distinct ().Select (k => data.Artists[k])
                .Where (a => MatchesQuery (a.Name, query));
            switch ((request.Str ("sort") ?? "name").ToLowerInvariant ()) {
            case "name":
                artists = artists.OrderBy (a => a.Name, StringComparer.OrdinalIgnoreCase);
                break;
            case "playcount":
                artists = artists.OrderByDescending (a => data.PlayCount (a));
                break;
            case "dateadded":
                break;
            default:
                throw new ApiError ("Unknown sort: " + request.Str ("sort"));
            }
            return Array (Page (artists, request, 100).Select (a => (JsonNode)CollectionArtistJson (a, owner)));
        }

        JsonNode GetAlbumsForArtistInCollection (ApiRequest request)
        {
            var owner = UserParam (request);
            var artist = ArtistParam (request);
            var albums = SortCollectionAlbums (CollectionAlbums (owner).Where (a => a.ArtistKey == artist.Key), request.Str ("sort"));
            return Array (albums.Select (a => (JsonNode)CollectionAlbumJson (a, owner, WantsTracks (request))));
        }
    }
}
