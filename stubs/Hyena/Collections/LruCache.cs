// Replacement for part of the Hyena library (Banshee's utility library), written from the callers in src/.
// LruCache: keeps at most maxCount entries and drops the least recently used one (Add or TryGetValue counts as a
// use). StrongLruCache is the same cache with the indexer SelbevioService's RequestCache uses. Both keep strong
// references to their values and are thread-safe.
using System;
using System.Collections.Generic;

namespace Hyena.Collections
{
    public class LruCache<TKey, TValue>
    {
        private readonly object sync = new object ();
        private readonly int max_count;
        private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> entries;
        // Most recently used first.
        private readonly LinkedList<KeyValuePair<TKey, TValue>> order = new LinkedList<KeyValuePair<TKey, TValue>> ();

        public LruCache (int maxCount)
        {
            if (maxCount <= 0) {
                throw new ArgumentOutOfRangeException ("maxCount", "The cache must hold at least one entry");
            }
            max_count = maxCount;
            entries = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> ();
        }

        // Adds the entry, or replaces the value of an existing key.
        public void Add (TKey key, TValue value)
        {
            lock (sync) {
                LinkedListNode<KeyValuePair<TKey, TValue>> node;
                if (entries.TryGetValue (key, out node)) {
                    order.Remove (node);
                }
                node = order.AddFirst (new KeyValuePair<TKey, TValue> (key, value));
                entries[key] = node;

                while (entries.Count > max_count) {
                    var last = order.Last;
                    order.RemoveLast ();
                    entries.Remove (last.Value.Key);
                }
            }
        }

        public bool TryGetValue (TKey key, out TValue value)
        {
            lock (sync) {
                LinkedListNode<KeyValuePair<TKey, TValue>> node;
                if (!entries.TryGetValue (key, out node)) {
                    value = default (TValue);
                    return false;
                }
                order.Remove (node);
                order.AddFirst (node);
                value = node.Value.Value;
                return true;
            }
        }
    }

    public class StrongLruCache<TKey, TValue> : LruCache<TKey, TValue>
    {
        public StrongLruCache (int maxSize) : base (maxSize)
        {
        }

        // Getting a missing key throws KeyNotFoundException; setting adds or replaces.
        public TValue this [TKey key] {
            get {
                TValue value;
                if (!TryGetValue (key, out value)) {
                    throw new KeyNotFoundException ();
                }
                return value;
            }
            set { Add (key, value); }
        }
    }
}
