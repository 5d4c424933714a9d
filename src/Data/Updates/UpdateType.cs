namespace Selbevio.Data.Updates
{
    // Sent by the server as a number ("update_type" of an activity stream update)
    public enum UpdateType
    {
        /// <summary>
        /// Updates are mapped by number. New types need new numbers, and existing numbers must not
        /// shift.
        /// </summary>
        AddTrackToLibrary = 0,
        AddTrackToLibraryFromMatchCollection = 1,
        AddTrackToMobile = 2,
        AddTrackToPlaylist = 3,
        CommentAddedToTrack = 4,
        CommentAddedToAlbum = 5,
        CommentAddedToArtist = 6,
        CommentAddedToPlaylist = 7,
        UserFollowed = 8,
        UserSubscribed = 9,
        UserJoined = 10
    }
}
