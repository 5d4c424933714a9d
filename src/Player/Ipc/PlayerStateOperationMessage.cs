namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// Requests that the player performs an operation on its saved state.
    /// </summary>
    public sealed class PlayerStateOperationMessage : Selbevio.Ipc.Message
    {
        public override int Type {
            // The id is SavePlayerState whatever Operation holds, so receivers must read Operation
            // to know what to do.
            get { return (int)MessageType.SavePlayerState; }
        }

        public PlayerStateOperation Operation {
            get { return (PlayerStateOperation)IntArg1; }
            set { IntArg1 = (int)value; }
        }
    }
}
