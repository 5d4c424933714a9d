// Replacement for part of the Hyena library (Banshee's utility library), written from the callers in src/.
// Timestamps kept in settings and sent to the server as whole seconds since the Unix epoch (UTC).
using System;

namespace Hyena
{
    public static class DateTimeExtensions
    {
        internal static readonly DateTime Epoch = new DateTime (1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Local (or unspecified) times are converted to UTC first.
        public static long ToSecondsSinceEpoch (this DateTime time)
        {
            return (long)Math.Floor ((time.ToUniversalTime () - Epoch).TotalSeconds);
        }

        // Returns a UTC DateTime (callers use ToLocalTime () on it).
        public static DateTime FromSecondsSinceEpoch (this long seconds)
        {
            return Epoch.AddSeconds (seconds);
        }
    }
}
