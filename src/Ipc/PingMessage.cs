/*
 * Internal liveness probe carrying a generated Id; each receiving bus answers with a PongMessage.
 */
using System;
using Hyena.Json;

namespace Selbevio.Ipc
{    
    public sealed class PingMessage : InternalMessage
    {
	    internal static readonly int InternalType = INTERNAL_TYPE_OFFSET + 3;
        public override int Type { get { return InternalType; } }

        public PingMessage ()
        {
            Id = GenerateId ();
        }
    }
}
