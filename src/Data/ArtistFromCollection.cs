/*
 * Artist entry as held in a user's collection, with the catalog artist's key read from "artistKey"
 * after the base artist fields. RootObjectKey returns that key, and it is what
 * Artist.IsCompilationArtist compares, so a collection entry is recognised through the catalog
 * artist it refers to.
 */
using Hyena.Json;

namespace Selbevio.Data
{
    public class ArtistFromCollection : Artist
    {
        public ArtistFromCollection (ObjectKey key) : base (key)
        {
        }

        public ArtistFromCollection (JsonObject data) : base (data)
        {
        }

        protected override void CopyData (JsonObject data)
        {
            base.CopyData (data);
            ArtistKey = data.GetKey (ArtistKey, "artistKey");
        }

        public override ObjectKey RootObjectKey {
            get { return ArtistKey; }
        }

        private ObjectKey artist_key;

        [SelbevioField ("artistKey", false)]
        public ObjectKey ArtistKey {
            get { return artist_key; }
            set {
                if (value != artist_key) {
                    artist_key = value;
                    NotifyPropertyChanged ("ArtistKey");
                }
            }
        }
    }
}
