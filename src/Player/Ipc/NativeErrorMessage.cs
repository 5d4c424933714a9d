namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// Notifies that the backend player enountered an error.
    /// </summary>
    /// <remarks>
    /// Expect this message when the backend player fails to play a track, or when it encounters a serious
    /// system error.
    /// </remarks>
    public sealed class NativeErrorMessage : ErrorMessage
    {
        /// <summary>
        /// This adds nothing to ErrorMessage; the NativeError id alone sets it apart from the other
        /// error messages.
        /// </summary>
        public override int Type {
            get { return (int)MessageType.NativeError; }
        }
    }
}
