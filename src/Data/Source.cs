/*
 * Holds the fields and derived state shared by playlists, radios and tracks: JSON-backed metadata,
 * a lazily loaded track list, and computed playback, sync, collection and offline flags. Each
 * field setter notifies only on a real change. Changes that can affect the combined flags also
 * raise Status, so views re-read the bit set. CopyData fills the fields from a JsonObject, passing
 * current values as fallbacks, and ends with a single Status notification. The offline-playable
 * answer is cached until InvalidateOfflinePlayable clears it, while the collection flags are
 * recomputed on every read.
 */
namespace Selbevio.Data {

    using System;
    using System.Linq;
    using Selbevio.Data.Models;

    using Hyena.Json;

    public abstract class Source : ObjectModel {
        private string sortable_name;
        private long length;
        private Uri short_uri;
        private Uri embed_uri;
        private bool can_stream;
        private bool can_sample;
        private bool can_tether;
        private bool is_explicit;
        private bool is_clean;
        private TimeSpan duration;
        private string price;
        private long play_count;
        /// <summary>
        /// Arrays compare by reference in the TrackKeys setter, so each newly built array raises
        /// TrackKeys even when its keys match the old ones.
        /// </summary>
        private ObjectKey [] track_keys;

        /// <summary>
        /// Cached track list, either loaded from track_keys on first read or assigned from
        /// CopyData's tracks array.
        /// </summary>
        private ListModel<Track> tracks;

        public Source (ObjectKey key) : base (key) { }
        public Source (JsonObject data) : base (data) { }

        [SelbevioField ("sortableName")]
        public string SortableName {
            get { return sortable_name; }
            set { if (value != sortable_name) { sortable_name = value; NotifyPropertyChanged ("SortableName"); } }
        }

        [SelbevioField ("length")]
        public long Length {
            get { return length; }
            set { if (value != length) { length = value; NotifyPropertyChanged ("Length"); } }
        }

        [SelbevioField ("shortUrl")]
        public Uri ShortUri {
            get { return short_uri; }
            set { if (value != short_uri) { short_uri = value; NotifyPropertyChanged ("ShortUri"); } }
        }

        [SelbevioField ("embedUrl")]
        public Uri EmbedUri {
            get { return embed_uri; }
            set { if (value != embed_uri) { embed_uri = value; NotifyPropertyChanged ("EmbedUri"); } }
        }

        [SelbevioField ("canStream")]
        public bool CanStream {
            get { return can_stream; }
            set { if (value != can_stream) { can_stream = value; NotifyPropertyChanged ("CanStream"); } }
        }

        [SelbevioField ("canSample")]
        public bool CanSample {
            get { return can_sample; }
            set { if (value != can_sample) { can_sample = value; NotifyPropertyChanged ("CanSample"); } }
        }

        [SelbevioField ("canTether")]
        public bool CanTether {
            get { return can_tether; }
            set { if (value != can_tether) { can_tether = value; NotifyPropertyChanged ("CanTether"); } }
        }

        [SelbevioField ("isExplicit")]
        public bool IsExplicit {
            get { return is_explicit; }
            set { if (value != is_explicit) { is_explicit = value; NotifyPropertyChanged ("IsExplicit"); } }
        }

        [SelbevioField ("isClean")]
        public bool IsClean {
            get { return is_clean; }
            set { if (value != is_clean) { is_clean = value; NotifyPropertyChanged ("IsClean"); } }
        }

        [SelbevioField ("duration")]
        public virtual TimeSpan Duration {
            get { return duration; }
            set { if (value != duration) { duration = value; NotifyPropertyChanged ("Duration"); } }
        }

        [SelbevioField ("price")]
        public string Price {
            get { return price; }
            set { if (value != price) { price = value; NotifyPropertyChanged ("Price"); } }
        }

        [SelbevioField ("playCount", IsDetailed = true)]
        public long PlayCount {
            get { return play_count; }
            set { if (value != play_count) { play_count = value; NotifyPropertyChanged ("PlayCount"); } }
        }

