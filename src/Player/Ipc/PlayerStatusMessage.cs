namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// Notifies that the current <see cref="Selbevio.Player.PlayerStatus"/> has changed.
    /// </summary>
    public sealed class PlayerStatusMessage : Selbevio.Ipc.Message
    {
        /// <summary>
        /// Both statuses travel in the message's generic integer slots.
        /// </summary>
        public override int Type {
            get { return (int)MessageType.PlayerStatus; }
        }

        /// <summary>
        /// The <see cref="Selbevio.Player.PlayerStatus"/> prior to this status change.
        /// </summary>
        public PlayerStatus PreviousStatus {
            // IntArg1 holds the previous status and IntArg2 the current one.
            get { return (PlayerStatus)IntArg1; }
            set { IntArg1 = (int)value; }
        }

        /// <summary>
        /// The <see cref="Selbevio.Player.PlayerStatus"/> after the status change.
        /// </summary>
        public PlayerStatus CurrentStatus {
            get { return (PlayerStatus)IntArg2; }
            set { IntArg2 = (int)value; }
        }
    }
}
