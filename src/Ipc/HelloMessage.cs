/*
 * Internal message a bus sends at start; it is the only message committed while no peers are
 * known.
 */
using System;
using Hyena.Json;

namespace Selbevio.Ipc
{    
    public sealed class HelloMessage : InternalMessage
    {
	    internal static readonly int InternalType = INTERNAL_TYPE_OFFSET + 1;
        public override int Type { get { return InternalType; } }

        public HelloMessage ()
        {
        }
    }
}