        [SelbevioField ("trackKeys", IsDetailed = true)]
        public ObjectKey [] TrackKeys {
            get { return track_keys; }
            set { if (value != track_keys) { track_keys = value; NotifyPropertyChanged ("TrackKeys"); } }
        }

        public virtual ListModel<Track> Tracks {
            get {
                // Loads only when nothing is cached and there is at least one key; with null or
                // empty keys and no list assigned, the getter returns null. Once cached, later
                // TrackKeys changes do not reload the list.
                if (tracks == null && track_keys != null && track_keys.Length > 0) {
                    tracks = ModelFactory.Load<Track> (TrackKeys);
                }
                return tracks;
            }
            set {
                if (tracks != value) {
                    tracks = value;
                    NotifyPropertyChanged ("Tracks");
                    // Duration is raised as well, so anything bound to it re-reads after the track
                    // list is replaced.
                    NotifyPropertyChanged ("Duration");
                }
            }
        }

        protected override void CopyData (JsonObject data)
        {
            base.CopyData (data);

            // Name must be set before SortableName, because SortableNameFallback returns Name: on
            // a first load with name Abc and no sortable key, Abc is passed as the sortable
            // fallback.
            Name = data.GetValueOrFallback<string> (Name, "name");
            // Both the camelCase and the underscore spelling of the key are passed.
            SortableName = data.GetValueOrFallback<string> (SortableName ?? SortableNameFallback, "sortableName", "sortable_name");
            Length = data.GetValueOrFallback<long> (Length, "length");
            ShortUri = data.GetUri ("shortUrl") ?? ShortUri;
            EmbedUri = data.GetUri ("embedUrl") ?? EmbedUri;
            CanStream = data.GetValueOrFallback<bool> (CanStream, "canStream");
            CanSample = data.GetValueOrFallback<bool> (CanSample, "canSample");
            CanTether = data.GetValueOrFallback<bool> (CanTether, "canTether");
            IsExplicit = data.GetValueOrFallback<bool> (IsExplicit, "isExplicit");
            IsClean = data.GetValueOrFallback<bool> (IsClean, "isClean");
            Price = data.GetValueOrFallback<string> (Price, "price");
            PlayCount = data.GetValueOrFallback<long> (PlayCount, "playCount");

            long duration_seconds;
            // Duration arrives as whole seconds, so 245 becomes 4 min 5 s; when TryGetValue fails,
            // Duration keeps its value.
            if (data.TryGetValue<long> ("duration", out duration_seconds)) {
                Duration = TimeSpan.FromSeconds (duration_seconds);
            }

            // Each element of the tracks array is cast to JsonObject and loaded as a Track, and a
            // non-array value makes the cast throw. DoneLoading(true) is called before the list is
            // assigned, so it is already in that state when the Tracks notification fires.
            if (data.ContainsKey ("tracks")) {
                var t = new ListModel<Track> ();
                foreach (JsonObject track in (JsonArray)data["tracks"]) {
                    t.Add (ModelFactory.Load<Track> (track));
                }
                t.DoneLoading (true);
                Tracks = t;
            }

            if (data.ContainsKey("trackKeys")) {
                // Each key is read as a string and converted to ObjectKey; this replaces TrackKeys
                // but leaves any cached tracks list untouched.
                TrackKeys = ((JsonArray)data["trackKeys"]).Select(key => (ObjectKey)(string)key).ToArray();
            }

            // Raised once here, after every flag has been copied, rather than once per field.
            InvalidateStatus ();
        }

        public bool IsOfflinePlayable {
            get {
                if (offline_playable_cached) {
                    return offline_playable;
                }
                // When OfflineSync is null the false result is not cached, so a later read queries
                // OfflineSync once it exists.
                if (Session.OfflineSync == null) {
                    return false;
                }
                offline_playable = Session.OfflineSync.CanPlayOffline (this);
                offline_playable_cached = true;
                return offline_playable;
            }
        }

        bool offline_playable;
        bool offline_playable_cached;

