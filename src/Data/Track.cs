/*
 * Models a single track as a Source with artist, album, album-artist, track-number and download
 * fields, copied from JSON after the shared ones. Its Tracks list holds only the track itself, is
 * built on first read, and ignores assignment. As a result, Tracks is never null for a track. The
 * collection and offline flags come from the current user's collection on each read, replacing
 * Source's defaults.
 */
namespace Selbevio.Data {
    using System;

    using Selbevio.Data.Models;
    using Hyena.Json;

    public class Track : Source {
        bool can_download_album_only;
        bool can_download;
        ObjectKey artist_key;
        ObjectKey album_key;
        string artist_name;
        string album_name;
        ObjectKey album_artist_key;
        string album_artist_name;
        Uri album_uri;
        int track_number;
        bool is_on_compilation;
        /// <summary>
        /// A private list of its own, separate from Source's cache, used only by the Tracks
        /// override below.
        /// </summary>
        ListModel<Track> tracks;

        public Track (ObjectKey key) : base (key) { }
        public Track (JsonObject data) : base (data) { }

        [SelbevioField ("canDownloadAlbumOnly")]
        public bool CanDownloadAlbumOnly {
            get { return can_download_album_only; }
            set { if (value != can_download_album_only) { can_download_album_only = value; NotifyPropertyChanged ("CanDownloadAlbumOnly"); } }
        }

        [SelbevioField ("canDownload")]
        public bool CanDownload {
            get { return can_download; }
            set { if (value != can_download) { can_download = value; NotifyPropertyChanged ("CanDownload"); } }
        }

        [SelbevioField ("artistKey")]
        public ObjectKey ArtistKey {
            get { return artist_key; }
            set { if (value != artist_key) { artist_key = value; NotifyPropertyChanged ("ArtistKey"); } }
        }

        [SelbevioField ("albumKey")]
        public ObjectKey AlbumKey {
            get { return album_key; }
            set { if (value != album_key) { album_key = value; NotifyPropertyChanged ("AlbumKey"); } }
        }

        [SelbevioField ("artist")]
        public string ArtistName {
            get { return artist_name; }
            set { if (value != artist_name) { artist_name = value; NotifyPropertyChanged ("ArtistName"); } }
        }

        [SelbevioField ("album")]
        public string AlbumName {
            get { return album_name; }
            set { if (value != album_name) { album_name = value; NotifyPropertyChanged ("AlbumName"); } }
        }

        [SelbevioField ("albumArtistKey")]
        public ObjectKey AlbumArtistKey {
            get { return album_artist_key; }
            set { if (value != album_artist_key) { album_artist_key = value; NotifyPropertyChanged ("AlbumArtistKey"); } }
        }

        [SelbevioField ("albumArtist")]
        public string AlbumArtistName {
            get { return album_artist_name; }
            set { if (value != album_artist_name) { album_artist_name = value; NotifyPropertyChanged ("AlbumArtistName"); } }
        }

        [SelbevioField ("albumUrl")]
        public Uri AlbumUri {
            get { return album_uri; }
            set { if (value != album_uri) { album_uri = value; NotifyPropertyChanged ("AlbumUri"); } }
        }

        [SelbevioField ("trackNum")]
        public int TrackNumber {
            get { return track_number; }
            set { if (value != track_number) { track_number = value; NotifyPropertyChanged ("TrackNumber"); } }
        }

        [SelbevioField ("isOnCompilation", IsDetailed = true)]
        public bool IsOnCompilation {
            get { return is_on_compilation; }
            set { if (value != is_on_compilation) { is_on_compilation = value; NotifyPropertyChanged ("IsOnCompilation"); } }
        }

        public override ListModel<Track> Tracks {
            get {
                if (tracks == null) {
                    // Built lazily with this track as its only item, then marked done loading
                    // before it is returned.
                    tracks = new ListModel<Track> { this };
                    tracks.DoneLoading (true);
                }
                return tracks;
            }
            // The setter ignores writes, so the Tracks assignment in Source.CopyData from a tracks
            // array has no effect on a Track and raises no Tracks or Duration notification.
            set { }
        }

        protected override void CopyData (JsonObject data)
        {
            // The base copy runs first: the Source fields, then their Status notification, then
            // these track fields.
            base.CopyData (data);

            CanDownloadAlbumOnly = data.GetValueOrFallback<bool> (CanDownloadAlbumOnly, "canDownloadAlbumOnly");
            CanDownload = data.GetValueOrFallback<bool> (CanDownload, "canDownload");
            ArtistName = data.GetValueOrFallback<string> (ArtistName, "artist");
            AlbumName = data.GetValueOrFallback<string> (AlbumName, "album");
            AlbumArtistName = data.GetValueOrFallback<string> (AlbumArtistName, "albumArtist");
            // TrackNumber is read from the trackNum key as an int, with the current number passed
            // as the fallback.
            TrackNumber = data.GetValueOrFallback<int> (TrackNumber, "trackNum");

            // Keys are read after the names, and each GetKey call receives the current key as its
            // first argument.
            ArtistKey = data.GetKey (ArtistKey, "artistKey");
            AlbumKey = data.GetKey (AlbumKey, "albumKey");
            AlbumArtistKey = data.GetKey (AlbumArtistKey, "albumArtistKey");
            // The ?? keeps the current album URI when GetUri returns null.
            AlbumUri = data.GetUri ("albumUrl") ?? AlbumUri;
        }

        public override bool IsInCollection {
            get {
                // False when there is no current user or collection; otherwise the collection
                // decides, replacing Source's constant false.
                return Session.CurrentUser != null && Session.CurrentUser.Collection != null &&
                    Session.CurrentUser.Collection.IsInCollection (this);
            }
        }

        public override bool IsSetAvailableOffline {
            get {
                // The offline setting comes only from the collection, not from IsOfflinePlayable
                // or the sync coordinator as in Source.
                return Session.CurrentUser != null && Session.CurrentUser.Collection != null &&
                    Session.CurrentUser.Collection.IsSetOffline (this);
            }
        }
    }
}
