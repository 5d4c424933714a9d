// Replacement for part of the Hyena library (Banshee's utility library), written from the callers in src/.
// RandomProcessableQueue: keys asked for at random times (ObjectModels / MetadataStore GetRemote) are gathered and
// handed to the processor in batches of at most BatchSize, one batch at a time: the next batch starts when the
// processor calls its finished callback (from any thread). A key already waiting is not queued twice; batches go in
// the order the keys were first queued.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Hyena.Collections
{
    public class RandomProcessableQueue<T>
    {
        private const string TAG = "RandomProcessableQueue";

        private readonly object sync = new object ();
        private readonly Action<IEnumerable<T>, Action> processor;
        private readonly LinkedList<T> waiting = new LinkedList<T> ();
        private readonly HashSet<T> waiting_set = new HashSet<T> ();
        private bool busy;
        private int batch_size = 50;

        public RandomProcessableQueue (Action<IEnumerable<T>, Action> processor)
        {
            if (processor == null) {
                throw new ArgumentNullException ("processor");
            }
            this.processor = processor;
        }

        public int BatchSize {
            get { return batch_size; }
            set {
                if (value <= 0) {
                    throw new ArgumentOutOfRangeException ("value");
                }
                batch_size = value;
            }
        }

        // Queues the items and starts a batch on the calling thread when none is being processed.
        public void Enqueue (IEnumerable<T> items)
        {
            if (items == null) {
                return;
            }
            lock (sync) {
                foreach (var item in items) {
                    if (waiting_set.Add (item)) {
                        waiting.AddLast (item);
                    }
                }
            }
            ProcessNext ();
        }

        private void ProcessNext ()
        {
            while (true) {
                List<T> batch;
                lock (sync) {
                    if (busy || waiting.Count == 0) {
                        return;
                    }
                    busy = true;
                    batch = new List<T> ();
                    while (batch.Count < batch_size && waiting.Count > 0) {
                        var item = waiting.First.Value;
                        waiting.RemoveFirst ();
                        waiting_set.Remove (item);
                        batch.Add (item);
                    }
                }

                // returned / finished let a callback made inside processor () continue this loop instead of
                // recursing, while a later callback (from another thread) starts the next batch itself.
                int returned = 0, finished = 0;
                Action finished_callback = () => {
                    if (Interlocked.Exchange (ref finished, 1) != 0) {
                        return;
                    }
                    lock (sync) {
                        busy = false;
                    }
                    if (Volatile.Read (ref returned) != 0) {
                        ProcessNext ();
                    }
                };

                try {
                    processor (batch, finished_callback);
                } catch (Exception e) {
                    Log.Error (TAG, e, "Exception processing a batch of {0} items", batch.Count);
                    finished_callback ();
                }

                Interlocked.Exchange (ref returned, 1);
                if (Volatile.Read (ref finished) == 0) {
                    return;
                }
            }
        }
    }
}
