/*
 * Tracks which object keys are in a user's collection and which of them are marked available
 * offline. It keeps a versioned key map that is filled first from a disk cache and then from the
 * web service. Cached or fetched data is parsed on thread-pool threads by HandleCollectionKeys and
 * applied on the main thread by SetNewCollectionKeys, which accepts only a version higher than the
 * one held; active_refresh_count counts these in-flight operations. Add and remove calls record
 * optimistic pending entries that IsInCollection checks before the server map. The class also
 * routes artist, album, playlist and track queries to the web service when it is reachable and to
 * offline queries otherwise.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.IO;

using Selbevio.Data.Models;
using Selbevio.Local;
using Selbevio.Net;

using Hyena;
using Hyena.Json;
using Hyena.Json.Bson;

namespace Selbevio.Data
{
	public class Collection : IEnumerable, IEnumerable<ObjectKey>
	{
		private const string TAG = "Collection";

		private FileStorage cache;
	    /// <summary>
	    /// The constructor appends "-" and the user's key to this name, so each user has a separate
	    /// cache entry.
	    /// </summary>
	    private readonly string key_cached_collection = "collection-keys";

		/// <summary>
		/// -1 means no key map has been applied yet; IsReady and OnCacheStateChanged test for it.
		/// It is volatile because HandleCollectionKeys reads it on worker threads.
		/// </summary>
		private volatile int current_version;

		// If active_refresh_count > 0, a new collection call is in flight, a collection
		// disk load is in flight, or both. IsRefreshing returns true when it's > 0
		private volatile int active_refresh_count;

		// A mapping of every ObjectKey in the collection to a boolean value indicating
		// if it is set to be available offline
		private Dictionary<ObjectKey, bool> collection_keys;

		// ObjectKey addition or removal from the collection via Add/RemoveFromCollection
		// can lead to a stale GetKeysInCollection response being applied (namely, an item
		// being momentarily removed and then updated with the new state some time later).
		// To fix this, we use a separate pending keys list, filled when
		// Add/RemoveFromCollection is called, and integrated with the server response in
		// the IsInCollection call.
		private Dictionary<ObjectKey, bool> pending_keys;

		public User User { get; set; }

		public bool IsReady {
			get { return current_version != -1; }
		}

		public bool IsRefreshing {
			get { return active_refresh_count > 0; }
		}

		public Collection (User user)
		{
			User = user;
			key_cached_collection += "-" + user.ObjectKey;
			current_version = -1;
			collection_keys = new Dictionary<ObjectKey, bool> ();

			pending_keys = new Dictionary<ObjectKey, bool> ();
			active_refresh_count = 0;

			// If disk storage is available, load cached data on initialization
			cache = FileStorage.GetStorage("collection");
			// The handler is subscribed before the first load is chosen, so storage that becomes
			// available later still triggers a disk load while no version is held.
			cache.StateChanged += OnCacheStateChanged;

			// Do our initial disk load or network request
			if (cache.IsAvailable) {
				// The cache path calls RefreshIfNeeded itself after reading, so a network refresh
				// follows on both branches.
				OnCacheStateChanged(cache, EventArgs.Empty);
			} else {
				RefreshIfNeeded ();
			}
		}

		void OnCacheStateChanged(object sender, EventArgs e) {
			// The disk load runs only while no version is held, so storage that becomes available
			// after a network result has been applied does not reload older data.
			if (cache.IsAvailable && current_version == -1) {
				LoadCachedCollectionData ();
			}
		}

		/// <summary>
		/// Once the source raises IsInCollection, its optimistic entry is dropped and the handler
		/// added in AddPending is detached, so each pending cycle is handled once.
		/// </summary>
		void OnPendingSourcePropertyChanged (object sender, PropertyChangedEventArgs e)
		{
			var source = sender as Source;
			if (e.PropertyName == "IsInCollection" && source != null) {
			    pending_keys.Remove(source.ObjectKey);
				source.PropertyChanged -= OnPendingSourcePropertyChanged;
			}

		}

		#region IEnumerable methods

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator ();
		}

		#endregion

		public event EventHandler<CollectionEventArgs> CollectionChanged;

		#region Collection data loading

		/// <summary>
		/// The BSON cache is read on a worker thread and passed with shouldCache false, so data
		/// just read is not written back. Afterwards RefreshIfNeeded runs on the main thread and
		/// asks the server for anything newer.
		/// </summary>
		void LoadCachedCollectionData ()
		{
			if (cache.IsAvailable && cache.Has (key_cached_collection)) {
				// The counter is incremented before queueing so IsRefreshing is already true
				// during the disk read. The matching decrement happens in HandleCollectionKeys, in
				// SetNewCollectionKeys, or in the catch below.
				Interlocked.Increment(ref active_refresh_count);
				ThreadPool.QueueUserWorkItem (state => {
					Log.Info (TAG, "Loading cached collection");
					try {
						cache.GetReadOnlyStream (key_cached_collection, (k, stream) => {
							using (var reader = new BinaryReader(stream)) {
								var data = new BsonObject<BsonSerializer>(reader);

								HandleCollectionKeys (data, false);
							};
						});
					} catch (Exception e) {
						Log.Error (TAG, e, "Exception deserializing cached collection");
						Interlocked.Decrement(ref active_refresh_count);
					}

					// This runs whether the read succeeded or failed.
					ThreadAssist.ProxyToMain (() => {
						// Refresh after first trying to load from cache
						RefreshIfNeeded ();
					});
				});
			} else {
				// Refresh after first trying to load from cache
				RefreshIfNeeded ();
			}
		}

        /// <summary>
        /// When not authenticated or the service is unreachable, it returns before counting a
        /// refresh. Otherwise it sends current_version and ensureCurrent to the server;
        /// ensureCurrent is true after add and remove. The response is parsed on a worker thread
        /// because HandleCollectionKeys asserts it is off the main thread.
        /// </summary>
        public void RefreshIfNeeded(bool ensureCurrent = false)
		{
			if (!Session.IsAuthenticated || !Session.IsSelbevioServiceAccessible) {
				Log.Info(TAG, "Can't refresh. Currently offline.");
				return;
			}

			Interlocked.Increment(ref active_refresh_count);

			Session.WebService.GetKeysInCollection (response => {
				if (response != null && response.Result != null) {
					ThreadPool.QueueUserWorkItem(state => {
						HandleCollectionKeys(response.Result, true);
					});
				} else {
					Log.Warning(TAG, "Failed to call GetKeysInCollection");
					// A null response or result ends the counted operation here, because no parse
					// will follow.
					Interlocked.Decrement(ref active_refresh_count);
				}
			}, current_version, ensureCurrent);
		}

		/// <summary>
		/// Ends each counted operation exactly once: at the early return, in the catch, or later in
		/// SetNewCollectionKeys. Example: with current_version 4, data at version 4 logs "up to
		/// date" and decrements, while version 5 is parsed and handed to the main thread.
		/// </summary>
		void HandleCollectionKeys(JsonObject data, bool shouldCache) {
			ThreadAssist.AssertNotInMainThread ();
			try {
				int new_version = -1;
				data.TryGetValue("version", out new_version);

				// current_version can change between this check and SetNewCollectionKeys, which is
				// why that method checks again.
				if (new_version <= current_version) {
					Log.Info(TAG, "Collection cache is up to date");
					Interlocked.Decrement(ref active_refresh_count);
					return;
				}

				var online = (JsonArray)data["online"];
				var offline = (JsonArray)data["offline"];

				var keys = new Dictionary<ObjectKey, bool>(offline.Count + online.Count);

				// Online keys map to false and offline keys to true. The offline loop runs second,
				// so a key listed in both arrays ends up true.
				foreach(var entry in online) {
					keys[new ObjectKey((string)entry)] = false;
				}

				foreach(var entry in offline) {
					keys[new ObjectKey((string)entry)] = true;
				}

				// Cache the data to disk if requested
				if (shouldCache) {
					// The raw response object is stored, not the parsed dictionary, so the cache
					// keeps the shape that LoadCachedCollectionData parses back.
					CacheCollectionData(data);
				}

				// The fully built dictionary is swapped in on the main thread, so main-thread
				// readers never see a partly filled map.
				ThreadAssist.ProxyToMain(() => SetNewCollectionKeys(new_version, keys));

			} catch (Exception e) {
				Log.Error(TAG, "Error parsing collection data: {0}", e);
				Interlocked.Decrement(ref active_refresh_count);
			}
		}

		/// <summary>
		/// Failures are logged and swallowed, so the parsed keys are still applied when the write
		/// fails.
		/// </summary>
		void CacheCollectionData(JsonObject data) {
			ThreadAssist.AssertNotInMainThread ();

			if (!cache.IsAvailable) {
				return;
			}

			try {
				cache.GetReadWriteStream(key_cached_collection, (k, stream) => {
					using (var writer = new BinaryWriter(stream)) {
						new BsonSerializer().Serialize(data, writer);
					}
				});
			} catch (Exception e) {
				Log.Error (TAG, e, "Exception trying to store collection cache");
			}
		}

		/// <summary>
		/// A disk load and a network response can both pass the worker-side check. If the older one
		/// arrives later, it is rejected here with a warning. The counter is decremented on both
		/// branches.
		/// </summary>
		void SetNewCollectionKeys(int version, Dictionary<ObjectKey, bool> keys) {
			ThreadAssist.AssertInMainThread ();

			if (version > current_version) {

				Log.Info (TAG, "Now version {0}", version);

				collection_keys = keys;
				current_version = version;

				// Both arguments are null because a full replacement carries no list of changed
				// offline keys.
				OnCollectionChanged (null, null);
			} else {
				Log.Warning(TAG, "SetNewCollectionKeys called with version {0}. Current version is {1}", version, current_version);
			}

			Interlocked.Decrement(ref active_refresh_count);
		}

		void OnCollectionChanged(IEnumerable<ObjectKey> newOfflineKeys = null,
			IEnumerable<ObjectKey> removedOfflineKeys = null) {

			ThreadAssist.AssertInMainThread ();

			// The handler is copied to a local before the null check, so an unsubscribe between
			// the check and the call cannot null it. Afterwards every Source model recomputes its
			// collection flags.
			var changedHandler = CollectionChanged;
			if (changedHandler != null) {
				changedHandler(this, new CollectionEventArgs(newOfflineKeys, removedOfflineKeys));
			}

			InvalidateCollectionPropertyOnModels();
		}

		static void InvalidateCollectionPropertyOnModels() {
			var allInstances = ModelFactory.GetAllInstances();
			foreach(var instance in allInstances) {
				if (instance is Source) {
					((Source)instance).InvalidateCollectionFlags();
				}
			}
		}
		#endregion

		#region Interface for modifying the collection

		/// <summary>
		/// Records the optimistic state per entry: true for add, false for remove. Key-only
		/// entries, such as album tracks from GetSourceListForSource, have no Source and get no
		/// pending state.
		/// </summary>
		void AddPending(IEnumerable<SourceOrKey> sources, bool is_addition) {
			foreach(var source_data in sources) {
				var source = source_data.Source;

				if (source != null) {
					pending_keys[source.ObjectKey] = is_addition;
					source.InvalidateCollectionFlags();

					source.PropertyChanged += OnPendingSourcePropertyChanged;
				}
			}
		}

		/// <summary>
		/// Rolls back after a failed request, so the source falls back to the server map.
		/// </summary>
		void RemovePending(IEnumerable<SourceOrKey> sources)
		{
			foreach(var source_data in sources) {
				var source = source_data.Source;

				if (source != null) {
					pending_keys.Remove(source.ObjectKey);
					source.InvalidateCollectionFlags();
				}
			}
		}

		/// <summary>
		/// A pending entry overrides the server map. Example: a key present in collection_keys but
		/// pending false after a remove reads false until the entry clears. Membership depends on
		/// whether the key is present, not on its offline flag.
		/// </summary>
		bool IsInCollection(ObjectKey key) {
			bool value = false;
			return pending_keys.TryGetValue(key, out value) ?
				value :
			 		collection_keys.ContainsKey(key);
		}

		public bool IsInCollection (Track track)
		{
			return IsInCollection(track.ObjectKey);
		}

		public bool IsInCollection (Playlist playlist)
		{
			return IsInCollection(playlist.ObjectKey);
		}

		/// <summary>
		/// An album counts as in the collection if its own key is in it or if any of its track keys
		/// is.
		/// </summary>
		public bool IsInCollection (Album album)
		{
			if (IsInCollection (album.ObjectKey)) {
				return true;
			}

			return album.TrackKeys != null &&
				album.TrackKeys.Any(IsInCollection);
		}

		public void AddToCollection(Source source, Action<bool> callback) {
			AddToCollection(new Source[] { source }, callback);
		}

		/// <summary>
		/// GetTrackList expands albums into their track keys before the request. On success,
		/// RefreshIfNeeded(true) fetches the new version, and the pending entries stay until the
		/// sources report IsInCollection. On failure, the pending entries are rolled back before
		/// the callback runs.
		/// </summary>
		public void AddToCollection(IEnumerable<Source> sources, Action<bool> callback) {
			var sources_list = GetTrackList(sources);
			AddPending(sources_list, true);

			Session.WebService.AddToCollection(delegate(SelbevioResult<bool> response) {
				if (response != null && response.Result) {
					Log.Info(TAG, "Added {0} to the collection", sources_list.ToString());
					RefreshIfNeeded(true);
					callback(true);
				} else {
					Log.Warning(TAG, "Add to collection failed");
					RemovePending(sources_list);
					callback(false);
				}
			}, sources_list.Select(item => item.ObjectKey));
		}

		public void RemoveFromCollection(Source source, Action<bool> callback) {
			RemoveFromCollection(new Source[] {source}, callback);
		}

		/// <summary>
		/// Mirrors AddToCollection, with pending state false.
		/// </summary>
		public void RemoveFromCollection(IEnumerable<Source> sources, Action<bool> callback) {
			var sources_list = GetTrackList(sources);
			AddPending(sources_list, false);

			Session.WebService.RemoveFromCollection(delegate(SelbevioResult<bool> response) {
				if (response != null && response.Result) {
					Log.Info(TAG, "Removed {0} to the collection", sources_list.ToString());
					RefreshIfNeeded(true);
					callback(true);
				} else {
					Log.Warning(TAG, "Remove from collection failed");
					RemovePending(sources_list);
					callback(false);
				}
			}, sources_list.Select(item => item.ObjectKey));
		}

		#endregion

		#region Object keys and counting

		public int Count
		{
			// Counts only the server map; pending additions are not included.
			get { return collection_keys.Keys.Count; }
		}

		public IEnumerator<ObjectKey> GetEnumerator ()
		{
			return collection_keys.Keys.GetEnumerator ();
		}

		#endregion

		#region Available offline methods

		/// <summary>
		/// This is a deferred query, so it reflects collection_keys at the moment it is enumerated.
		/// </summary>
		public IEnumerable<ObjectKey> MarkedForOfflineKeys {
			get {
				return collection_keys.Where(entry => entry.Value).
					Select(entry => entry.Key);
			}
		}

		/// <summary>
		/// Returns false both for keys that are absent and for keys held online only.
		/// </summary>
		public bool IsSetOffline (Track track)
		{
			bool is_offline = false;
			collection_keys.TryGetValue(track.ObjectKey, out is_offline);
			return is_offline;
		}

		public bool IsSetOffline (Playlist playlist)
		{
			bool is_offline = false;
			collection_keys.TryGetValue(playlist.ObjectKey, out is_offline);
			return is_offline;
		}

		public void SetAvailableOffline(Source source, bool offline,
		    Action<bool> callback)
		{
		    SetAvailableOffline(new Source[] { source }, offline, callback);
		}

		/// <summary>
		/// Sets no pending state. On success, the callback runs first; then each key's flag in
		/// collection_keys is written directly, which also inserts keys that were not present, and
		/// the event fires. The version is unchanged, so a later higher-versioned refresh replaces
		/// these values. keys is a deferred Select over sources_list.
		/// </summary>
		public void SetAvailableOffline(IEnumerable<Source> sources,
		    bool offline, Action<bool> callback)
		{
			var sources_list = GetTrackList (sources);
			var keys = sources_list.Select(s => s.ObjectKey);

			Session.WebService.SetAvailableOffline(
				delegate(SelbevioResult<bool> response) {
					if (response != null && response.Result) {
						Log.Info(TAG, "Set {0} {1}available offline", sources_list.ToString(),
						    !offline ? "un" : string.Empty);
						callback(true);

						// Ensure that items in our collection are
						// marked offline
						foreach (var key in keys) {
							collection_keys[key] = offline;
						}

						if (offline) {
							OnCollectionChanged(newOfflineKeys: keys);
						} else {
							OnCollectionChanged(removedOfflineKeys: keys);
						}
					} else {
						Log.Warning(TAG, "SetAvailableOffline failed");
						callback(false);
					}
				}, keys, offline);

		}

		#endregion

		#region Convenience methods for artists and albums

		public int SyncedArtistsCount {
			get {
				return Session.ObjectModels.Offline.Queries.SyncedArtistsCount;
			}
		}

		public ListModel<Artist> GetArtists ()
		{
			if (Session.IsSelbevioServiceAccessible) {
				// If the service returns null, an empty list is used instead. The result callback
				// is a no-op.
				return Session.WebService.GetArtistsInCollection (result => { }) ?? new ListModel<Artist> ();
			} else if (Session.ObjectModels.Offline.Queries.AreSupported) {
				return Session.ObjectModels.Offline.Queries.GetSyncedArtists ();
			} else {
				Log.Warning (TAG, "GetArtists() is returning an empty list.");
				return new ListModel<Artist> ();
			}
		}

		public ListModel<Album> GetAlbumsForArtist (Artist artist)
		{
			return GetAlbumsForArtist (artist.ObjectKey);
		}

		public ListModel<Album> GetAlbumsForArtist (ObjectKey artistKey)
		{
			if (Session.IsSelbevioServiceAccessible) {
				return Session.WebService.GetAlbumsForArtistInCollection (
						result => { },
						artistKey,
						sort: GetAlbumsForArtistInCollection_Sort.Name);
			} else if (Session.ObjectModels.Offline.Queries.AreSupported) {
				return Session.ObjectModels.Offline.Queries.GetSyncedAlbumsForArtist (artistKey);
			} else {
				Log.Warning (TAG, "GetAlbumsForArtist() is returning an empty list.");
				return new ListModel<Album> ();
			}
		}

		#endregion

		#region Specific object type helpers

		/// <summary>
		/// Chooses where the tracks come from. A Track supplies its own Tracks. When offline, a
		/// playlist or album uses synced tracks. Known TrackKeys are loaded offline then online.
		/// Otherwise the source is fetched and its Tracks are passed on. Radio never takes the
		/// offline branch.
		/// </summary>
		public void GetTracksForSource(Source source, Action<ListModel<Track>> callback) {
			var album = source as Album;
			var playlist = source as Playlist;
			var track = source as Track;
			var radio = source as Radio;

			if (source == null) {
				throw new ArgumentNullException("source");
			}

			if (callback == null) {
				throw new ArgumentNullException("callback");
			}

			if (album == null && playlist == null && track == null && radio == null) {
				throw new ArgumentException(string.Format("source must be either Playlist, Album, Track, or Radio; it is {0}", source.GetType()), "source");
			}

			if (track != null) {
			    callback(track.Tracks);
			} else if (!Session.IsSelbevioServiceAccessible && radio == null) {
				// The type checks above leave only album when the source is not a playlist.
				callback(playlist != null ?
					Session.ObjectModels.Offline.Queries.GetSyncedTracksForPlaylist(source.ObjectKey) :
					Session.ObjectModels.Offline.Queries.GetSyncedTracksForAlbum(source.ObjectKey));
			} else if (source.TrackKeys != null) {
				callback(Session.ObjectModels.Get<Track>(source.TrackKeys,
				    ObjectModelLoadBehavior.OfflineThenOnline));
			} else {
				Session.WebService.Get<Source>(source.Type, source.ObjectKey, null,
					response => callback(source.Tracks));
			}

		}

		#endregion

		#region Playlist

		/// <summary>
		/// The online path returns whatever GetPlaylists returns at once, and callback later
		/// reports whether the fetch succeeded. The offline path builds the same four groups, in
		/// the same order, as the empty fallback.
		/// </summary>
		public List<PlaylistGroup> GetPlaylists (bool forceOffline = false, Action<bool> callback = null)
		{
			if (!forceOffline && Session.IsSelbevioServiceAccessible) {
				return Session.WebService.GetPlaylists (response => {
					var fetched = response.Success && response.Result != null;
					if (!fetched) {
						Log.Warning (TAG, "GetPlaylists response failed");
					}

					if (callback != null) {
						callback(fetched);
					}
				}, extras: "trackKeys");
			} else if (Session.ObjectModels.Offline.Queries.AreSupported) {
				Func<PlaylistInvolvement, PlaylistGroup> make_group = involvement => {
					// An owned playlist goes only to Owned. A non-owned playlist that is both
					// collaborating and subscribed lands in both of those groups. Unknown takes
					// the rest.
					var filter = new Func<Playlist, bool>(playlist => {
						var owned = playlist.OwnerKey == Session.CurrentUser.ObjectKey;
						var collaborating = !owned && playlist.IsCollaborating;
						var subscribed = !owned && playlist.IsSubscribed;
						var unknown = !owned && !collaborating && !subscribed;

						return (involvement == PlaylistInvolvement.Owned && owned) ||
						       (involvement == PlaylistInvolvement.Collaborated && collaborating) ||
						       (involvement == PlaylistInvolvement.Subscribed && subscribed) ||
						       (involvement == PlaylistInvolvement.Unknown && unknown);
					});

					return new PlaylistGroup(involvement,
					    Session.ObjectModels.Offline.Queries.GetSyncedPlaylists().Filter(filter));
				};

				return new List<PlaylistGroup> () {
					make_group(PlaylistInvolvement.Collaborated),
					make_group(PlaylistInvolvement.Subscribed),
					make_group(PlaylistInvolvement.Owned),
					make_group(PlaylistInvolvement.Unknown)
				};
			} else {
				Log.Warning (TAG, "GetPlaylists() is returning an empty list.");
				return new List<PlaylistGroup> () {
					new PlaylistGroup (PlaylistInvolvement.Collaborated, new ListModel<Playlist> ()),
					new PlaylistGroup (PlaylistInvolvement.Subscribed, new ListModel<Playlist> ()),
					new PlaylistGroup (PlaylistInvolvement.Owned, new ListModel<Playlist> ()),
					new PlaylistGroup (PlaylistInvolvement.Unknown, new ListModel<Playlist> ())
				};
			}
		}

		#endregion
		#region Track list helpers

		/// <summary>
		/// Holds either a Source together with its key, or only a key with Source null.
		/// </summary>
		struct SourceOrKey {
			public Source Source;
			public ObjectKey ObjectKey;
		}

		/// <summary>
		/// Concatenates the expansions of each source without removing duplicates.
		/// </summary>
		List<SourceOrKey> GetTrackList(IEnumerable<Source> sources) {
			List<SourceOrKey> list = new List<SourceOrKey>();

			foreach(var source in sources) {
				list.AddRange(GetSourceListForSource(source));
			}

			return list;
		}

		/// <summary>
		/// A playlist or track yields one entry with its source. An album with TrackKeys yields one
		/// key-only entry per track. Anything else, including an album without track keys, yields
		/// an empty list and a warning.
		/// </summary>
		List<SourceOrKey> GetSourceListForSource(Source source) {
			List<SourceOrKey> list = new List<SourceOrKey>();

			if (source is Playlist || source is Track) {
				list.Add(new SourceOrKey() {
					Source = source,
					ObjectKey = source.ObjectKey
				});

			} else if(source is Album && source.TrackKeys != null) {
				foreach(var key in source.TrackKeys) {
					list.Add(new SourceOrKey() {
						ObjectKey = key
					});
				}
			} else if (source != null) {
				Log.Warning(TAG, "Failed to extract sources list from source: {0} of type {1}",
					source, source.GetType());
			} else if (source == null) {
				Log.Warning(TAG, "Failed to extract sources list from null source");
			}

			return list;
		}
		#endregion

		#region Offline player

		public IEnumerable<ObjectKey> GetOfflinePlayableTrackKeys() {
			return Session.ObjectModels.Offline.Queries.GetOfflinePlayableTrackKeys();
		}

		#endregion

	}
}
