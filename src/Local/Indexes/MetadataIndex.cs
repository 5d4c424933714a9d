/*
 * Keeps a dictionary from object keys to index entries, filled by running a filter over each model
 * given to Update and raising Changed after mutations. A filter result that is the empty entry or
 * has no mapped entries removes the model's key instead of storing anything. Dependencies on other
 * indexes are linked through Hyena dependency nodes. The generic subclass skips models that are
 * not T and wraps the typed filter so that it returns the empty entry for them.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Hyena;
using Selbevio.Data;

namespace Selbevio.Local.Indexes {
    public class MetadataIndex : IEnumerable<IndexEntry> {
        private const string TAG = "MetadataIndex";

        /// <summary>
        /// Maps a model to its entry; Update treats IndexEntry.Empty, or an entry without mapped
        /// entries, as a request to remove the model.
        /// </summary>
        protected Func<ObjectModel, IndexEntry> filter;
        private Dictionary<ObjectKey, IndexEntry> index = new Dictionary<ObjectKey, IndexEntry>();

        public event EventHandler Changed;

        public string Name {
            get; private set;
        }

        public Hyena.DependencyNode<MetadataIndex> DependencyNode {
            get; private set;
        }

        public MetadataIndex (string name, Func<ObjectModel, IndexEntry> filter) : this(name, null, filter)
        {
        }

        /// <summary>
        /// Throws ArgumentNullException for a null or empty name or a null filter. Each
        /// dependency's node is added to this index's node, so dependencies must exist before this
        /// index is built.
        /// </summary>
        public MetadataIndex (string name, IEnumerable<MetadataIndex> dependencies, Func<ObjectModel, IndexEntry> filter)
        {
            if (String.IsNullOrEmpty (name)) {
                throw new ArgumentNullException ("name");
            } else if (filter == null) {
                throw new ArgumentNullException ("filter");
            }

            Name = name;
            this.filter = filter;
            DependencyNode = new Hyena.DependencyNode<MetadataIndex> (this);

            if (dependencies != null) {
                foreach (MetadataIndex dep in dependencies) {
                    DependencyNode.Dependencies.Add (dep.DependencyNode);
                }
            }
        }

        protected virtual void OnChanged ()
        {
            var handler = Changed;
            if (handler != null) {
                handler (this, EventArgs.Empty);
            }
        }

        public bool TryGetValue (ObjectKey key, out IndexEntry entry)
        {
            return index.TryGetValue (key, out entry);
        }

        public bool ContainsKey (ObjectKey key)
        {
            return index.ContainsKey (key);
        }

        /// <summary>
        /// The getter throws KeyNotFoundException for a missing key, which TryGetValue avoids.
        /// Setting does not raise Changed, so subclasses call OnChanged themselves.
        /// </summary>
        public IndexEntry this [ObjectKey key] {
            get { return index [key]; }
            protected set { index [key] = value; }
        }

        public void Clear ()
        {
            index.Clear ();
            OnChanged ();
        }

        public void RemoveKey (ObjectKey key)
        {
            if (index.Remove (key)) {
                OnChanged ();
            }
        }

        public virtual void Update (ObjectModel model)
        {
            var entry = filter (model);
            // Removal uses model.ObjectKey while storage uses entry.Key; for a MapToSelf filter
            // the two are the same key.
            if (entry.Equals (IndexEntry.Empty) || entry.MappedEntries == null || entry.MappedEntries.Count == 0) {
                RemoveKey (model.ObjectKey);
                return;
            }

            index [entry.Key] = entry;
            OnChanged ();
        }

        public int Count {
            get { return index.Count; }
        }

        /// <summary>
        /// Exposes the live dictionary, so changes made through it do not raise Changed.
        /// </summary>
        public Dictionary<ObjectKey, IndexEntry> RawIndex {
            get { return index; }
        }

        public IEnumerator<IndexEntry> GetEnumerator ()
        {
            return index.Values.GetEnumerator ();
        }

        IEnumerator IEnumerable.GetEnumerator ()
        {
            return GetEnumerator ();
        }

        public void DebugDump ()
        {
            foreach (var key in index.Keys) {
            }
        }
    }

    public class MetadataIndex<T> : MetadataIndex where T : ObjectModel
    {
        public MetadataIndex (string name, Func<T, IndexEntry> filter) : this (name, null, filter)
        {
        }

        /// <summary>
        /// The lambda casts only after the as-check, so a model that is not T yields
        /// IndexEntry.Empty, which the base Update treats as removal.
        /// </summary>
        public MetadataIndex (string name, IEnumerable<MetadataIndex> dependencies, Func<T, IndexEntry> filter) : base (name, dependencies,
            model => (model as T) == null ? IndexEntry.Empty : filter ((T) model))
        {
        }

        public override void Update (ObjectModel model)
        {
            if (!(model is T)) {
                return;
            }

            base.Update (model);
        }
    }
}
