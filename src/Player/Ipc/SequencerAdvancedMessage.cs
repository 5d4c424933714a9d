using Hyena.Json;

using Selbevio.Data;

namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// Notifies that the sequencer has advanced to the next track in the source (maybe).
    /// </summary>
    public sealed class SequencerAdvancedMessage : Selbevio.Ipc.Message
    {
        public override int Type {
            get { return (int)MessageType.SequencerAdvanced; }
        }

        /// <summary>
        /// Gets or sets the response from the sequencer regarding advancing to the next track.
        /// </summary>
        public SequencerResponse Response {
            // This class reads only IntArg2, where the sequencer response is stored as its enum
            // integer.
            get { return (SequencerResponse)IntArg2; }
            set { IntArg2 = (int)value; }
        }

        /// <summary>
        /// The key of the <see cref="Selbevio.Data.Track"/> the <see cref="Selbevio.Data.ITrackSequencer"/> set as its
        /// current track after advancing to the next track in the <see cref="Selbevio.Data.ITrackSequencer.Source"/>.
        /// </summary>
        /// <remarks>
        /// A key is provided instead of just the resulting track itself so the backend can first register and
        /// produce the appropriate stream for the track before the backend responds to the sequencer advancment
        /// attempt. Once the backend knows the track exists by the given key, it proceeds.
        /// </remarks>
        public PlaybackKey CurrentTrackKey {
            // A PlaybackKey travels as a JSON object under "CurrentTrackKey", not as a string the
            // way ObjectKey fields do. Explicit conversions handle both directions.
            get { return (PlaybackKey)GetJsonData<JsonObject> ("CurrentTrackKey"); }
            set { SetJsonData ("CurrentTrackKey", (JsonObject)value); }
        }
    }
}
