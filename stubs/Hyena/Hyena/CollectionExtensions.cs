// Replacement for part of the Hyena library (Banshee's utility library), written from the callers in src/.
// Extension methods on collections: keys.Join (","), list.KnuthShuffle (), list.Swap (i, j).
using System;
using System.Collections.Generic;
using System.Text;

namespace Hyena
{
    public static class CollectionExtensions
    {
        // The items' ToString () joined with the separator (null items give empty strings).
        public static string Join<T> (this IEnumerable<T> items, string separator)
        {
            var builder = new StringBuilder ();
            bool first = true;
            foreach (var item in items) {
                if (!first) {
                    builder.Append (separator);
                }
                first = false;
                if (item != null) {
                    builder.Append (item);
                }
            }
            return builder.ToString ();
        }

        // A new list with the items in random order (Fisher-Yates / Knuth shuffle); the source is left as it is.
        public static List<T> KnuthShuffle<T> (this IEnumerable<T> items)
        {
            var list = new List<T> (items);
            for (int i = list.Count - 1; i > 0; i--) {
                list.Swap (i, Random.Shared.Next (i + 1));
            }
            return list;
        }

        public static void Swap<T> (this IList<T> list, int a, int b)
        {
            if (a == b) {
                return;
            }
            T item = list[a];
            list[a] = list[b];
            list[b] = item;
        }
    }
}
