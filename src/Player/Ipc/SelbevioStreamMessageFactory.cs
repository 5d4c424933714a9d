using Selbevio.Ipc;

namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// A <see cref="Selbevio.Ipc.MessageFactory"/> designed to be used in conjunction with
    /// <see cref="Selbevio.Ipc.StreamMessageProcessor"/>.
    /// </summary>
    internal sealed class SelbevioStreamMessageFactory : StreamMessageFactory
    {
        public SelbevioStreamMessageFactory ()
        {
            // Registers every player message type at construction, so a bus built with this
            // factory can create all of them.
            MessageTypes.Register (this);
        }
    }
}
