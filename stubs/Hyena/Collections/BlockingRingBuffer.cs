// Replacement for part of the Hyena library (Banshee's utility library), written from the callers in src/.
// BlockingRingBuffer: the bounded producer / consumer buffer AudioStreamManager gives each AudioStream
// (new BlockingRingBuffer<byte> (limit) { Blocking = true }). src/ only creates it; Write / Read / CompleteAdding /
// Clear / Count / Capacity are what the AudioStream (downloader on one thread, audio output on another) needs.
// With Blocking, Write waits for room and Read waits for data; without it both move only what they can at once.
using System;
using System.Threading;

namespace Hyena.Collections
{
    public class BlockingRingBuffer<T>
    {
        private readonly object sync = new object ();
        private readonly T [] items;
        private int start;
        private int count;
        private bool blocking;
        private bool adding_completed;

        public BlockingRingBuffer (int capacity)
        {
            if (capacity <= 0) {
                throw new ArgumentOutOfRangeException ("capacity");
            }
            items = new T [capacity];
        }

        public int Capacity {
            get { return items.Length; }
        }

        // Turning it off wakes the readers and writers that are waiting.
        public bool Blocking {
            get { lock (sync) { return blocking; } }
            set {
                lock (sync) {
                    blocking = value;
                    Monitor.PulseAll (sync);
                }
            }
        }

        // Writes length items; with Blocking waits until all are in (throws InvalidOperationException if
        // CompleteAdding () is called meanwhile). Returns the number written.
        public int Write (T [] buffer, int offset, int length)
        {
            CheckRange (buffer, offset, length);
            int written = 0;
            lock (sync) {
                while (written < length) {
                    if (adding_completed) {
                        throw new InvalidOperationException ("The buffer is complete for adding");
                    }
                    if (count == items.Length) {
                        if (!blocking) {
                            break;
                        }
                        Monitor.Wait (sync);
                        continue;
                    }
                    int end = (start + count) % items.Length;
                    int chunk = Math.Min (length - written, Math.Min (items.Length - count, items.Length - end));
                    Array.Copy (buffer, offset + written, items, end, chunk);
                    count += chunk;
                    written += chunk;
                    Monitor.PulseAll (sync);
                }
            }
            return written;
        }

        // Reads up to length items; with Blocking waits until at least one is there or adding is completed.
        // Returns the number read (0: nothing available, or the end after CompleteAdding ()).
        public int Read (T [] buffer, int offset, int length)
        {
            CheckRange (buffer, offset, length);
            if (length == 0) {
                return 0;
            }
            lock (sync) {
                while (count == 0) {
                    if (adding_completed || !blocking) {
                        return 0;
                    }
                    Monitor.Wait (sync);
                }
                int read = 0;
                while (read < length && count > 0) {
                    int chunk = Math.Min (length - read, Math.Min (count, items.Length - start));
                    Array.Copy (items, start, buffer, offset + read, chunk);
                    Array.Clear (items, start, chunk);
                    start = (start + chunk) % items.Length;
                    count -= chunk;
                    read += chunk;
                }
                Monitor.PulseAll (sync);
                return read;
            }
        }

        // Marks the end of the data (or gives up writing) and wakes everyone waiting.
        public void CompleteAdding ()
        {
            lock (sync) {
                adding_completed = true;
                Monitor.PulseAll (sync);
            }
        }

        // Drops the buffered items (e.g. before refilling from a new position).
        public void Clear ()
        {
            lock (sync) {
                Array.Clear (items, 0, items.Length);
                start = 0;
                count = 0;
                Monitor.PulseAll (sync);
            }
        }

        private static void CheckRange (T [] buffer, int offset, int length)
        {
            if (buffer == null) {
                throw new ArgumentNullException ("buffer");
            }
            if (offset < 0 || length < 0 || offset + length > buffer.Length) {
                throw new ArgumentOutOfRangeException ("offset");
            }
        }
    }
}
