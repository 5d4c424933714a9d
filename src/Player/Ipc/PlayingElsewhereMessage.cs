namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// Notifies that the current user has initiated playback from a different device, terminating
    /// playback on this computer.
    /// </summary>
    /// <see cref="Selbevio.Player.Ipc.TrackPlaybackErrorMessage.PlaybackInfoError"/>
    public sealed class PlayingElsewhereMessage : TrackPlaybackErrorMessage
    {
        public PlayingElsewhereMessage ()
        {
            // Set here so handlers that read PlaybackInfoError see this case. Type still reports
            // the separate PlayingElsewhere id.
            PlaybackInfoError = TrackPlaybackInfoError.PlayingElsewhere;
        }

        public override int Type {
            get { return (int)MessageType.PlayingElsewhere; }
        }
    }
}
