/*
 * Gives each concrete process a static handle to itself and sends every log entry to a per-process
 * stream as one JSON object per line. A subclass supplies the stream and the memory figures, then
 * calls Initialize, which builds the serializer and installs OnLogEntry as Log.Handler. From then
 * on each entry is stamped with the process's memory usage, its limit and the managed heap size,
 * and is flushed at once.
 */
using System;
using System.IO;

using Hyena;
using Hyena.Json;

namespace Selbevio
{
    public abstract class ApplicationProcess
    {
        private const string TAG = "ApplicationProcess";

        protected abstract Stream OpenLogStream ();

        private Stream log_stream;
        private JsonLogSerializer log_serializer;

        public abstract string ProcessName { get; }
        public abstract long CurrentMemoryUsage { get; }
        public abstract long MemoryUsageLimit { get; }
        public abstract long DeviceTotalMemory { get; }

        /// <summary>
        /// The base constructor sets this, so it holds whichever subclass instance was constructed
        /// last, even before that instance's own constructor body has run.
        /// </summary>
        public static ApplicationProcess Current { get; private set; } = null;

        public ApplicationProcess()
        {
            ApplicationProcess.Current = this;
        }

        /// <summary>
        /// The subclass must call this once OpenLogStream and the memory properties can be served.
        /// A null stream leaves the serializer unset, so the handler still receives entries but
        /// writes them nowhere.
        /// </summary>
        protected void Initialize()
        {
            log_stream = OpenLogStream();
            if(log_stream != null) {
                log_serializer = new JsonLogSerializer(log_stream);
            }

            Log.Handler = OnLogEntry;

            Log.Info (TAG, "Created '{0}' process", ProcessName);
        }

        private void OnLogEntry(LogEntry entry)
        {
            // All three figures are sampled for every entry, even when nothing will be written;
            // GC.GetTotalMemory(false) reads the heap size without forcing a collection.
            var usage = CurrentMemoryUsage;
            var limit = MemoryUsageLimit;
            var total = GC.GetTotalMemory(false);

            if(log_serializer != null) {
                log_serializer.Serialize(ProcessName, entry, usage, limit, total);
            }
        }

        private class JsonLogSerializer : SerializerBase
        {
            private StreamWriter writer;

            public JsonLogSerializer (Stream stream)
            {
                writer = CreateJsonStreamWriter (stream);
            }

            /// <summary>
            /// Keys go out in the order time, type, tag, message, exception (only when one is
            /// attached), mem-usage, mem-limit, mem-gc. Passing last for mem-gc drops the trailing
            /// comma, and the flush puts each line on the stream before Serialize returns.
            /// </summary>
            public void Serialize(string processName, LogEntry entry, long currentMemoryUsage, long memoryUsageLimit, long gcTotalMemory)
            {
                writer.Write ('{');
                WriteItem ("time", entry.Time.TotalSeconds);
                WriteItem ("type", entry.Priority.ToString ());
                WriteItem ("tag", entry.Tag);
                WriteItem ("message", entry.FormattedMessage);
                if(entry.Exception != null) {
                    WriteItem ("exception", entry.Exception.ToString ());
                }
                WriteItem("mem-usage", currentMemoryUsage);
                WriteItem("mem-limit", memoryUsageLimit);
                WriteItem("mem-gc", gcTotalMemory, true);
                writer.Write ('}');
                writer.Write ('\n');
                writer.Flush ();
            }

            private void WriteItem(string key, string value, bool last = false)
            {
                SerializeString (writer, key);
                writer.Write (':');
                SerializeString (writer, value);
                if(!last) writer.Write (',');
            }

            private void WriteItem(string key, long value, bool last = false)
            {
                SerializeString (writer, key);
                writer.Write (':');
                writer.Write (value);
                if(!last) writer.Write (',');
            }

            private void WriteItem(string key, double value, bool last = false)
            {
                SerializeString (writer, key);
                writer.Write (':');
                writer.Write (value);
                if(!last) writer.Write (',');
            }
        }
    }
}
