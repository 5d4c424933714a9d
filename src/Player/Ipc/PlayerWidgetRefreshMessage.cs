namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// Notifies that the front-end player (the song controls) should refresh and display their currently state.
    /// </summary>
    /// <remarks>
    /// If <see cref="Selbevio.Player.Ipc.PlayerStatusMessage"/>s are being sent to the frontend, it already
    /// knows when to update its player widget. This is used by <see cref="Selbevio.Player.Ipc.PlaybackController"/>
    /// to set the initial status of the widget when the <see cref="Selbevio.Player.Ipc.PlaybackController"/> is
    /// created.
    /// </remarks>
    public sealed class PlayerWidgetRefreshMessage : Selbevio.Ipc.Message
    {
        /// <summary>
        /// No integer arguments or JSON are set. The type id by itself is the whole request to
        /// refresh the widget.
        /// </summary>
        public override int Type {
            get { return (int)MessageType.PlayerWidgetRefresh; }
        }
    }
}
