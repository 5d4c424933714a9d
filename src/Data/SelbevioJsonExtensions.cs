/*
 * JSON helpers that read a URI, resolving relative values against the web or media base address,
 * and read an ObjectKey with a fallback.
 */
using System;

using Hyena.Json;

using Selbevio.Net;

namespace Selbevio.Data {
	static class SelbevioJsonExtensions {
		public static Uri GetUri (this JsonObject o, string key)
		{
			return o.GetUri (key, false);
		}

		public static Uri GetUri (this JsonObject o, string key, bool isMedia)
		{
			var uri = o.GetValueOrDefault<string> (key);
			if (uri == null) {
				return null;
			}
			if (!uri.StartsWith ("http://")) {
				return new Uri ((!isMedia) ? SelbevioService.WebBaseUri : SelbevioService.MediaBaseUri, uri);
			}
			return new Uri (uri);
		}

		public static ObjectKey GetKey (this JsonObject o, string key)
		{
			string text = o.GetValueOrDefault<string> (key);
			// Missing, null and empty values all become ObjectKey.Empty.
			return !string.IsNullOrEmpty (text) ? (ObjectKey)text : ObjectKey.Empty;
		}

		public static ObjectKey GetKey (this JsonObject o, ObjectKey fallbackKey, string key)
		{
			string text;
			// The fallback applies only when TryGetValue fails; a key that is present is converted
			// even when it is empty.
			return !o.TryGetValue<string> (key, out text) ? fallbackKey : text;
		}
	}
}
