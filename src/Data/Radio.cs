/*
 * Models a radio station as a Source carrying an artist name and a reload-on-repeat flag, both
 * copied from JSON after the shared Source fields.
 */
namespace Selbevio.Data {
    using Hyena.Json;

    public class Radio : Source {
        private string artist_name;
        private bool reload_on_repeat;

        public Radio (ObjectKey key) : base (key) { }
        public Radio (JsonObject data) : base (data) { }

        [SelbevioField ("artistName")]
        public string ArtistName {
            get { return artist_name; }
            set { if (value != artist_name) { artist_name = value; NotifyPropertyChanged ("ArtistName"); } }
        }

        [SelbevioField ("reloadOnRepeat")]
        public bool ReloadOnRepeat {
            get { return reload_on_repeat; }
            set { if (value != reload_on_repeat) { reload_on_repeat = value; NotifyPropertyChanged ("ReloadOnRepeat"); } }
        }

        protected override void CopyData (JsonObject data)
        {
            // The base copy comes first, so the shared fields and the Status notification are
            // handled before these two keys are read.
            base.CopyData (data);

            ArtistName = data.GetValueOrFallback<string> (ArtistName, "artistName");
            ReloadOnRepeat = data.GetValueOrFallback<bool> (ReloadOnRepeat, "reloadOnRepeat");
        }
    }
}
