using System.Collections;

using Hyena.Net;

namespace Selbevio.Net
{
    /// <summary>
    /// Intended for use by <see cref="Selbevio.Net.SelbevioService"/> implementations to implement their cache.
    /// </summary>
    public class RequestCache : Hyena.Collections.StrongLruCache<string, IList>
    {
        public RequestCache (int maxSize)
            : base (maxSize)
        {
        }

        private const string KEY_DELIMITER = "$";

        /// <summary>
        /// Generates a key for storing and retrieving a cached value.
        /// </summary>
        /// <param name="method">
        /// The Selbevio API method.
        /// </param>
        /// <param name="args">
        /// The API parameters.
        /// </param>
        /// <returns>
        /// A key for storing and retrieving a cached value for the given method and parameters.
        /// </returns>
        public string GenerateCacheKey (string method, QueryParameters args)
        {
            // The key is the method, "$", then the parameters' string form. For example, method
            // "m" with args that render as "a=1" gives "m$a=1". A null args adds nothing after the
            // "$".
            return method + KEY_DELIMITER + args;
        }
    }
}
