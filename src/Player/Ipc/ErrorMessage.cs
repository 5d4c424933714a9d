/*
 * Base for error notifications: a stop-playback flag packed into IntArg1, plus the track key and
 * message text kept as string entries in the message JSON.
 */
using Selbevio.Data;
using Selbevio.Ipc;

namespace Selbevio.Player.Ipc
{
    public abstract class ErrorMessage : Message
    {
        public bool StopPlayback {
            // Any nonzero IntArg1 reads back as true.
            get { return IntArg1 == 0 ? false : true; }
            set { IntArg1 = value ? 1 : 0; }
        }

        public ObjectKey TrackKey {
            get { return (ObjectKey)GetJsonData<string> ("TrackKey"); }
            set { SetJsonData ("TrackKey", (string)value); }
        }

        public string Message {
            get { return GetJsonData<string> ("Message"); }
            set { SetJsonData ("Message", value); }
        }
    }
}
