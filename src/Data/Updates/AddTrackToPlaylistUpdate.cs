/*
 * Update for a track added to a playlist, resolving the "playlist" object through ModelFactory
 * into the shared Playlist instance. That object needs "type" and "key" properties or loading
 * throws; without a "playlist" entry, Playlist stays null.
 */
using Hyena.Json;
using Selbevio.Data.Models;

namespace Selbevio.Data.Updates
{
    public class AddTrackToPlaylistUpdate : Update
    {
        public AddTrackToPlaylistUpdate (JsonObject data) : base (data)
        {
            dynamic arg;
            if (data.TryGetValue ("playlist", out arg)) {
                Playlist = ModelFactory.Load<Playlist> ((JsonObject)arg);
            }
        }

        private Playlist playlist;

        public Playlist Playlist {
            get { return playlist; }
            set {
                if (playlist != value) {
                    playlist = value;
                    NotifyPropertyChanged ("Playlist");
                }
            }
        }
    }
}
