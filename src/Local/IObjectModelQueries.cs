using System;
using System.Collections.Generic;

using Selbevio.Data;
using Selbevio.Data.Models;

namespace Selbevio.Local {
/// <summary>
/// What is available offline: the synced artists, albums, playlists and tracks of an
/// IObjectDatabase. A track is offline playable when its audio is in the offline store
/// (OfflineSync.CanStreamTrack).
/// </summary>
public interface IObjectModelQueries {
    /// <summary>Whether the queries can be answered now.</summary>
    bool AreSupported { get; }

    int SyncedArtistsCount { get; }

    /// <summary>Raised when the set of synced playlists changes.</summary>
    event EventHandler SyncedPlaylistsChanged;

    /// <summary>The keys of every stored model that can be played offline.</summary>
    IEnumerable<ObjectKey> GetOfflinePlayableKeys ();
    /// <summary>
    /// A track key counts when its audio is in the offline store, as the interface summary states.
    /// </summary>
    IEnumerable<ObjectKey> GetOfflinePlayableTrackKeys ();

    /// <summary>The key of the collection album of a catalogue album, or null.</summary>
    ObjectKey? GetCollectionAlbumKeyForKey (ObjectKey key);

    /// <summary>The key of the collection artist of a catalogue artist, or null.</summary>
    ObjectKey? GetCollectionArtistKeyForKey (ObjectKey key);

    /// <summary>
    /// Each list covers synced models only. Check AreSupported first, since the queries may not be
    /// answerable yet.
    /// </summary>
    ListModel<Playlist> GetSyncedPlaylists ();
    ListModel<Artist> GetSyncedArtists ();
    ListModel<Album> GetSyncedAlbumsForArtist (ObjectKey artistKey);
    ListModel<Track> GetSyncedTracksForPlaylist (ObjectKey playlistKey);
    ListModel<Track> GetSyncedTracksForAlbum (ObjectKey albumKey);
    bool HaveSyncedArtist (ObjectKey artistKey);
}
}
