namespace Selbevio.Player.Ipc
{
    public sealed class UriDecryptionFailureMessage : TrackPlaybackErrorMessage
    {
        public UriDecryptionFailureMessage ()
        {
            /*
             * When this occurs, the front-end player knows it must terminate playback because it should
             * mean our authentication configuration is hopelessly flawed.
             */
            PlaybackInfoError = TrackPlaybackInfoError.UriDecryptionFailure;
            // Set in the constructor so every instance starts with StopPlayback on. A sender can
            // still change it afterwards.
            StopPlayback = true;
        }

        public override int Type {
            get { return (int)MessageType.UriDecryptionFailure; }
        }
    }
}
