/*
 * Base for the bus's own control messages: reserves the top 256 type IDs and stores a 64-bit Id in
 * the two integer arguments.
 */
using System;
using Hyena.Json;

namespace Selbevio.Ipc
{    
    public abstract class InternalMessage : Message
    {
        /// <summary>
        /// Int32.MaxValue - 255 leaves 256 IDs; MessageFactory rejects user registrations at or
        /// above it.
        /// </summary>
        protected internal static readonly int INTERNAL_TYPE_OFFSET = Int32.MaxValue - 255;
        
        private static readonly DateTime first_timestamp = DateTime.Now;
        private static volatile uint last_id = 0;
        
        protected ulong GenerateId ()
        {
            return (uint) (DateTime.Now - first_timestamp).TotalMilliseconds | last_id++;
        }

        protected InternalMessage ()
        {
        }
        
        public ulong Id {
            // IntArg1 holds the high 32 bits; casting IntArg2 to uint stops sign extension from
            // overwriting them.
            get { return ((ulong) IntArg1 << 32) | ((uint) IntArg2); }
            set {
                IntArg1 = (int)(value >> 32);
                IntArg2 = (int)value;
            }
        }
        
        public object Token { get; set; }
    }
}
