using System.Collections.Generic;

using Selbevio.Data;

namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// Requests that the <see cref="Selbevio.Data.Track"/>s specified become the <see cref="Selbevio.Data.ITrackSequencer.Source"/>
    /// loaded into the active <see cref="Selbevio.Data.ITrackSequencer"/>.
    /// </summary>
    public sealed class SourceLoadRequestMessage : TrackKeysMessage, ISourceLoadRequest
    {
        public override int Type {
            get { return (int)MessageType.SourceLoadRequest; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not playback should start immediately as loading
        /// is completed.
        /// </summary>
        public bool IsManualPlay {
            // Any nonzero IntArg1 reads as true, while the setter writes only 1 or 0.
            get { return IntArg1 == 0 ? false : true; }
            set { IntArg1 = value ? 1 : 0; }
        }

        /// <summary>
        /// Gets or sets the index that the track sequencer should set as current when loading is complete.
        /// </summary>
        public int TrackIndex {
            // An index into the TrackKeys order, stored in IntArg2. Nothing here checks that it
            // falls within that list.
            get { return IntArg2; }
            set { IntArg2 = value; }
        }

        /// <summary>
        /// The <see cref="Selbevio.Data.ObjectKey"/> of the <see cref="Selbevio.Data.ISource"/> being loaded.
        /// </summary>
        public ObjectKey SourceKey {
            get { return (ObjectKey)GetJsonData<string> ("SourceKey"); }
            set { SetJsonData ("SourceKey", (string)value); }
        }

        /// <summary>
        /// Exposes the inherited lazy TrackKeys sequence, so every enumeration reads the current
        /// JSON array again.
        /// </summary>
        IEnumerable<PlaybackKey> ISourceLoadRequest.TrackKeys {
            get { return TrackKeys; }
        }
    }
}
