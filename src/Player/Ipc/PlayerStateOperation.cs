namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// What a <see cref="PlayerStateOperationMessage"/> asks the backend to do with its saved state (sent as a number).
    /// </summary>
    public enum PlayerStateOperation
    {
        /// <summary>
        /// Sent as a number; the backend does nothing for unlisted values.
        /// </summary>
        Clear = 0,
        Restore = 1,
        Save = 2
    }
}
