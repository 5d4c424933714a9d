/*
 * Carries the previous and current ConnectionStatus of a connection change as event data; only the
 * same assembly can build it, and both values stay fixed afterwards.
 */
using System;

using Selbevio.Net;

namespace Selbevio.Net.Secret
{
    public sealed class ConnectionStatusArgs : EventArgs
    {
        internal ConnectionStatusArgs (ConnectionStatus previousStatus, ConnectionStatus status)
        {
            PreviousStatus = previousStatus;
            CurrentStatus = status;
        }

        public ConnectionStatus PreviousStatus { get; private set; }
        public ConnectionStatus CurrentStatus { get; private set; }
    }
}
