/*
 * Internal reply to a ping that reuses its Id; the receiving bus consumes pongs without passing
 * them to subscribers.
 */
using System;
using Hyena.Json;

namespace Selbevio.Ipc
{    
    public sealed class PongMessage : InternalMessage
    {
	    internal static readonly int InternalType = INTERNAL_TYPE_OFFSET + 4;
        public override int Type { get { return InternalType; } }

        public PongMessage ()
        {
        }
        
        public PongMessage (PingMessage message)
        {
            Id = message.Id;
        }
    }
}
