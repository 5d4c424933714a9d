namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// Notifies that the tracks supporting offline playback has changed (the frontend player will update its state item/UI accordingly).
    /// </summary>
    public sealed class SyncedTracksChangedMessage : Selbevio.Ipc.Message
    {
        /// <summary>
        /// No arguments are set; the type id alone is the notification.
        /// </summary>
        public override int Type {
            get { return (int)MessageType.SyncedTracksChanged; }
        }
    }
}
