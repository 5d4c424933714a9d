/*
 * Maintains index entries derived from albums, with the key and values chosen by the caller's
 * filter; all other models are ignored. An entry with no mapped values removes its key, and any
 * other entry is stored under its key and raises a change.
 */
using System;
using System.Collections.Generic;
using Selbevio.Data;

namespace Selbevio.Local.Bson
{    
    public class ArtistToAlbumsIndex : MetadataIndex<Source>
    {
        public ArtistToAlbumsIndex (string name, 
            Func<Source, IndexEntry> filter) : this(name, null, filter)
        { }
        
        public ArtistToAlbumsIndex (string name, 
            IEnumerable<MetadataIndex> dependencies, Func<Source, IndexEntry> filter)
            : base(name, dependencies, filter)
        { }

        public override void Update (ObjectModel model)
        {
            if (!(model is Album)) {
                return;
            }

            var entry = filter (model);
            
            // Null or empty mappings remove the key and return without raising OnChanged.
            if (entry.MappedEntries == null || entry.MappedEntries.Count == 0) {
                RemoveKey (entry.Key);
                return;
            }
            
            if (entry.Equals (IndexEntry.Empty)) {
                if (entry.Key == ObjectKey.Empty) {
                    throw new Exception ("ArtistToAlbumIndex requires filter to return an entry.Key");
                }
                RemoveKey (entry.Key);
            }

            // Stores the filtered entry under its key, then notifies listeners of the change.
            this[entry.Key] = entry;
            OnChanged ();
        }
    }
}
