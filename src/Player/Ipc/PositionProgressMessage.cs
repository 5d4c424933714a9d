using System;

namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// Notifies that the position in the currently playing track has changed.
    /// </summary>
    public sealed class PositionProgressMessage : Selbevio.Ipc.Message
    {
        public override int Type {
            get { return (int)MessageType.PositionProgress; }
        }

        /// <summary>
        /// Gets or sets the position in the currently playing track.
        /// </summary>
        public TimeSpan Position {
            // Milliseconds are held in a 32-bit int, so about 24.8 days (2,147,483,647 ms) is the
            // largest value that fits.
            get { return TimeSpan.FromMilliseconds(IntArg1); }
            // Rounded to the nearest millisecond, so 1234.6 ms is stored as 1235. Math.Round
            // rounds halves to even, so 1234.5 becomes 1234.
            set { IntArg1 = (int)Math.Round(value.TotalMilliseconds); }
        }

        /// <summary>
        /// Gets or sets the duration of the currently playing track.
        /// </summary>
        public TimeSpan Duration {
            get { return TimeSpan.FromMilliseconds(IntArg2); }
            // Duration uses the same millisecond encoding as Position, in IntArg2, with the same
            // range limit.
            set { IntArg2 = (int)Math.Round(value.TotalMilliseconds); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not this progress notification is a result of a <see cref="Position"/> seek request.
        /// </summary>
        /// <remarks>
        /// <see cref="Selbevio.Player.Ipc.PlaybackController"/> sends this flag to differentiate between a position
        /// progress update and one caused by a seek request. The front-end player widget will laggingly update
        /// the scrub bar to the backend's position as it receives progress updates from the backend. When it
        /// receives an update from the backend that indicates this flag, it knows something unnatural has
        /// happened in the player's playback, causing the player widget to stop queueing visual updates from
        /// this progress notification, immediately jumping to the position indicated.
        /// </remarks>
        public bool FromSeek {
            // Kept in the JSON under "PositionFromSeek" because both integer slots already hold
            // the times.
            get { return GetJsonData<bool> ("PositionFromSeek"); }
            set { SetJsonData ("PositionFromSeek", value); }
        }
    }
}
