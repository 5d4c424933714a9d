/*
 * Update is the base for feed items: its constructor reads the shared "owner" and "date" fields,
 * and BuildUpdate picks the subclass from the numeric "update_type". Subclass constructors run
 * after the base one, so Owner and Date are set before their own fields. Type is assigned by
 * BuildUpdate only after construction, so it still holds its default while any constructor runs.
 */
using System;
using Hyena;
using Hyena.Json;
using Selbevio.Net;
using Selbevio.Data.Models;

namespace Selbevio.Data.Updates
{
    public abstract class Update : ServerModel
    {
        private const string TAG = "Update";

        protected Update (JsonObject data)
        {
            dynamic arg;

            if (data.TryGetValue ("owner", out arg)) {
                Owner = ModelFactory.Load<User> ((JsonObject)arg);
            }

            Date = data.GetValueOrFallback<DateTime> (Date, "date");
        }

        public UpdateType Type { get; internal set; }

        private User owner;

        public User Owner {
            get { return owner; }
            set {
                if (owner != value) {
                    owner = value;
                    NotifyPropertyChanged ("Owner");
                }
            }
        }

        private DateTime date;

        public DateTime Date {
            get { return date; }
            set {
                if (date != value) {
                    date = value;
                    NotifyPropertyChanged ("Date");
                }
            }
        }

        public static Update BuildUpdate (JsonObject data)
        {
            dynamic arg;
            if (!data.TryGetValue ("update_type", out arg)) {
                throw new SelbevioServiceException ("<update>", "update does not contain update_type field", data);
            }

            // The value is cast through long, so it must be an integer; a number outside the enum
            // still converts and ends in the default branch.
            UpdateType update_type = (UpdateType)(long)arg;
            Update result;

            // Several update types share one class; the Type set below is what tells them apart
            // afterwards.
            switch (update_type) {
            case UpdateType.AddTrackToLibrary:
            case UpdateType.AddTrackToLibraryFromMatchCollection:
            case UpdateType.AddTrackToMobile:
                result = new AddTrackToCollectionUpdate (data);
                break;
            case UpdateType.AddTrackToPlaylist:
                result = new AddTrackToPlaylistUpdate (data);
                break;
            case UpdateType.CommentAddedToTrack:
            case UpdateType.CommentAddedToAlbum:
            case UpdateType.CommentAddedToArtist:
            case UpdateType.CommentAddedToPlaylist:
                result = new ReviewedItemUpdate (data);
                break;
            case UpdateType.UserFollowed:
                result = new UserFollowedUpdate (data);
                break;
            case UpdateType.UserSubscribed:
                result = new UserSubscribedUpdate (data);
                break;
            case UpdateType.UserJoined:
                result = new UserJoinedUpdate (data);
                break;
            default:
                Log.Error (TAG, "Unknown update type: {0}: {1}", update_type, data);
                // Unknown kinds are logged and yield null rather than throwing, and UpdateSet
                // drops these nulls.
                return null;
            }

            result.Type = update_type;
            return result;
        }
    }
}
