/*
 * A string-backed identifier for data objects that treats null and the empty string as the same
 * key in equality, hashing and ordering. It converts implicitly to and from string, so keys and
 * plain strings can be compared or passed interchangeably. Every public member routes through the
 * private static Equals and Compare helpers, which hold the null-or-empty rule.
 */
using System;

namespace Selbevio.Data
{
    public struct ObjectKey :
        IComparable, IEquatable<ObjectKey>, IEquatable<string>,
        IComparable<ObjectKey>, IComparable<string>
    {
        /// <summary>
        /// Null for Empty and for any default instance, which the helpers below make
        /// indistinguishable from the empty string.
        /// </summary>
        string value;

        public ObjectKey (string key)
        {
            value = key;
        }

        public static readonly ObjectKey Empty = new ObjectKey ();

        int IComparable.CompareTo (object obj)
        {
            if (obj is ObjectKey) {
                return Compare (value, ((ObjectKey)obj).value);
            } else if (obj is string) {
                return Compare (value, (string)obj);
            } else {
                // Null also lands here, since it matches neither type check.
                throw new ArgumentException ("Invalid CompareTo argument type");
            }
        }

        static bool Equals (string a, string b)
        {
            return String.Equals (a, b) || (String.IsNullOrEmpty (a) && String.IsNullOrEmpty (b));
        }

        static int Compare (string a, string b)
        {
            // Without this, String.Compare would order null before the empty string and return
            // nonzero for ("", null).
            if ((String.IsNullOrEmpty (a) && String.IsNullOrEmpty (b))) {
                return 0;
            }

            return String.Compare (a, b);
        }

        public override string ToString ()
        {
            // Unlike the implicit string conversion, this never returns null.
            return value ?? String.Empty;
        }

        public bool Equals (ObjectKey key)
        {
            return Equals (value, key);
        }

        public bool Equals (string key)
        {
            return Equals (value, key);
        }

        public override bool Equals (object obj)
        {
            return obj is ObjectKey
                ? Equals (((ObjectKey)obj).value, value)
                : obj is string && Equals ((string)obj, value);
        }

        public int CompareTo (string key)
        {
            return ObjectKey.Compare (value, key);
        }

        public int CompareTo (ObjectKey key)
        {
            return ObjectKey.Compare (value, key.value);
        }

        public override int GetHashCode ()
        {
            // Null and empty both hash to 0, so keys that are equal under the null-or-empty rule
            // share a hash.
            return !String.IsNullOrEmpty (value) ? value.GetHashCode () : 0;
        }

        public static bool operator == (ObjectKey a, ObjectKey b)
        {
            return Equals (a.value, b.value);
        }

        public static bool operator != (ObjectKey a, ObjectKey b)
        {
            return !Equals (a.value, b.value);
        }

        public static implicit operator String (ObjectKey key)
        {
            // Returns the raw value, so Empty converts to null rather than the empty string.
            return key.value;
        }

        public static implicit operator ObjectKey (String key)
        {
            return new ObjectKey (key);
        }
    }
}
