/*
 * Pairs an ObjectKey with its model; a slot built from the key alone has a null Value and counts
 * as unbound.
 */
namespace Selbevio.Data.Models {
    public struct ListModelSlot<T>
        where T : ObjectModel {
        public ObjectKey Key;
        public T Value;

        public ListModelSlot(ObjectKey key) {
            Key = key;
            Value = null;
        }

        public ListModelSlot(T item) {
            Key = item.ObjectKey;
            Value = item;
        }
    }
}
