/*
 * An ordered list of slots, each holding an ObjectKey and, once loaded, its model; a slot added by
 * key alone stays unbound until a value is assigned through an indexer. Most access to the slot
 * list is made under a lock on it, while the virtual On* hooks run afterwards and
 * CollectionChanged is raised on the main thread through ThreadAssist. unbound_slot_count tracks
 * how many slots hold no value, and each change to it is reported to OnUnboundSlotCountChanged so
 * a subclass can wait for them to fill. The non-generic IList members accept either a T or an
 * ObjectKey and dispatch through WithTOrKey.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

using ThreadAssist = Hyena.ThreadAssist;

namespace Selbevio.Data.Models {
    public class ListModelBase<T> : IList, IList<T>, INotifyCollectionChanged
        where T : ObjectModel {

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Also the lock target; callers such as TryGetValue re-enter it through IndexOf, which C#
        /// locks allow.
        /// </summary>
        List<ListModelSlot<T>> items = new List<ListModelSlot<T>>();
        /// <summary>
        /// Number of slots whose Value is null; RefUnbound checks that it stays between 0 and
        /// Count.
        /// </summary>
        int unbound_slot_count = 0;

        #region Constructors

        public ListModelBase() {
        }

        /// <summary>
        /// ListModelSlot is a struct, so the slots are copied while their models are shared with
        /// the source list.
        /// </summary>
        public ListModelBase(ListModelBase<T> model) {
            unbound_slot_count = model.unbound_slot_count;
            items.AddRange(model.items);
            // a copy fills its own unbound slots
            if (unbound_slot_count > 0) {
                OnUnboundSlotCountChanged(0, unbound_slot_count);
            }
        }

        /// <summary>
        /// Constructors add items without notifications, since nothing can have subscribed yet.
        /// </summary>
        public ListModelBase(IEnumerable<ObjectKey> keys) {
            foreach (var key in keys)
                Add(key, false);
        }

        public ListModelBase(IEnumerable<T> items) {
            foreach(var item in items) {
                Add(item, false);
            }
        }

        #endregion

        #region IList/IList<T> Implementation

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        void ICollection<T>.CopyTo(T[] array, int arrayIndex) {
            throw new NotImplementedException();
        }

        bool ICollection<T>.IsReadOnly {
            get { return false; }
        }

        int IList.Add(object value) {
            WithTOrKey(value, Add, Add);
            // Add appends, so the new item sits at Count - 1.
            return Count - 1;
        }

        void IList.Clear() {
            Clear();
        }

        bool IList.Contains(object value) {
            // null has no slot here, so it is answered directly instead of reaching WithTOrKey,
            // which throws on null.
            return value == null ? false: WithTOrKey<bool>(value, Contains, Contains);
        }

        int IList.IndexOf(object value) {
            return value == null ? -1: WithTOrKey<int>(value, IndexOf, IndexOf);
        }

        void IList.Insert(int index, object value) {
            WithTOrKey(value, t => Insert(index, t), key => Insert(index, key));
        }

        void IList.Remove(object value) {
            WithTOrKey<bool>(value, Remove, Remove);
        }

        void IList.RemoveAt(int index) {
            RemoveAt(index);
        }

        bool IList.IsFixedSize {
            get { throw new NotImplementedException(); }
        }

        bool IList.IsReadOnly {
            get { return false; }
        }

        object IList.this[int index] {
            get {
                // Returns null for an unbound slot.
                return this[index];
            }
            set {
                this[index] = (T)value;
            }
        }

        void ICollection.CopyTo(Array array, int index) {
            throw new NotImplementedException();
        }

        int ICollection.Count {
            get { return Count; }
        }

        bool ICollection.IsSynchronized {
            get { throw new NotImplementedException(); }
        }

        object ICollection.SyncRoot {
            get { throw new NotImplementedException(); }
        }

        #endregion

        #region Helpers

        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs args) {
            // The handler is read when the dispatched action runs, so it reaches whoever is
            // subscribed then.
            ThreadAssist.ProxyToMain(() => {
                var handler = CollectionChanged;
                if(handler != null) {
                    handler(this, args);
                }
            });
        }

        protected virtual void OnUnboundSlotCountChanged(int oldCount, int newCount) {
        }

        /// <summary>
        /// Callers hold the items lock, so the hook runs under it; the method throws once the new
        /// count falls outside 0 to Count.
        /// </summary>
        void RefUnbound(int delta) {
            var unbound_slot_count_old = unbound_slot_count;
            unbound_slot_count += delta;

            if(unbound_slot_count < 0) {
                throw new InvalidOperationException("unbound_slot_count dropped below 0");
            } else if(unbound_slot_count > Count) {
                throw new InvalidOperationException("unbound_slot_count is larger than Count");
            }

            OnUnboundSlotCountChanged(unbound_slot_count_old, unbound_slot_count);
        }

        #endregion

        #region Public Methods

        public int Count {
            get { lock (items) { return items.Count; } }
        }

        public T this[int index] {
            get {
                ListModelSlot<T> slot;

                lock (items) {
                    slot = items[index];
                }
                return slot.Value;
            }

            // The new slot keeps the old key, whatever the value's own ObjectKey. Going from null
            // to a value lowers the unbound count by one, and going from a value to null raises
            // it. Replace carries the new value and then the old one, which is null when an
            // unbound slot is being bound.
            set {
                ListModelSlot<T> old_slot, slot;

                lock (items) {
                    old_slot = items[index];
                    slot = new ListModelSlot<T>(old_slot.Key) { Value = value };
                    items[index] = slot;

                    if(old_slot.Value == null && value != null) {
                        RefUnbound(-1);
                    } else if(old_slot.Value != null && value == null) {
                        RefUnbound(1);
                    }
                }

                OnItemReplaced(index, old_slot, slot);
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, value, old_slot.Value, index));
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown key; a known but unbound key reads as null.
        /// </summary>
        public T this[ObjectKey key] {
            get {
                T value;
                if (!TryGetValue(key, out value)) {
                    throw new KeyNotFoundException();
                }
                return value;
            }

            set {
                int index = IndexOf(key);
                if(index < 0) {
                    throw new KeyNotFoundException();
                }

                this[index] = value;
            }
        }

        /// <summary>
        /// Returns true with a null value for an unbound slot.
        /// </summary>
        public bool TryGetValue(ObjectKey key, out T value) {
            lock (items) {
                int index = IndexOf(key);
                if (index < 0) {
                    value = null;
                    return false;
                }

                value = items[index].Value;
                return true;
            }
        }



        /// <summary>
        /// Returns the first slot whose Value is == item, or -1; passing null finds the first
        /// unbound slot.
        /// </summary>
        public int IndexOf(T item) {
            int ret;

            lock (items) {
                ret = items.FindIndex(slot => slot.Value == item);
            }
            return ret;
        }

        public int IndexOf(ObjectKey key) {
            int ret;

            lock (items) {
               ret = items.FindIndex(slot => slot.Key == key);
            }

            return ret;
        }


        public bool Contains(T item) {
            return IndexOf(item) >= 0;
        }

        public bool Contains(ObjectKey key) {
            return IndexOf(key) >= 0;
        }



        void Add(ListModelSlot<T> slot, bool emitChanged) {
            Insert(Count, slot, emitChanged);
        }

        void Add(T item, bool emitChanged) {
            Add(new ListModelSlot<T>(item), emitChanged);
        }

        public void Add(ObjectKey key, bool emitChanged) {
            Add(new ListModelSlot<T>(key), emitChanged);
        }


        public void Add(T item) {
            Add(item, true);
        }

        public void Add(ObjectKey key) {
            Add(key, true);
        }

        /// <summary>
        /// All items share one Add notification with their list and starting index, so adding three
        /// items to a list of five gives one event at index 5. OnItemInserted still runs for each
        /// item.
        /// </summary>
        public void AddRange(IEnumerable<T> items) {
            int initialCount = Count;
            var changed_items = new List<T>();

            foreach(var item in items) {
                Add(item, false);
                changed_items.Add(item);
            }

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, changed_items, initialCount));
        }

        /// <summary>
        /// Unlike the T overload, this raises one Add notification per key.
        /// </summary>
        public void AddRange(IEnumerable<ObjectKey> keys) {
            foreach(var key in keys) {
                Add(key);
            }
        }

        /// <summary>
        /// OnItemInserted and the notification run after the lock is released; a key-only slot is
        /// announced with a null item.
        /// </summary>
        void Insert(int index, ListModelSlot<T> slot, bool emitChanged) {
            lock (items) {
                items.Insert(index, slot);
                if (slot.Value == null) {
                    RefUnbound(1);
                }
            }

            OnItemInserted(index, slot);

            if (emitChanged) {
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, slot.Value, index));
            }
        }

        public void Insert(int index, T item) {
            Insert(index, new ListModelSlot<T>(item), true);
        }

        public void Insert(int index, ObjectKey key) {
            Insert(index, new ListModelSlot<T>(key), true);
        }

        bool RemoveAtInternal(int index) {
            ListModelSlot<T> slot;

            lock (items) {
                // An index of -1 from a failed IndexOf lands here and returns false, so Remove
                // reports a miss instead of throwing.
                if (index < 0 || index >= Count) {
                    return false;
                }

                slot = items[index];
                items.RemoveAt(index);

                if (slot.Value == null) {
                    RefUnbound(-1);
                }
            }

            OnItemRemoved(index, slot);
            // The notification carries the removed slot's key, not its value, so listeners receive
            // an ObjectKey.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, slot.Key, index));

            return true;
        }

        public void RemoveAt(int index) {
            if (!RemoveAtInternal(index)) {
                throw new ArgumentOutOfRangeException("index");
            }
        }
        
        public bool Remove(ObjectKey key) {
            return RemoveAtInternal(IndexOf(key));
        }

        public bool Remove(T item) {
            return RemoveAtInternal(IndexOf(item));
        }


        /// <summary>
        /// The unbound count is zeroed in one step after the slots are gone, so the hook sees a
        /// single change from the old count to 0. OnItemsCleared then runs and a Reset is raised.
        /// </summary>
        public void Clear() {

            lock (items) {
                items.Clear();
            }

            if (unbound_slot_count > 0) {
                int old_unbound = unbound_slot_count;
                unbound_slot_count = 0;

                OnUnboundSlotCountChanged(old_unbound, unbound_slot_count);
            }

            OnItemsCleared();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }


        protected virtual void OnItemInserted(int index, ListModelSlot<T> slot) {
        }

        protected virtual void OnItemRemoved(int index, ListModelSlot<T> slot) {
        }

        protected virtual void OnItemReplaced(int index, ListModelSlot<T> oldSlot, ListModelSlot<T> newSlot) {
        }

        protected virtual void OnItemsCleared() {
        }

        /// <summary>
        /// Keys, including those of unbound slots, are copied under the lock and yielded after it,
        /// so the list may change while a caller iterates.
        /// </summary>
        public IEnumerable<ObjectKey> Keys {
            get {
                List<ObjectKey> keys;

                lock (items) {
                    keys = new List<ObjectKey>(Count);
                    foreach (var item in items) {
                        keys.Add(item.Key);
                    }
                }

                foreach (var key in keys) {
                    yield return key;
                }
            }
        }

        /// <summary>
        /// Only bound values are copied, so enumeration can yield fewer items than Count.
        /// </summary>
        public IEnumerator<T> GetEnumerator() {
            List<T> values;

            lock (items) {
                values = new List<T>();
                foreach (var item in items) {
                    if (item.Value != null) {
                        values.Add(item.Value);
                    }
                }
            }

            foreach (var value in values) {
                yield return value;
            }
        }

        /// <summary>
        /// Adapts the actions to the generic form by having each return a null that is discarded.
        /// </summary>
        void WithTOrKey(object value, Action<T> withTAction, Action<ObjectKey> withKeyAction) {
            WithTOrKey<object>(value, 
                t => { withTAction(t); return null; }, 
                key => { withKeyAction(key); return null; });
        }

        /// <summary>
        /// ObjectKey is tested first; null throws ArgumentNullException, and any other type throws
        /// InvalidCastException.
        /// </summary>
        TResult WithTOrKey<TResult>(object value, Func<T, TResult> withTAction, Func<ObjectKey, TResult> withKeyAction) {
            if(value == null) {
                throw new ArgumentNullException("value");
            }

            if(value is ObjectKey) {
                return withKeyAction((ObjectKey)value);
            } else if(value is T) {
                return withTAction((T)value);
            } else {
                throw new InvalidCastException(string.Format("value is not of type '{0}' or 'ObjectKey'", typeof(T)));
            }
        }

        #endregion
    }
}
