namespace Selbevio.Data {

    // Not read from the server (the group a playlist arrives in decides it); stored as a number with the playlist (BSON)
    public enum PlaylistInvolvement {
        /// <summary>
        /// Zero is the default, so playlists start as Unknown, and that value is not written to
        /// BSON.
        /// </summary>
        Unknown = 0,
        Owned = 1,
        Collaborated = 2,
        Subscribed = 3
    }
}
