/*
 * Event data carrying two sequences of ObjectKey values, exposed as new and removed offline keys.
 */
using System;
using System.Collections.Generic;

namespace Selbevio.Data
{
    public class CollectionEventArgs : EventArgs
    {
        public CollectionEventArgs (IEnumerable<ObjectKey> newKeys, IEnumerable<ObjectKey> removedKeys)
        {
            // The sequences are stored as passed, not copied, so a lazy query given here is
            // re-evaluated on every enumeration.
            new_offline_keys = newKeys;
            removed_offline_keys = removedKeys;
        }

        private IEnumerable<ObjectKey> new_offline_keys;

        public IEnumerable<ObjectKey> NewOfflineKeys {
            get { return new_offline_keys; }
            set { new_offline_keys = value; }
        }

        private IEnumerable<ObjectKey> removed_offline_keys;

        public IEnumerable<ObjectKey> RemovedOfflineKeys {
            get { return removed_offline_keys; }
            set { removed_offline_keys = value; }
        }
    }
}
