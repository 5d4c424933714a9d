// Replacement of the Selbevio music service's servers, written from the client's calls (src/): not the
// service's code. This file: playlists (the user's groups and ordered list, create, add / remove tracks,
// delete). Only the owner, or a collaborator
// the playlist's collaboration mode admits, may change a playlist.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Selbevio.Server
{
    partial class Api
    {
        void RegisterPlaylistMethods ()
        {
            Add ("getPlaylists", GetPlaylists);
            Add ("createPlaylist", CreatePlaylist);
            Add ("addToPlaylist", AddToPlaylist);
            Add ("removeFromPlaylist", RemoveFromPlaylist);
            Add ("deletePlaylist", DeletePlaylist);
        }

        IEnumerable<Playlist> OwnedPlaylists (User user)
        {
            return data.PlaylistOrder.Select (k => data.Playlists[k]).Where (p => p.OwnerKey == user.Key);
        }

        IEnumerable<Playlist> CollaboratingPlaylists (User user)
        {
            return data.PlaylistOrder.Select (k => data.Playlists[k]).Where (p => p.OwnerKey != user.Key && p.Collaborators.Contains (user.Key));
        }

        IEnumerable<Playlist> SubscribedPlaylists (User user)
        {
            return data.PlaylistOrder.Select (k => data.Playlists[k]).Where (p => p.OwnerKey != user.Key &&
                !p.Collaborators.Contains (user.Key) && user.Collection.ContainsKey (p.Key));
        }

        // The user's playlists in the user's order (owned, collaborating, subscribed)
        List<Playlist> OrderedPlaylists (User user)
        {
            var all = OwnedPlaylists (user).Concat (CollaboratingPlaylists (user)).Concat (SubscribedPlaylists (user)).ToList ();
            var ordered = user.PlaylistOrder.Where (k => all.Any (p => p.Key == k)).Select (k => data.Playlists[k]).ToList ();
            ordered.AddRange (all.Where (p => !ordered.Contains (p)));
            return ordered;
        }

        // ordered_list=true: an array in the user's order; otherwise {owned, collab, subscribed}
        JsonNode GetPlaylists (ApiRequest request)
        {
            var user = UserParam (request);
            bool with_tracks = WantsTracks (request);
            Func<IEnumerable<Playlist>, JsonArray> list = playlists =>
                Array (playlists.Select (p => (JsonNode)PlaylistJson (p, request.User, with_tracks)));
            if (request.Bool ("ordered_list", false)) {
                return list (OrderedPlaylists (user));
            }
            return new JsonObject {
                ["owned"] = list (OwnedPlaylists (user)),
                ["collab"] = list (CollaboratingPlaylists (user)),
                ["subscribed"] = list (SubscribedPlaylists (user)),
            };
        }

        List<string> TracksParam (ApiRequest request, bool required)
        {
            var keys = request.List ("tracks");
            if (required && keys.Count == 0) {
                throw new ApiError ("Missing parameter: tracks");
            }
            foreach (var key in keys) {
                TrackParam (key);
            }
            return keys;
        }

        Playlist EditablePlaylist (ApiRequest request)
        {
            var playlist = PlaylistParam (request);
            if (!MayEdit (playlist, request.User)) {
                throw new ApiError ("You may not change the playlist " + playlist.Name + ".");
            }
            return playlist;
        }

        Playlist OwnPlaylist (ApiRequest request)
        {
            var playlist = PlaylistParam (request);
            if (playlist.OwnerKey != request.User.Key) {
                throw new ApiError ("Only the owner may do that to the playlist " + playlist.Name + ".");
            }
            return playlist;
        }

        void TracksAddedToPlaylist (Playlist playlist, User user, int count)
        {
            playlist.LastUpdated = DateTime.UtcNow;
            if (count > 0) {
                data.AddUpdate (new Update { Type = Update.AddTrackToPlaylist, OwnerKey = user.Key, PlaylistKey = playlist.Key, Date = playlist.LastUpdated });
            }
        }

        JsonNode CreatePlaylist (ApiRequest request)
        {
            var name = (request.Required ("name") ?? "").Trim ();
            if (name.Length == 0) {
                throw new ApiError ("A playlist needs a name.");
            }
            var tracks = TracksParam (request, false);
            var playlist = data.NewPlaylist (request.User.Key);
            playlist.Name = name;
            playlist.Description = request.Str ("description") ?? "";
            playlist.TrackKeys.AddRange (tracks);
            request.User.PlaylistOrder.Insert (0, playlist.Key);
            TracksAddedToPlaylist (playlist, request.User, tracks.Count);
            return PlaylistJson (playlist, request.User, WantsTracks (request));
        }

        JsonNode AddToPlaylist (ApiRequest request)
        {
            var playlist = EditablePlaylist (request);
            var tracks = TracksParam (request, true);
            playlist.TrackKeys.AddRange (tracks);
            TracksAddedToPlaylist (playlist, request.User, tracks.Count);
            return PlaylistJson (playlist, request.User, WantsTracks (request));
        }

        // Removes count tracks at index; "tracks" must name the tracks found there
        JsonNode RemoveFromPlaylist (ApiRequest request)
        {
            var playlist = EditablePlaylist (request);
            int index = request.Int ("index", -1);
            int count = request.Int ("count", 1);
            var tracks = TracksParam (request, false);
            if (index < 0 || count <= 0 || index + count > playlist.TrackKeys.Count) {
                throw new ApiError ("No such tracks in the playlist.");
            }
            if (tracks.Count > 0 && !tracks.SequenceEqual (playlist.TrackKeys.GetRange (index, count))) {
                throw new ApiError ("The playlist has changed; reload it and try again.");
            }
            playlist.TrackKeys.RemoveRange (index, count);
            playlist.LastUpdated = DateTime.UtcNow;
            return PlaylistJson (playlist, request.User, WantsTracks (request));
        }

        JsonNode DeletePlaylist (ApiRequest request)
        {
            var playlist = OwnPlaylist (request);
            data.Playlists.Remove (playlist.Key);
            data.PlaylistOrder.Remove (playlist.Key);
            foreach (var user in data.Users.Values) {
                user.PlaylistOrder.Remove (playlist.Key);
                if (user.Collection.Remove (playlist.Key)) {
                    user.CollectionVersion++;
                }
                user.Queue.Remove (playlist.Key);
            }
            return true;
        }
    }
}
