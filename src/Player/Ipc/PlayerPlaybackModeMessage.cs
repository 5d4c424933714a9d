/*
 * Carries the repeat mode in IntArg1 and the shuffle flag in IntArg2 as 0 or 1; any nonzero
 * IntArg2 reads back as true.
 */
using System;


namespace Selbevio.Player.Ipc
{
    public sealed class PlayerPlaybackModeMessage : Selbevio.Ipc.Message
    {
        public override int Type {
            get { return (int)MessageType.PlaybackMode; }
        }

        public RepeatMode RepeatMode {
            get { return (RepeatMode)IntArg1; }
            set { IntArg1 = (int)value; }
        }

        public bool Shuffle {
            get { return Convert.ToBoolean(IntArg2); }
            set { IntArg2 = Convert.ToInt32(value); }
        }
    }
}
