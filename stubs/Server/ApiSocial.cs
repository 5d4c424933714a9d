// Replacement of the Selbevio music service's servers, written from the client's calls (src/): not the
// service's code. This file: users and what they do (current user, follow / unfollow, followers,
// following, the activity stream, play history, the server-side queue).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Selbevio.Server
{
    partial class Api
    {
        void RegisterSocialMethods ()
        {
            Add ("currentUser", CurrentUser);
            Add ("addFriend", AddFriend);
            Add ("removeFriend", RemoveFriend);
            Add ("userFollowers", UserFollowers);
            Add ("userFollowing", UserFollowing);
            Add ("getActivityStream", GetActivityStream);
            Add ("getPlayHistory", GetPlayHistory);
            Add ("getQueue", GetQueue);
        }

        JsonNode CurrentUser (ApiRequest request)
        {
            return UserJson (request.User, request.User);
        }

        JsonNode AddFriend (ApiRequest request)
        {
            var me = request.User;
            var other = UserParam (request);
            if (other == me) {
                throw new ApiError ("You cannot follow yourself.");
            }
            if (me.Following.Add (other.Key)) {
                var update = new Update { Type = Update.UserFollowed, OwnerKey = me.Key, Date = DateTime.UtcNow };
                update.PeopleKeys.Add (other.Key);
                data.AddUpdate (update);
            }
            return true;
        }

        JsonNode RemoveFriend (ApiRequest request)
        {
            var other = UserParam (request);
            request.User.Following.Remove (other.Key);
            return true;
        }

        // inCommon: only the people that user also follows
        IEnumerable<User> InCommon (ApiRequest request, IEnumerable<User> users)
        {
            var key = request.Str ("inCommon");
            if (key == null) {
                return users;
            }
            var other = UserParam (request, "inCommon");
            return users.Where (u => other.Following.Contains (u.Key));
        }

        JsonNode UserFollowers (ApiRequest request)
        {
            var user = UserParam (request);
            var followers = data.UserOrder.Select (k => data.Users[k]).Where (u => u.Following.Contains (user.Key));
            return Array (Page (InCommon (request, followers), request, 20).Select (u => (JsonNode)UserJson (u, request.User)));
        }

        JsonNode UserFollowing (ApiRequest request)
        {
            var user = UserParam (request);
            var following = data.UserOrder.Where (user.Following.Contains).Select (k => data.Users[k]);
            return Array (Page (InCommon (request, following), request, 20).Select (u => (JsonNode)UserJson (u, request.User)));
        }

        JsonObject UpdateJson (Update update, User viewer)
        {
            var json = new JsonObject {
                ["update_id"] = update.Id,
                ["update_type"] = update.Type,
                ["owner"] = UserJson (data.Users[update.OwnerKey], viewer),
                ["date"] = Iso (update.Date),
            };
            switch (update.Type) {
            case Update.AddTrackToLibrary:
                json["albums"] = Array (update.AlbumKeys.Select (k => (JsonNode)AlbumJson (data.Albums[k], false)));
                break;
            case Update.AddTrackToPlaylist:
                json["playlist"] = PlaylistJson (data.Playlists[update.PlaylistKey], viewer, false);
                break;
            case Update.UserFollowed:
                json["people"] = Array (update.PeopleKeys.Select (k => (JsonNode)UserJson (data.Users[k], viewer)));
                break;
            }
            if (update.ItemKey != null) {
                json["reviewed_item"] = ObjectJson (update.ItemKey, viewer, false);
                if (update.Comment != null) {
                    json["comment"] = update.Comment;
                }
            }
            return json;
        }

        // scope user: the user's own updates; friends: of the people the user follows; everyone: all.
        // Newest first; last_id pages to older updates ({last_id} is the oldest id returned).
        JsonNode GetActivityStream (ApiRequest request)
        {
            var user = UserParam (request);
            var scope = (request.Str ("scope") ?? "user").ToLowerInvariant ();
            Func<Update, bool> in_scope;
            switch (scope) {
            case "user": in_scope = u => u.OwnerKey == user.Key; break;
            case "friends": in_scope = u => user.Following.Contains (u.OwnerKey); break;
            case "everyone": in_scope = u => true; break;
            default: throw new ApiError ("Unknown scope: " + scope);
            }
            long last_id = request.Long ("last_id", 0);
            int count = request.Int ("count", 10);
            var updates = data.Updates.Where (u => in_scope (u) && (last_id <= 0 || u.Id < last_id))
                .Where (u => u.PlaylistKey == null || data.Playlists.ContainsKey (u.PlaylistKey))
                .OrderByDescending (u => u.Id).Take (count > 0 ? count : 10).ToList ();
            return new JsonObject {
                ["last_id"] = updates.Count > 0 ? updates[updates.Count - 1].Id : Math.Max (last_id, 0),
                ["user"] = UserJson (user, request.User),
                ["updates"] = Array (updates.Select (u => (JsonNode)UpdateJson (u, request.User))),
            };
        }

        // The tracks played, most recent first, each once
        JsonNode GetPlayHistory (ApiRequest request)
        {
            var user = UserParam (request);
            var played = user.History.GroupBy (h => h.TrackKey).Select (g => g.First ());
            return Array (Page (played, request, 20).Select (h => {
                var json = TrackJson (data.Tracks[h.TrackKey]);
                json["lastPlayed"] = Iso (h.Time);
                if (h.SourceKey != null) {
                    json["sourceKey"] = h.SourceKey;
                }
                return (JsonNode)json;
            }));
        }

        // The sources the user queued (played ones leave it, see uploadEvents)
        JsonNode GetQueue (ApiRequest request)
        {
            var user = UserParam (request);
            return Array (user.Queue.Select (k => ObjectJson (k, request.User, false)).Where (j => j != null).Select (j => (JsonNode)j));
        }
    }
}
