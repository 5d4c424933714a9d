// Replacement for part of the Hyena library (Hyena.Net), written from its callers in src/
// (OAuthWebService.cs, SelbevioService.cs, SelbevioSecretService.cs, OAuthCallbackListener.cs,
// RequestCache.cs).

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Hyena.Net
{
    // Ordered name/value pairs sent as an application/x-www-form-urlencoded request body
    // (see HttpClient). ToString () gives that encoded form, which RequestCache also uses as a key.
    public class QueryParameters
    {
        private readonly List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>> ();
        private readonly bool omit_empty;

        // query: name, value, name, value, ...
        public QueryParameters (params object [] query) : this (false, query)
        {
        }

        // omitEmpty: leave out pairs whose value is null or formats to an empty string
        public QueryParameters (bool omitEmpty, params object [] query)
        {
            omit_empty = omitEmpty;

            if (query == null) {
                return;
            }

            if (query.Length % 2 != 0) {
                throw new ArgumentException ("QueryParameters needs name/value pairs", "query");
            }

            for (int i = 0; i < query.Length; i += 2) {
                if (query[i] == null) {
                    throw new ArgumentNullException ("query", "QueryParameters: a name is null");
                }
                Add (query[i].ToString (), FormatValue (query[i + 1]));
            }
        }

        public static QueryParameters FromUri (Uri uri)
        {
            if (uri == null) {
                throw new ArgumentNullException ("uri");
            }
            return Parse (uri.Query);
        }

        // Reads "a=1&b=2" (a leading '?' is skipped); used for query strings and form bodies
        internal static QueryParameters Parse (string encoded)
        {
            var parameters = new QueryParameters ();
            if (String.IsNullOrEmpty (encoded)) {
                return parameters;
            }

            if (encoded[0] == '?') {
                encoded = encoded.Substring (1);
            }

            foreach (string pair in encoded.Split ('&')) {
                if (pair.Length == 0) {
                    continue;
                }
                int eq = pair.IndexOf ('=');
                string name = HttpUtilities.UrlDecode (eq < 0 ? pair : pair.Substring (0, eq));
                string value = eq < 0 ? String.Empty : HttpUtilities.UrlDecode (pair.Substring (eq + 1));
                parameters.pairs.Add (new KeyValuePair<string, string> (name, value));
            }

            return parameters;
        }

        // The value of the first pair with this name, or null; setting replaces it or appends it
        public string this [string key] {
            get {
                int index = IndexOf (key);
                return index < 0 ? null : pairs[index].Value;
            }
            set { Add (key, value); }
        }

        // Replaces the value of an existing name, else appends the pair
        public void Add (string key, string value)
        {
            if (key == null) {
                throw new ArgumentNullException ("key");
            }

            if (omit_empty && String.IsNullOrEmpty (value)) {
                return;
            }

            var pair = new KeyValuePair<string, string> (key, value ?? String.Empty);
            int index = IndexOf (key);
            if (index < 0) {
                pairs.Add (pair);
            } else {
                pairs[index] = pair;
            }
        }

        public bool ContainsKey (string key)
        {
            return IndexOf (key) >= 0;
        }

        internal IEnumerable<KeyValuePair<string, string>> Pairs {
            get { return pairs; }
        }

        public override string ToString ()
        {
            var builder = new StringBuilder ();
            foreach (var pair in pairs) {
                if (builder.Length > 0) {
                    builder.Append ('&');
                }
                builder.Append (HttpUtilities.UrlEncode (pair.Key));
                builder.Append ('=');
                builder.Append (HttpUtilities.UrlEncode (pair.Value));
            }
            return builder.ToString ();
        }

        private int IndexOf (string key)
        {
            for (int i = 0; i < pairs.Count; i++) {
                if (pairs[i].Key == key) {
                    return i;
                }
            }
            return -1;
        }

        // null stays null; bools are "true"/"false"; numbers use the invariant culture;
        // lists and arrays (not strings) are comma-joined; anything else uses ToString ()
        private static string FormatValue (object value)
        {
            if (value == null) {
                return null;
            }

            string str = value as string;
            if (str != null) {
                return str;
            }

            if (value is bool) {
                return (bool)value ? "true" : "false";
            }

            var list = value as IEnumerable;
            if (list != null) {
                var builder = new StringBuilder ();
                bool first = true;
                foreach (object item in list) {
                    string formatted = FormatValue (item);
                    if (formatted == null) {
                        continue;
                    }
                    if (!first) {
                        builder.Append (',');
                    }
                    builder.Append (formatted);
                    first = false;
                }
                return builder.ToString ();
            }

            var formattable = value as IFormattable;
            if (formattable != null) {
                return formattable.ToString (null, CultureInfo.InvariantCulture);
            }

            return value.ToString ();
        }
    }
}
