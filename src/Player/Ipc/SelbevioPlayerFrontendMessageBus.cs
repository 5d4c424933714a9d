using Selbevio.Ipc;

namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// Frontend (player widget) <see cref="Selbevio.Ipc.MessageBus"/> for _2 player.
    /// </summary>
    public class SelbevioPlayerFrontendMessageBus : BackgroundThreadMessageBus
    {
        /// <summary>
        /// Both buses pass the same "SelbevioPlayer_2" name and a fresh factory, and differ in the
        /// role string.
        /// </summary>
        public SelbevioPlayerFrontendMessageBus ()
            : base (new SelbevioStreamMessageFactory (), "SelbevioPlayer_2", "Frontend")
        {
            // These two flags are set only on the frontend; the backend bus keeps the base class
            // settings.
            AlwaysSendMessages = true;
            ClearOnStart = true;
        }
    }

    /// <summary>
    /// Backend <see cref="Selbevio.Ipc.MessageBus"/> for _2 player.
    /// </summary>
    public class SelbevioPlayerBackendMessageBus : BackgroundThreadMessageBus
    {
        public SelbevioPlayerBackendMessageBus ()
            : base (new SelbevioStreamMessageFactory (), "SelbevioPlayer_2", "Backend")
        {
        }
    }
}
