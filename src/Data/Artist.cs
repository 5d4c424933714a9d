/*
 * Artist is a catalog object that copies a radio flag, an album count, radio and top-songs keys
 * and an artist name from JSON, and derives a sort name that ignores a leading English article.
 * CopyData runs the base copy before reading its own fields.
 */
using System;
using Hyena.Json;
using Selbevio.Net;
using Selbevio.Local;

namespace Selbevio.Data
{
    public class Artist : Source
    {
        public Artist (ObjectKey key) : base (key)
        {
        }

        public Artist (JsonObject data) : base (data)
        {
        }

        protected override void CopyData (JsonObject data)
        {
            base.CopyData (data);
            HasRadio = data.GetValueOrFallback<bool> (HasRadio, "hasRadio");
            // Both "albumCount" and "album_count" are passed as candidate keys for the count.
            AlbumCount = data.GetValueOrFallback<long> (AlbumCount, "albumCount", "album_count");
            RadioKey = data.GetKey (RadioKey, "radioKey");
            TopSongsKey = data.GetKey (TopSongsKey, "topSongsKey");
            // The current Name, converted to an ObjectKey, is the fallback; the result is
            // converted back to a string.
            ArtistName = (string)data.GetKey ((ObjectKey)Name, "artistName");
        }

        /// <summary>
        /// Drops a leading "The ", "A " or "An " (any case) only when at least one character
        /// follows it: "The Who" gives "Who" and "An Horse" gives "Horse", while "The " and "Abba"
        /// come back unchanged. The lowercased first character filters cases before the costlier
        /// StartsWith calls.
        /// </summary>
        public override string SortableNameFallback {
            get {
                // Name must be non-empty here, since its first character is read unconditionally.
                var c = char.ToLowerInvariant (Name[0]);
                if (c == 't' && Name.Length > 4 && Name.StartsWith ("the ", StringComparison.InvariantCultureIgnoreCase)) {
                    return Name.Substring (4);
                }
                if (c == 'a' && Name.Length > 2) {
                    if (Name.StartsWith ("a ", StringComparison.InvariantCultureIgnoreCase)) {
                        return Name.Substring (2);
                    } else if (Name.Length > 3 && Name.StartsWith ("an ", StringComparison.InvariantCultureIgnoreCase)) {
                        return Name.Substring (3);
                    }
                }
                return Name;
            }
        }

        public bool IsCompilationArtist {
            // Compares RootObjectKey, not the instance's own key, against one fixed key, so
            // collection entries are judged by the artist they point to.
            get { return RootObjectKey == (ObjectKey)"r62"; }
        }

        private string artist_name;

        [SelbevioField ("artistName", false)]
        public string ArtistName {
            get { return artist_name; }
            set {
                if (value != artist_name) {
                    artist_name = value;
                    NotifyPropertyChanged ("ArtistName");
                }
            }
        }

        private long album_count;

        [SelbevioField ("albumCount", false)]
        public long AlbumCount {
            get { return album_count; }
            set {
                if (value != album_count) {
                    album_count = value;
                    NotifyPropertyChanged ("AlbumCount");
                }
            }
        }

        private bool has_radio;

        [SelbevioField ("hasRadio", false)]
        public bool HasRadio {
            get { return has_radio; }
            set {
                if (value != has_radio) {
                    has_radio = value;
                    NotifyPropertyChanged ("HasRadio");
                }
            }
        }

        private ObjectKey radio_key;

        [SelbevioField ("radioKey", false)]
        public ObjectKey RadioKey {
            get { return radio_key; }
            set {
                if (value != radio_key) {
                    radio_key = value;
                    NotifyPropertyChanged ("RadioKey");
                }
            }
        }

        private ObjectKey top_songs_key;

        [SelbevioField ("topSongsKey", false)]
        public ObjectKey TopSongsKey {
            get { return top_songs_key; }
            set {
                if (value != top_songs_key) {
                    top_songs_key = value;
                    NotifyPropertyChanged ("TopSongsKey");
                }
            }
        }
    }
}
