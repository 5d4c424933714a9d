/*
 * Answers offline queries by reading the metadata indexes held by a BsonObjectDatabase. Key and
 * count lookups read the indexes directly. List queries order index entries by SortName, then fill
 * a ListModel on a thread-pool thread by calling the database's Select for each key and dropping
 * keys that do not yield a model of the requested type. Most members dereference the database's
 * Indexes property without a null check, so they depend on the indexes having been loaded.
 * AreSupported reports whether they have been.
 */
#define LOGGING

using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using Hyena;
using Selbevio.Data;
using Selbevio.Data.Models;
using Selbevio.Local.Bson;
using System.Collections;

namespace Selbevio.Local.Bson
{
    public class BsonObjectDatabaseQueries : IObjectModelQueries
    {
        private const string TAG = "BsonObjectDatabaseQueries";

        BsonObjectDatabase object_database;

        public BsonObjectDatabaseQueries (BsonObjectDatabase objectDatabase)
        {
            this.object_database = objectDatabase;
        }

        /// <summary>
        /// Adding or removing a handler attaches it directly to the Changed event of the
        /// SyncedPlaylists index that exists at that moment.
        /// </summary>
        public event EventHandler SyncedPlaylistsChanged {
            add {
                object_database.Indexes.SyncedPlaylists.Changed += value;
            }

            remove { object_database.Indexes.SyncedPlaylists.Changed -= value; }
        }

        /// <summary>
        /// Concatenates the keys of the synced tracks, artists, albums and playlists, in that
        /// order. A key that appears in more than one index appears more than once.
        /// </summary>
        public IEnumerable<Selbevio.Data.ObjectKey> GetOfflinePlayableKeys() {
            List<ObjectKey> list = new List<ObjectKey>();
            try {
                list.AddRange(object_database.Indexes.SyncedTracks.Select(entry => entry.Key));
                list.AddRange(object_database.Indexes.SyncedArtists.Select(entry => entry.Key));
                list.AddRange(object_database.Indexes.SyncedAlbums.Select(entry => entry.Key));
                list.AddRange(object_database.Indexes.SyncedPlaylists.Select(entry => entry.Key));
                return list;
            } catch (Exception e) {
                Log.Wtf(TAG, e, "GetOfflinePlayableKeys: failed to build list", e.Message);
                // Partial results are discarded, so any failure, including indexes not yet loaded,
                // yields an empty list rather than a partly filled one.
                list.Clear();
                return list;
            }
        }

        public IEnumerable<Selbevio.Data.ObjectKey> GetOfflinePlayableTrackKeys()
        {
            // The result is a lazy projection over the live index, evaluated only when the caller
            // enumerates it.
            return object_database.Indexes.SyncedTracks.Select (entry => entry.Key);
        }

        public IEnumerable<Selbevio.Data.ObjectKey> GetAlbumKeysForArtistKey (Selbevio.Data.ObjectKey artistKey) {
            IndexEntry artist_entry;

            // This is an iterator, so the lookup runs only when the result is enumerated. An
            // unknown artist key yields an empty sequence.
            if (object_database.Indexes.Artists.TryGetValue(artistKey, out artist_entry)) {
                // using an IEnumerator + MoveNext without a check for null will snuff us here
                // because it doesn't appear to check that the collection enumerated is null when
                // the foreach is called...
                if (artist_entry.MappedEntries != null) {
                    foreach (IndexEntry mapped_entry in artist_entry.MappedEntries) {
                        yield return mapped_entry.Key;
                    }
                } else {
                    Log.Error(TAG, "Wtf, null childkeys");
                }
            }
        }

        // band aid for only-one album-artist-name relationship
        public ObjectKey? GetCollectionAlbumKeyForKey (ObjectKey key)
        {
            IndexEntry collection_album_entry;
            // Only the first mapped collection album is returned. A null result means there is no
            // index entry, or there are no mapped entries.
            if (object_database.Indexes.AlbumsToCollectionAlbums.TryGetValue(key, out collection_album_entry)) {
                if (collection_album_entry.MappedEntries != null) {
                    return collection_album_entry.FirstMappedKey;
                } else {
                    Log.Error(TAG, "Wtf, null childkeys");
                }
            }
            return default(ObjectKey?);
        }

        public ObjectKey? GetCollectionArtistKeyForKey (ObjectKey key)
        {
            IndexEntry collection_artist_entry;
            if (object_database.Indexes.ArtistsToCollectionArtists.TryGetValue(key, out collection_artist_entry)) {
                if (collection_artist_entry.MappedEntries != null) {
                    return collection_artist_entry.FirstMappedKey;
                } else {
                    Log.Error(TAG, "Wtf, null childkeys");
                }
            }
            return default(ObjectKey?);
        }

        public ListModel<Playlist> GetSyncedPlaylists()
        {
            return GetListModelForIndex<Playlist>(object_database.Indexes.SyncedPlaylists);
        }