        /// <summary>
        /// Clears the cache so the next read calls CanPlayOffline again, then tells views to
        /// re-read both this flag and Status.
        /// </summary>
        internal void InvalidateOfflinePlayable ()
        {
            offline_playable_cached = false;
            NotifyPropertyChanged ("IsOfflinePlayable");
            InvalidateStatus ();
        }

        bool syncing;
        public bool IsSyncing {
            get { return syncing; }
            set {
                if (syncing != value) {
                    syncing = value;
                    NotifyPropertyChanged ("IsSyncing");
                    InvalidateStatus ();
                }
            }
        }

        bool is_playing;
        public bool IsPlaying {
            get { return is_playing; }
            set {
                if (is_playing != value) {
                    is_playing = value;
                    NotifyPropertyChanged ("IsPlaying");
                    InvalidateStatus ();
                }
            }
        }

        int sync_progress;
        public int SyncProgress {
            // Reads 0 whenever IsSyncing is false; the stored value is kept and shows again if
            // syncing resumes.
            get { return IsSyncing ? sync_progress : 0; }
            internal set {
                // Unlike the other setters, this notifies on every write, even when the value is
                // the same, and does not touch Status.
                sync_progress = value;
                NotifyPropertyChanged ("SyncProgress");
            }
        }

        public virtual bool IsInCollection { get { return false; } }
        public virtual bool IsSetAvailableOffline {
            get {
                // True if the source is playable offline now or the sync coordinator will sync
                // this key; Playlist and Track replace this with the collection's IsSetOffline.
                return IsOfflinePlayable ||
                    (Session.OfflineSync != null && Session.OfflineSync.Coordinator.WillSyncKey (ObjectKey));
            }
        }

        internal void InvalidateCollectionFlags ()
        {
            // Both flags are computed on read, so these notifications only prompt bound views to
            // query them again.
            NotifyPropertyChanged ("IsInCollection");
            NotifyPropertyChanged ("IsSetAvailableOffline");
            InvalidateStatus ();
        }

        public string DurationString {
            get {
                // Hours is the hour component, not total hours: 3725 s gives 1:02:05, 245 s gives
                // 4:05, and 90000 s (one day, one hour) gives 1:00:00.
                string format = Duration.Hours != 0 ? @"h\:mm\:ss" : @"m\:ss";
                return Duration.ToString (format);
            }
        }

        public virtual string SortableNameFallback { get { return Name; } }

        /// <summary>
        /// True for every source that is not an Album, and for an Album only when IsCompilation is
        /// set.
        /// </summary>
        public bool GetDisplayArtists () { return !(this is Album) || ((Album)this).IsCompilation; }

        public virtual SourceStatus Status {
            get {
                // Flags are combined bitwise; for example, a streamable, explicit, playing source
                // gives CanStream | IsExplicit | IsPlaying.
                SourceStatus st = SourceStatus.None;

                if (CanStream) {
                    st |= SourceStatus.CanStream;
                }

                if (CanSample) {
                    st |= SourceStatus.CanSample;
                }

                if (CanTether) {
                    st |= SourceStatus.CanTether;
                }

                if (IsExplicit) {
                    st |= SourceStatus.IsExplicit;
                }

                if (IsClean) {
                    st |= SourceStatus.IsClean;
                }

                if (IsSyncing) {
                    st |= SourceStatus.IsSyncing;
                }

                if (IsPlaying) {
                    st |= SourceStatus.IsPlaying;
                }

                if (IsInCollection) {
                    st |= SourceStatus.IsInCollection;
                }

                if (IsSetAvailableOffline) {
                    st |= SourceStatus.IsSetAvailableOffline;
                }

                // Reading IsOfflinePlayable here can fill its cache as a side effect.
                if (IsOfflinePlayable) {
                    st |= SourceStatus.IsOfflinePlayable;
                }

                return st;
            }
        }

        /// <summary>
        /// Only raises the notification; Status itself is rebuilt from the flags on each read.
        /// </summary>
        protected void InvalidateStatus ()
        {
            NotifyPropertyChanged ("Status");
        }
    }
}
