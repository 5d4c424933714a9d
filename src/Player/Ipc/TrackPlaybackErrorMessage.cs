namespace Selbevio.Player.Ipc
{
    public class TrackPlaybackErrorMessage : ErrorMessage
    {
        public TrackPlaybackErrorMessage ()
        {
        }

        public override int Type {
            get { return (int)MessageType.TrackPlaybackError; }
        }

        /// <summary>
        /// Gets or sets the error encountered by the streaming service providing the track to be played.
        /// </summary>
        public TrackPlaybackInfoError PlaybackInfoError {
            // The error code goes in IntArg2 because IntArg1 already holds StopPlayback from
            // ErrorMessage.
            get { return (TrackPlaybackInfoError)IntArg2; }
            set { IntArg2 = (int)value; }
        }

        /// <summary>
        /// Gets or sets the index of the track in <see cref="Selbevio.Player.Backend.Selbevio2MediaFile.PlayingSource"/>
        /// causing the error.
        /// </summary>
        public int Index {
            // Stored in the JSON under "TrackIndex", since both integer slots are already taken.
            get { return GetJsonData<int> ("TrackIndex"); }
            set { SetJsonData ("TrackIndex", value); }
        }
    }
}
