/*
 * Notifies of a resequenced source: it inherits the track key list and adds the source key, stored
 * as a JSON string, and the current track key, stored as a nested JSON object.
 */
using Hyena.Json;

using Selbevio.Data;

namespace Selbevio.Player.Ipc
{
    public sealed class SequencerResequencedMessage : TrackKeysMessage
    {
        public override int Type {
            get { return (int)MessageType.SequencerResequenced; }
        }

        public ObjectKey SourceKey {
            get { return (ObjectKey)GetJsonData<string> ("SourceKey"); }
            set { SetJsonData ("SourceKey", (string)value); }
        }

        public PlaybackKey CurrentTrackKey {
            get { return (PlaybackKey)GetJsonData<JsonObject> ("CurrentTrackKey"); }
            set { SetJsonData ("CurrentTrackKey", (JsonObject)value); }
        }
    }
}
