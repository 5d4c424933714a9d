/*
 * Internal message a bus sends as its monitor stops; receivers drop the sender from their peer
 * table.
 */
using System;
using Hyena.Json;

namespace Selbevio.Ipc
{    
    public sealed class GoodbyeMessage : InternalMessage
    {
	    internal static readonly int InternalType = INTERNAL_TYPE_OFFSET + 2;
        public override int Type { get { return InternalType; } }

        public GoodbyeMessage ()
        {
        }
    }
}
