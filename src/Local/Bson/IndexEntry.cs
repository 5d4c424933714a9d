/*
 * Defines the value stored in each metadata index: a source key and sort name, plus an ordered
 * list of the entries it maps to. The static factories build entries either from a model, which
 * supplies the key and the sort name, or from a bare key, which leaves SortName null. The target
 * list is always built as a new LinkedList.
 */
using System.Linq;
using System.Collections.Generic;
using System.Data;
using Hyena;
using Selbevio.Data;
using Selbevio.Local.Bson;
using System.Collections;

namespace Selbevio.Local.Bson
{
    public struct IndexEntry {
      /// <summary>
      /// Every field is at its default here, with MappedEntries null. MetadataIndex.Update compares
      /// filter results against this value to detect "nothing to index".
      /// </summary>
      public static readonly IndexEntry Empty = default(IndexEntry);

      public ObjectKey Key { get; set; }
      public string SortName { get; set; }
      public LinkedList<IndexEntry> MappedEntries { get; set; }

      public override string ToString ()
      {
        // Shows the first mapped key rather than Key itself, or "null" when there are no mapped
        // entries.
        return "{IndexEntry key:" + (MappedEntries == null || MappedEntries.Count == 0 ? "null" : FirstMappedKey.ToString ()) + "}";
      }

      public IndexEntry FirstMappedEntry {
        // First throws on an empty list, so callers check MappedEntries beforehand.
        get { return MappedEntries.First (); }
      }

      public ObjectKey FirstMappedKey {
        get { return FirstMappedEntry.Key; }
      }

      static string GetSortName (ObjectModel model)
      {
         var source = model as Source;
         // Sources sort by their SortableName; all other models sort by Name.
         return source != null ? source.SortableName : model.Name;
      }

      public static IndexEntry MapToSelf (ObjectModel model)
      {
        return MapToOne (model, model.ObjectKey);
      }

      public static IndexEntry MapToOne (ObjectModel model, ObjectKey key, string sortName = null)
      {
        return MapToOne (model, new IndexEntry { Key = key, SortName = sortName });
      }

      public static IndexEntry MapToOne (ObjectModel model, IndexEntry mapTo)
      {
        var entries = new LinkedList<IndexEntry> ();
        entries.AddLast (mapTo);
        // The outer entry takes its key and sort name from the model, while the single target
        // keeps the sort name it was given.
        return new IndexEntry { Key = model.ObjectKey, SortName = IndexEntry.GetSortName(model), MappedEntries = entries };
      }

      public static IndexEntry MapToOne (ObjectKey fromKey, ObjectKey toKey, string toSortName = null)
      {
        return MapToOne(fromKey, new IndexEntry { Key = toKey, SortName = toSortName });
      }

      public static IndexEntry MapToOne (ObjectKey fromKey, IndexEntry mapTo)
      {
        var entries = new LinkedList<IndexEntry> ();
        entries.AddLast (mapTo);
        // Built from a bare key, the outer entry has a null SortName.
        return new IndexEntry { Key = fromKey, MappedEntries = entries };
      }

      public static IndexEntry MapToMany (ObjectModel model, IEnumerable<IndexEntry> mappedEntries)
      {
          return new IndexEntry { Key = model.ObjectKey, SortName = IndexEntry.GetSortName(model), MappedEntries = new LinkedList<IndexEntry>(mappedEntries)};
      }

      public static IndexEntry MapToMany(ObjectModel model, IEnumerable<ObjectKey> mappedKeys)
      {
          // Targets made from bare keys have a null SortName, and the default string ordering
          // places these first when sorted.
          return MapToMany(model, mappedKeys.Select(key => new IndexEntry { Key = key }));
      }

      public static IndexEntry MapToMany (ObjectKey fromKey, IEnumerable<IndexEntry> mappedEntries)
      {
          return new IndexEntry { Key = fromKey, MappedEntries = new LinkedList<IndexEntry>(mappedEntries) };
      }

      public static IndexEntry MapToMany (ObjectKey fromKey, IEnumerable<ObjectKey> mappedKeys)
      {
          return MapToMany(fromKey, mappedKeys.Select(key => new IndexEntry { Key = key }));
      }
    }
}
