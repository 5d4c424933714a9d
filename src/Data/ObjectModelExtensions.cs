/*
 * Extensions that turn a model sequence, a single model or a single key into a sequence of
 * ObjectKey values, so code that takes keys can accept any of the three.
 */
using System.Collections.Generic;
using System.Linq;

namespace Selbevio.Data
{
    public static class ObjectModelExtensions
    {
        public static IEnumerable<ObjectKey> ToKeysEnumerable<T> (this IEnumerable<T> models) where T : ObjectModel
        {
            return models.Select (model => model.ObjectKey);
        }

        /// <summary>
        /// An iterator, so ObjectKey is read only when the sequence is enumerated, not when this is
        /// called.
        /// </summary>
        public static IEnumerable<ObjectKey> ToKeysEnumerable (this ObjectModel model)
        {
            yield return model.ObjectKey;
        }

        public static IEnumerable<ObjectKey> ToKeysEnumerable (this ObjectKey key)
        {
            yield return key;
        }
    }
}
