namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// Requests that one of the <see cref="PlayerCommand"/>s are executed by the player.
    /// </summary>
    public sealed class PlayerCommandMessage : Selbevio.Ipc.Message
    {
        public override int Type {
            get { return (int)MessageType.PlayerCommand; }
        }

        /// <summary>
        /// The <see cref="PlayerCommand"/> to execute.
        /// </summary>
        public PlayerCommand Command {
            // The command travels as its enum integer in IntArg1. Both ends must share the same
            // PlayerCommand numbering, because the cast accepts any value.
            get { return (PlayerCommand)IntArg1; }
            set { IntArg1 = (int)value; }
        }

        /// <summary>
        /// Value to be applied by <see cref="Command"/>.
        /// </summary>
        /// <remarks>
        /// Value is understood to
        /// contain an index number for <see cref="Selbevio.Player.Ipc.PlayerCommand.GetTrackRating"/> and
        /// <see cref="Selbevio.Player.Ipc.PlayerCommand.SetSourceFavorite"/>.
        /// <seealso cref="Selbevio.Player.Ipc.PlaybackController.SetFavorite(int)"/>
        /// </remarks>
        public int Value {
            // This is the second integer slot. What it means depends on Command, such as an index
            // for the commands listed above.
            get { return IntArg2; }
            set { IntArg2 = value; }
        }
    }
}
