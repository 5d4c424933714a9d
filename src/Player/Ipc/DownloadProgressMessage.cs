using System;

namespace Selbevio.Player.Ipc
{
    /// <summary>
    /// Notifies that the percentage currently downloaded has changed.
    /// </summary>
    public sealed class DownloadProgressMessage : Selbevio.Ipc.Message
    {
        public override int Type {
            get { return (int)MessageType.DownloadProgress; }
        }

        public double DownloadProgress {
            // The fraction is stored as whole ten-thousandths in IntArg1, so 0.4567 travels as
            // 4567. The setter truncates, so 0.45678 comes back as 0.4567.
            get { return (double)IntArg1 / 10000; }

            set { IntArg1 = (int)(value * 10000); }
        }
    }
}