        public ListModel<Artist> GetSyncedArtists()
        {
            return GetListModelForIndex<Artist>(object_database.Indexes.SyncedArtists);
        }

        public ListModel<Album> GetSyncedAlbumsForArtist (ObjectKey artistKey) {
            return GetListModelForIndex<Album>(object_database.Indexes.SyncedArtists, artistKey);
        }

        public ListModel<Track> GetSyncedTracksForPlaylist (ObjectKey playlistKey) {
            return GetListModelForIndex<Track>(object_database.Indexes.SyncedPlaylists, playlistKey);
        }

        public ListModel<Track> GetSyncedTracksForAlbum (ObjectKey albumKey) {
            return GetListModelForIndex<Track>(object_database.Indexes.SyncedAlbums, albumKey);
        }

        public bool HaveSyncedArtist(Selbevio.Data.ObjectKey artistKey) {
            return object_database.Indexes.SyncedArtists.ContainsKey(artistKey);
        }

        /// <summary>
        /// Indexes stays null until a load has succeeded, for example when indexing is disabled, so
        /// this doubles as an "indexes are loaded" check.
        /// </summary>
        public bool AreSupported {
            get {
                // trick about not supporting indexes for certain platforms
                return (object_database.Indexes != null);
            }
        }

        public int SyncedArtistsCount {
            get {
                return object_database.Indexes.SyncedArtists.Count;
            }
        }

        /// <summary>
        /// Returns -1 for a key that is not in the index and 0 for an entry without mapped entries;
        /// otherwise it returns the mapped count. For example, an artist mapped to 3 albums gives
        /// 3.
        /// </summary>
        int GetCountForIndex(MetadataIndex index, ObjectKey key)
        {
            IndexEntry entry;
            if (!index.TryGetValue(key, out entry))
                return -1;
            return entry.MappedEntries != null ? entry.MappedEntries.Count : 0;
        }

        public int GetSyncedAlbumCountForArtist (ObjectKey artistKey) {
            return GetCountForIndex(object_database.Indexes.SyncedArtists, artistKey);
        }

        public int GetSyncedTrackCountForPlaylist (ObjectKey playlistKey) {
            return GetCountForIndex(object_database.Indexes.SyncedPlaylists, playlistKey);
        }

        ListModel<T> GetListModelForKeys<T> (IEnumerable<ObjectKey> keys) where T: ObjectModel
        {
            // The lazy key query is turned into a list on the calling thread, so the background
            // loop walks a fixed snapshot instead of re-evaluating it over the index.
            var copied_keys = keys.ToList();
            var model = new ListModel<T>(copied_keys);
            // The count is taken before any removals, so the loading flag can tell "nothing was
            // asked for" apart from "everything was dropped".
            var expected_count = model.Count;

            ThreadAssist.SpawnThreadPool(delegate {
                try {
                    foreach (ObjectKey key in copied_keys) {
                        // Select invokes this callback before it returns, so every removal has
                        // happened by the time the loop ends.
                        object_database.Select(key, delegate(ObjectModel o, Exception exception) {
                          if (exception != null)
                            Log.Error(TAG, exception, "ObjectDatabase.Select({0}) threw an exception", key);

                          // OfflinePlayable means tracks, and OfflinePlayable might be an artist, album or playlist
                          var typed_o = o as T;
                          // A missing key, a failed read and a model of another type all give a
                          // null here, so the key is removed from the list.
                          if (typed_o == null)
                            model.Remove(key);
                        });
                    }

                    // The flag is true when there were no keys to begin with, or when at least one
                    // key survived. For example, 0 requested keys gives true, 3 requested with 1
                    // surviving gives true, and 3 requested with all dropped gives false.
                    model.DoneLoading(expected_count == 0 || model.Count > 0);
                } catch (Exception e) {
                    Log.Error (TAG, e, "Failed to get offline models");
                }
            });

            return model;
        }

        ListModel<T> GetListModelForIndex<T>(MetadataIndex index) where T: ObjectModel
        {
            // Index values come out in dictionary order, so they are sorted by SortName before
            // loading.
            return GetListModelForKeys<T>(
                index.OrderBy(entry => entry.SortName)
                    .Select(entry => entry.Key)
            );
        }

        ListModel<T> GetListModelForIndex<T>(MetadataIndex index, ObjectKey key) where T : ObjectModel {
            IndexEntry entry;

            // Null, not an empty model, is returned when the key is absent or has no mapped
            // entries.
            if (index.TryGetValue(key, out entry))
                if (entry.MappedEntries != null) {
                    return GetListModelForKeys<T>(
                        entry.MappedEntries
                             .OrderBy(mapped_entry => mapped_entry.SortName)
                             .Select(mapped_entry => mapped_entry.Key)
                    );
                }
            return null;
        }
    }
}
