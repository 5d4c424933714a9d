using System;
using System.Linq;
using System.Collections.Generic;

using Selbevio.Data;

namespace Selbevio.Local.Indexes
{
    /// <summary>
    /// This is a value type, so copies share one MappedEntries list; a change to that list through
    /// one copy shows in all of them.
    /// </summary>
    public struct IndexEntry
    {
        /// <summary>
        /// Every field is at its default, including a null MappedEntries, which the indexes treat
        /// as removal.
        /// </summary>
        public static readonly IndexEntry Empty = default (IndexEntry);

        private ObjectKey key;
        public ObjectKey Key {
            get { return key; }
            set { key = value; }
        }

        private string sort_name;
        public string SortName {
            get { return sort_name; }
            set { sort_name = value; }
        }

        public override string ToString ()
        {
            // Shows the first mapped key, not this entry's own Key.
            return String.Format ("{{IndexEntry key:{0}}}", MappedEntries == null ? "null" : FirstMappedKey.ToString ());
        }

        private LinkedList<IndexEntry> mapped_entries;
        public LinkedList<IndexEntry> MappedEntries {
            get { return mapped_entries; }
            set { mapped_entries = value; }
        }

        /// <summary>
        /// Needs a non-null, non-empty MappedEntries, because Enumerable.First throws otherwise.
        /// </summary>
        public IndexEntry FirstMappedEntry {
            get { return MappedEntries.First (); }
        }

        public ObjectKey FirstMappedKey {
            get { return FirstMappedEntry.Key; }
        }

        /// <summary>
        /// A Source sorts by SortableName; any other model sorts by its plain Name.
        /// </summary>
        private static string GetSortName (ObjectModel model)
        {
            var source = model as Selbevio.Data.Source;
            return source == null ? model.Name : source.SortableName;
        }

        /// <summary>
        /// Makes the provided model map to itself for the provided ObjectModel, using its ObjectKey
        /// </summary>
        public static IndexEntry MapToSelf (ObjectModel model)
        {
            return MapToOne (model, model.ObjectKey);
        }

        /// <summary>
        /// Makes the provided model map to that one key
        /// </summary>
        public static IndexEntry MapToOne (ObjectModel model, ObjectKey key, string sortName = null)
        {
            return MapToOne (model, new IndexEntry { Key = key, SortName = sortName });
        }

        /// <summary>
        /// Makes the provided model map to that one IndexEntry
        /// </summary>
        public static IndexEntry MapToOne (ObjectModel model, IndexEntry mapTo)
        {
            var entries = new LinkedList<IndexEntry> ();
            entries.AddLast (mapTo);
            // The outer entry takes the model's key and sort name, while the mapped entry keeps
            // only what the caller set.
            return new IndexEntry {
                Key = model.ObjectKey,
                SortName = GetSortName (model),
                MappedEntries = entries
            };
        }

        /// <summary>
        /// Makes the provided model key map to that one key
        /// </summary>
        public static IndexEntry MapToOne (ObjectKey fromKey, ObjectKey toKey, string toSortName = null)
        {
            return MapToOne (fromKey, new IndexEntry { Key = toKey, SortName = toSortName });
        }

        public static IndexEntry MapToOne (ObjectKey fromKey, IndexEntry mapTo)
        {
            var entries = new LinkedList<IndexEntry> ();
            entries.AddLast (mapTo);
            // The entry is keyed by a bare key, so SortName stays null here and in the key-based
            // MapToMany overloads.
            return new IndexEntry {
                Key = fromKey,
                MappedEntries = entries
            };
        }

        /// <summary>
        /// Makes the provided model map to all these IndexEntry's, returning a single "map to mutliple" IndexEntry
        /// </summary>
        public static IndexEntry MapToMany (ObjectModel model, IEnumerable<IndexEntry> mappedEntries)
        {
            // The sequence is copied once into a new list, so later changes to the sequence are
            // not seen. An empty sequence gives Count 0, which Update treats as removal.
            return new IndexEntry {
                Key = model.ObjectKey,
                SortName = GetSortName (model),
                MappedEntries = new LinkedList<IndexEntry> (mappedEntries)
            };
        }

        /// <summary>
        /// Makes the provided model map to all these keys, returning a single "map to mutliple" IndexEntry
        /// </summary>
        public static IndexEntry MapToMany (ObjectModel model, IEnumerable<ObjectKey> mappedKeys)
        {
            return MapToMany (model, mappedKeys.Select (key => new IndexEntry { Key = key }));
        }

        /// <summary>
        /// Makes the provided model key map to all these IndexEntry's, returning a single "map to mutliple" IndexEntry
        /// </summary>
        public static IndexEntry MapToMany (ObjectKey fromKey, IEnumerable<IndexEntry> mappedEntries)
        {
            return new IndexEntry {
                Key = fromKey,
                MappedEntries = new LinkedList<IndexEntry> (mappedEntries)
            };
        }

        /// <summary>
        /// Makes the provided model key map to all these keys, returning a single "map to mutliple" IndexEntry
        /// </summary>
        public static IndexEntry MapToMany (ObjectKey fromKey, IEnumerable<ObjectKey> mappedKeys)
        {
            return MapToMany (fromKey, mappedKeys.Select (key => new IndexEntry { Key = key }));
        }
    }
}
