// Replacement for part of the Hyena library (Banshee's utility library), written from the callers in src/.
// Log: the static logger every src/ file uses, Log.X (tag, [exception,] format, args...). Entries are printed to
// Console.Error (a host may redirect it with Console.SetError) and handed to Log.Handler (ApplicationProcess sets it
// to write its JSON log file).
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Hyena
{
    public enum LogEntryType
    {
        Debug,
        Info,
        Warning,
        Error,
        Wtf
    }

    public class LogEntry
    {
        internal LogEntry (LogEntryType priority, string tag, string message, Exception exception)
        {
            Priority = priority;
            Tag = tag;
            FormattedMessage = message;
            Exception = exception;
            Time = DateTime.UtcNow - DateTimeExtensions.Epoch;
        }

        // Time since the Unix epoch (UTC) at which the entry was made.
        public TimeSpan Time { get; private set; }
        public LogEntryType Priority { get; private set; }
        public string Tag { get; private set; }
        public string FormattedMessage { get; private set; }
        public Exception Exception { get; private set; }
    }

    public static class Log
    {
        private static readonly object sync = new object ();

        [ThreadStatic]
        private static bool in_handler;

        // Receives every entry (ApplicationProcess.Initialize sets it). Called under the log lock, one entry at a time.
        public static Action<LogEntry> Handler { get; set; }

        public static void Info (string tag, string format, params object [] args)
        {
            Commit (LogEntryType.Info, tag, null, format, args);
        }

        public static void Info (string tag, Exception e, string format, params object [] args)
        {
            Commit (LogEntryType.Info, tag, e, format, args);
        }

        public static void Warning (string tag, string format, params object [] args)
        {
            Commit (LogEntryType.Warning, tag, null, format, args);
        }

        public static void Warning (string tag, Exception e, string format, params object [] args)
        {
            Commit (LogEntryType.Warning, tag, e, format, args);
        }

        public static void Error (string tag, string format, params object [] args)
        {
            Commit (LogEntryType.Error, tag, null, format, args);
        }

        public static void Error (string tag, Exception e, string format, params object [] args)
        {
            Commit (LogEntryType.Error, tag, e, format, args);
        }

        // "What a terrible failure": a condition that should never happen.
        public static void Wtf (string tag, string format, params object [] args)
        {
            Commit (LogEntryType.Wtf, tag, null, format, args);
        }

        public static void Wtf (string tag, Exception e, string format, params object [] args)
        {
            Commit (LogEntryType.Wtf, tag, e, format, args);
        }

        // Disposing the result logs the message with the time elapsed since this call.
        public static IDisposable DebugTimer (string tag, string format, params object [] args)
        {
            return new LogTimer (LogEntryType.Debug, tag, Format (format, args));
        }

        public static IDisposable InfoTimer (string tag, string format, params object [] args)
        {
            return new LogTimer (LogEntryType.Info, tag, Format (format, args));
        }

        private static string Format (string format, object [] args)
        {
            if (format == null) {
                return String.Empty;
            }
            if (args == null || args.Length == 0) {
                return format;
            }
            try {
                return String.Format (CultureInfo.InvariantCulture, format, args);
            } catch (FormatException) {
                return format + " [" + String.Join (", ", args) + "]";
            }
        }

        private static void Commit (LogEntryType type, string tag, Exception e, string format, object [] args)
        {
            Commit (new LogEntry (type, tag, Format (format, args), e));
        }

        private static void Commit (LogEntry entry)
        {
            var line = new StringBuilder ();
            line.Append ('[').Append (DateTime.Now.ToString ("HH:mm:ss.fff", CultureInfo.InvariantCulture));
            line.Append (' ').Append (entry.Priority).Append ("] ");
            line.Append (entry.Tag).Append (": ").Append (entry.FormattedMessage);
            if (entry.Exception != null) {
                line.Append (Environment.NewLine).Append (entry.Exception);
            }

            lock (sync) {
                try {
                    Console.Error.WriteLine (line.ToString ());
                } catch (Exception) {
                    // Nowhere left to report it
                }

                var handler = Handler;
                if (handler == null || in_handler) {
                    return;
                }
                in_handler = true;
                try {
                    handler (entry);
                } catch (Exception e) {
                    try {
                        Console.Error.WriteLine ("[Log] Handler failed: {0}", e);
                    } catch (Exception) {
                    }
                } finally {
                    in_handler = false;
                }
            }
        }

        private class LogTimer : IDisposable
        {
            private readonly LogEntryType type;
            private readonly string tag;
            private readonly string message;
            private readonly Stopwatch watch = Stopwatch.StartNew ();
            private int disposed;

            public LogTimer (LogEntryType type, string tag, string message)
            {
                this.type = type;
                this.tag = tag;
                this.message = message;
            }

            public void Dispose ()
            {
                if (System.Threading.Interlocked.Exchange (ref disposed, 1) != 0) {
                    return;
                }
                watch.Stop ();
                Commit (new LogEntry (type, tag, String.Format (CultureInfo.InvariantCulture,
                    "{0}: {1:0.000} ms", message, watch.Elapsed.TotalMilliseconds), null));
            }
        }
    }
}
