/*
 * Narrows a metadata index to one model type: the typed filter sees only models of type T, and any
 * other model produces IndexEntry.Empty.
 */
using System;
using Hyena;
using Selbevio.Data;
using Selbevio.Local.Bson;

namespace Selbevio.Local.Bson
{
    public class MetadataIndex<T> : MetadataIndex where T: ObjectModel
    {
        // Specialized wrapper to only call filter if we got type T
        public MetadataIndex(string name, Func<T, IndexEntry> filter) : base(name, null, model => {
            var typed_model = model as T;
            return typed_model != null ? filter(typed_model) : IndexEntry.Empty;
        }) {}

        public MetadataIndex(string name, System.Collections.Generic.IEnumerable<MetadataIndex> dependencies, Func<T, IndexEntry> filter) : base(name, dependencies, model => {
            var typed_model = model as T;
            return typed_model != null ? filter(typed_model) : IndexEntry.Empty;
        }) {}

        public override void Update(ObjectModel model) {
            // Models that are not of type T never reach base.Update, which would otherwise read
            // the Empty result as a request to remove that model's key.
            if (!(model is T))
                return;

            base.Update(model);
        }
    }
}
