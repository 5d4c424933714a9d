/*
 * Album is a catalog object whose extra fields (artist name and key, display and release dates,
 * compilation flag) are filled from a JSON payload by CopyData and exposed as change-notifying
 * properties. CopyData runs the base copy first, then reads each field with the property's current
 * value passed as the fallback argument. IsInCollection asks the current session user's
 * collection, so its answer depends on shared session state rather than on the album's own fields.
 */
using System;
using Hyena;
using Hyena.Json;

namespace Selbevio.Data
{
    public class Album : Source
    {
        public Album (ObjectKey key) : base (key)
        {
        }

        public Album (JsonObject data) : base (data)
        {
        }

        /// <summary>
        /// Each read uses the same JSON name that the property's SelbevioField attribute declares,
        /// so a new field needs both a matching attribute and a matching read here.
        /// </summary>
        protected override void CopyData (JsonObject data)
        {
            base.CopyData (data);
            ArtistName = data.GetValueOrFallback<string> (ArtistName, "artist");
            ArtistKey = data.GetKey (ArtistKey, "artistKey");
            DisplayDate = data.GetValueOrFallback<string> (DisplayDate, "displayDate");
            ReleaseDate = data.GetValueOrFallback<DateTime> (ReleaseDate, "releaseDate");
            IsCompilation = data.GetValueOrFallback<bool> (IsCompilation, "isCompilation");
        }

        public override bool IsInCollection {
            get {
                // Returns false when there is no signed-in user or that user has no collection;
                // otherwise the collection decides membership for this instance.
                return Session.CurrentUser != null && Session.CurrentUser.Collection != null &&
                       Session.CurrentUser.Collection.IsInCollection (this);
            }
        }

        private ObjectKey artist_key;

        [SelbevioField ("artistKey", false)]
        public ObjectKey ArtistKey {
            get { return artist_key; }
            set {
                // Setters only store and notify when the value actually changes, so re-copying a
                // payload whose values are already held raises no events.
                if (value != artist_key) {
                    artist_key = value;
                    NotifyPropertyChanged ("ArtistKey");
                }
            }
        }

        private string artist_name;

        [SelbevioField ("artist", false)]
        public string ArtistName {
            get { return artist_name; }
            set {
                if (value != artist_name) {
                    artist_name = value;
                    NotifyPropertyChanged ("ArtistName");
                }
            }
        }

        private DateTime release_date;

        [SelbevioField ("releaseDate", false)]
        public DateTime ReleaseDate {
            get { return release_date; }
            set {
                if (value != release_date) {
                    release_date = value;
                    NotifyPropertyChanged ("ReleaseDate");
                }
            }
        }

        private string display_date;

        [SelbevioField ("displayDate", false)]
        public string DisplayDate {
            get { return display_date; }
            set {
                if (value != display_date) {
                    display_date = value;
                    NotifyPropertyChanged ("DisplayDate");
                }
            }
        }

        private bool is_compilation;

        [SelbevioField ("isCompilation", false, IsDetailed = true)]
        public bool IsCompilation {
            get { return is_compilation; }
            set {
                if (value != is_compilation) {
                    is_compilation = value;
                    NotifyPropertyChanged ("IsCompilation");
                }
            }
        }
    }
}
