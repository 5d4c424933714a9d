namespace Selbevio.UI
{
    // The scope buttons of a list header. Stored as a number in the
    // "CollectionScopeState" and "PlaylistsScopeState" settings.
    public enum ScopeAction
    {
        // No scope (offline, or the list of another user)
        None = 0,

        // Collection
        AllSongs = 1,
        SyncedOnly = 2,

        // Playlists
        AllPlaylists = 3,

        // Heavy rotation, activity stream
        You = 4,
        YourNetwork = 5,
        Everyone = 6,

        // New releases
        ThisWeek = 7,
        LastWeek = 8,
        TwoWeeksAgo = 9,

        // Top charts
        Albums = 10,
        Tracks = 11,
        Artists = 12,
        /// <summary>
        /// These numbers are stored in settings, so new scopes take the next number and existing
        /// ones keep theirs.
        /// </summary>
        Playlists = 13
    }
}
