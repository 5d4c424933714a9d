/*
 * Update for tracks added to a collection, carrying the albums listed under "albums", each
 * resolved through ModelFactory so it shares the cached Album instance for its key. Albums stays
 * null when the payload has no such array.
 */
using System.Linq;
using Hyena.Json;
using Selbevio.Data.Models;

namespace Selbevio.Data.Updates
{
    public class AddTrackToCollectionUpdate : Update
    {
        public AddTrackToCollectionUpdate (JsonObject data) : base (data)
        {
            dynamic arg;
            if (data.TryGetValue ("albums", out arg)) {
                Albums = ((JsonArray)arg).Select (album => ModelFactory.Load<Album> ((JsonObject)album)).ToArray ();
            }
        }

        private Album[] albums;

        public Album[] Albums {
            get { return albums; }
            set {
                if (albums != value) {
                    albums = value;
                    NotifyPropertyChanged ("Albums");
                }
            }
        }
    }
}
