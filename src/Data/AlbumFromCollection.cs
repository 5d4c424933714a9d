/*
 * Album entry as held in a user's collection, adding the key of the underlying catalog album read
 * from "albumKey" after the base album fields. RootObjectKey returns that key, so root-key
 * comparisons refer to the catalog album rather than to this entry's own key.
 */
using Hyena.Json;
using Selbevio.Net;

namespace Selbevio.Data
{
    public class AlbumFromCollection : Album
    {
        public AlbumFromCollection (ObjectKey key) : base (key)
        {
        }

        public AlbumFromCollection (JsonObject data) : base (data)
        {
        }

        protected override void CopyData (JsonObject data)
        {
            base.CopyData (data);
            AlbumKey = data.GetKey (AlbumKey, "albumKey");
        }

        public override ObjectKey RootObjectKey {
            get { return AlbumKey; }
        }

        private ObjectKey album_key;

        [SelbevioField ("albumKey", false)]
        public ObjectKey AlbumKey {
            get { return album_key; }
            set {
                if (value != album_key) {
                    album_key = value;
                    NotifyPropertyChanged ("AlbumKey");
                }
            }
        }
    }
}
