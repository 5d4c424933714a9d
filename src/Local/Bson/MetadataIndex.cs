/*
 * Keeps one named index from object keys to IndexEntry values, filled by passing each model
 * through a filter function. Update stores the filter's result under the entry's key. A result
 * that is empty, or that maps to nothing, removes the model's own key instead. Changed is raised
 * when the contents may have changed, and each index records the indexes it depends on through a
 * DependencyNode.
 */
#define LOGGING
using System;
using System.Collections;
using System.Collections.Generic;

using Hyena;
using Selbevio.Data;

namespace Selbevio.Local.Bson
{
    public class MetadataIndex : IEnumerable<IndexEntry>
    {
        private const string TAG = "MetadataIndex";

        /// <summary>
        /// The filter decides for each model which entry, if any, represents it in this index.
        /// </summary>
        protected Func<ObjectModel, IndexEntry> filter;
        Dictionary<ObjectKey, IndexEntry> index = new Dictionary<ObjectKey, IndexEntry>();

        public MetadataIndex(string name, Func<ObjectModel, IndexEntry> filter) : this(name, null, filter) {}
        public MetadataIndex (string name, IEnumerable<MetadataIndex> dependencies, Func<ObjectModel, IndexEntry> filter) {
            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            if (filter == null)
                throw new ArgumentNullException("filter");

            this.Name = name;
            this.filter = filter;
            // Dependencies are linked by their nodes only; the node's type decides how they are
            // used.
            this.DependencyNode = new DependencyNode<MetadataIndex>(this);

            if (dependencies != null)
                foreach (var dependency in dependencies)
                    DependencyNode.Dependencies.Add(dependency.DependencyNode);
        }

        public event EventHandler Changed;
        IEnumerator IEnumerable.GetEnumerator ()
        {
            return GetEnumerator ();
        }

        public string Name { get; private set; }
        public DependencyNode<MetadataIndex> DependencyNode { get; private set; }

        protected virtual void OnChanged()
        {
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }

        public bool TryGetValue(ObjectKey key, out IndexEntry entry)
        {
            return index.TryGetValue(key, out entry);
        }

        public bool ContainsKey(ObjectKey key)
        {
            return index.ContainsKey(key);
        }

        public IndexEntry this[ObjectKey key]
        {
            get { return index[key]; }
            // Only subclasses can assign directly, which bypasses the filter and the Changed
            // event.
            protected set { index[key] = value; }
        }

        public void Clear()
        {
            index.Clear();
            OnChanged();
        }

        public void RemoveKey(ObjectKey key)
        {
            // Changed is raised only if the key was actually present, so removing an absent key is
            // silent.
            if (index.Remove(key))
                OnChanged();
        }

        public virtual void Update(ObjectModel model) {
          var entry = filter(model);
          // Removal uses model.ObjectKey, while storing below uses entry.Key, which the filter
          // chooses and which may differ.
          if (entry.Equals(IndexEntry.Empty) || entry.MappedEntries == null || entry.MappedEntries.Count == 0) {
              RemoveKey(model.ObjectKey);
              return;
          }
            
          // Overwrites any earlier entry for the same key and raises Changed on every store, even
          // when the value is unchanged.
          index[entry.Key] = entry;
          OnChanged();
        }

        // IndexQueries
        public int Count { get { return index.Count; } }

        // This property is used by the compare-indexes task
        public Dictionary<ObjectKey, IndexEntry> RawIndex { get { return index; } }

        // ObjectQueries
        public IEnumerator<IndexEntry> GetEnumerator ()
        {
            // Values are yielded in dictionary order, not by SortName; query code sorts them
            // itself.
            return index.Values.GetEnumerator ();
        }

        // Just for debugging
        public void DebugDump () {
            foreach (var key in index.Keys) {
            }
        }
    }
}
