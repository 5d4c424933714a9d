// Replacement of the Selbevio music service's servers, written from the client's calls (src/): not the
// service's code. This file: playlists (the user's groups and ordered list, create, add / remove tracks,
// delete, collaboration, fields, order, playlists holding a track). Only the owner, or a collaborator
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
            Add ("getUserPlaylists", GetUserPlaylists);
            Add ("getPlaylistsContainingTrack", GetPlaylistsContainingTrack, false);
            Add ("createPlaylist", CreatePlaylist);
            Add ("addToPlaylist", AddToPlaylist);
            Add ("removeFromPlaylist", RemoveFromPlaylist);
            Add ("deletePlaylist", DeletePlaylist);
            Add ("setPlaylistCollaborating", SetPlaylistCollaborating);
            Add ("setPlaylistCollaborationMode", SetPlaylistCollaborationMode);
            Add ("setPlaylistFields", SetPlaylistFields);
            Add ("setPlaylistOrder", SetPlaylistOrder);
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

        // kind: owned (default), collab, subscribed; sort: dateAdded (default), name, lastUpdated
        JsonNode GetUserPlaylists (ApiRequest request)
        {
            var user = UserParam (request);
            IEnumerable<Playlist> playlists;
            switch ((request.Str ("kind") ?? "owned").ToLowerInvariant ()) {
            case "owned": playlists = OwnedPlaylists (user); break;
            case "collab": playlists = CollaboratingPlaylists (user); break;
            case "subscribed": playlists = SubscribedPlaylists (user); break;
            default: throw new ApiError ("Unknown kind: " + request.Str ("kind"));
            }
            switch ((request.Str ("sort") ?? "dateAdded").ToLowerInvariant ()) {
            case "dateadded": break;
            case "name": playlists = playlists.OrderBy (p => p.Name, StringComparer.OrdinalIgnoreCase); break;
            case "lastupdated": playlists = playlists.OrderByDescending (p => p.LastUpdated); break;
            default: throw new ApiError ("Unknown sort: " + request.Str ("sort"));
            }
            return Array (Page (playlists, request, 20).Select (p => (JsonNode)PlaylistJson (p, request.User, WantsTracks (request))));
        }

        JsonNode GetPlaylistsContainingTrack (ApiRequest request)
        {
            var track = TrackParam (request.Required ("track"));
            var playlists = data.PlaylistOrder.Select (k => data.Playlists[k]).Where (p => p.TrackKeys.Contains (track.Key));
            return Array (Page (playlists, request, 20).Select (p => (JsonNode)PlaylistJson (p, request.User, false)));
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

        // Join (or leave) another user's playlist as a collaborator, when its mode admits the user
        JsonNode SetPlaylistCollaborating (ApiRequest request)
        {
            var playlist = PlaylistParam (request);
            var user = request.User;
            bool collaborating = request.Bool ("collaborating", true);
            if (playlist.OwnerKey == user.Key) {
                throw new ApiError ("You own this playlist.");
            }
            if (collaborating) {
                if (!MayCollaborate (playlist, user)) {
                    return false;
                }
                playlist.Collaborators.Add (user.Key);
                if (!user.PlaylistOrder.Contains (playlist.Key)) {
                    user.PlaylistOrder.Add (playlist.Key);
                }
            } else {
                playlist.Collaborators.Remove (user.Key);
                if (!user.Collection.ContainsKey (playlist.Key)) {
                    user.PlaylistOrder.Remove (playlist.Key);
                }
            }
            return true;
        }

        // mode: 0 nobody, 1 anybody, 2 the owner's followers
        JsonNode SetPlaylistCollaborationMode (ApiRequest request)
        {
            var playlist = OwnPlaylist (request);
            int mode = request.Int ("mode", -1);
            if (mode < 0 || mode > 2) {
                throw new ApiError ("mode must be 0, 1 or 2");
            }
            playlist.CollaborationMode = mode;
            playlist.LastUpdated = DateTime.UtcNow;
            return true;
        }

        JsonNode SetPlaylistFields (ApiRequest request)
        {
            var playlist = OwnPlaylist (request);
            var name = request.Str ("name");
            if (name != null && name.Trim ().Length > 0) {
                playlist.Name = name.Trim ();
            }
            if (request.Params.ContainsKey ("description")) {
                playlist.Description = request.Params["description"] ?? "";
            }
            playlist.LastUpdated = DateTime.UtcNow;
            return true;
        }

        // tracks: the playlist's tracks in their new order (the same tracks, each as often)
        JsonNode SetPlaylistOrder (ApiRequest request)
        {
            var playlist = EditablePlaylist (request);
            var tracks = TracksParam (request, false);
            if (!tracks.OrderBy (k => k, StringComparer.Ordinal).SequenceEqual (playlist.TrackKeys.OrderBy (k => k, StringComparer.Ordinal))) {
                throw new ApiError ("The new order must hold the playlist's tracks.");
            }
            playlist.TrackKeys.Clear ();
            playlist.TrackKeys.AddRange (tracks);
            playlist.LastUpdated = DateTime.UtcNow;
            return true;
        }
    }
}
