/*
 * Wraps a short type-code string and maps it to and from a model class. Equality and comparison
 * treat null and empty codes as the same value, so Empty, whose code is null, equals a code of "".
 * RealType accepts several codes for one class, while FromRealType gives one code per class, so a
 * code may not round-trip to itself. Implicit conversions to and from string let codes be passed
 * wherever strings are used.
 */
using System;

using Hyena;

namespace Selbevio.Data {
	public struct ObjectType : IComparable, IEquatable<string>, IComparable<string>, IEquatable<ObjectType>, IComparable<ObjectType> {
		string value;

		public static readonly ObjectType Empty = new ObjectType ();
		/// <summary>
		/// Null and empty count as equal; any other pair uses ordinal string equality.
		/// </summary>
		static bool Equals (string a, string b)
		{
			return string.Equals (a, b) || (string.IsNullOrEmpty (a) && string.IsNullOrEmpty (b));
		}

		/// <summary>
		/// Null and empty compare as equal; other pairs use string.Compare, which is
		/// culture-sensitive and sorts null before any non-null string.
		/// </summary>
		static int Compare (string a, string b)
		{
			if (string.IsNullOrEmpty (a) && string.IsNullOrEmpty (b)) {
				return 0;
			}
			return string.Compare (a, b);
		}

		public override string ToString ()
		{
			return value ?? string.Empty;
		}

		public bool Equals (ObjectType type)
		{
			return Equals (type.value, value);
		}

		public bool Equals (string type)
		{
			return Equals (type, value);
		}

		public override bool Equals (object obj)
		{
			if (obj is ObjectType) {
				return Equals (value, ((ObjectType)obj).value);
			}
			return obj is string && Equals (value, (string)obj);
		}

		public int CompareTo (string type)
		{
			return Compare (value, type);
		}

		public int CompareTo (ObjectType type)
		{
			return Compare (value, type.value);
		}

		public int CompareTo (object obj)
		{
			if (obj is ObjectType) {
				return Compare (value, ((ObjectType)obj).value);
			}
			if (obj is string) {
				return Compare (value, (string)obj);
			}
			throw new ArgumentException ("Invalid CompareTo argument type");
		}

		public override int GetHashCode ()
		{
			return (value != null) ? value.GetHashCode () : 0;
		}

		/// <summary>
		/// True when RealType is the given type or a subclass of it; an unrecognized code logs an
		/// error in RealType and then gives a null type, which matches no non-null type.
		/// </summary>
		public bool Is (Type type)
		{
			Type real_type = RealType;
			return real_type == type || (real_type != null && real_type.IsSubclassOf (type));
		}

		public bool IsPlaylist {
			get { return Is (typeof (Playlist)); }
		}

		public bool IsAlbum {
			get { return Is (typeof (Album)); }
		}

		public bool IsArtist {
			get { return Is (typeof (Artist)); }
		}

		public bool IsTrack {
			get { return Is (typeof (Track)); }
		}

		public bool IsUser {
			get { return Is (typeof (User)); }
		}

		public bool IsRadio {
			get { return Is(typeof(Radio)); }
		}

		public bool IsSource {
			get { return Is (typeof (Source)); }
		}

		const string TAG = "ObjectType";

		/// <summary>
		/// Maps each known code to its model class, and some codes share one, for example "a" and
		/// "oa" both give Album. Any other code, null included, is logged and gives null.
		/// </summary>
		public Type RealType {
			get {
				switch (value) {
				case "a":
				case "oa":
					return typeof (Album);
				case "r":
				case "or":
					return typeof (Artist);
				case "rl":
					return typeof (ArtistFromCollection);
				case "t":
				case "ot":
					return typeof (Track);
				case "al":
					return typeof (AlbumFromCollection);
				case "p":
				case "op":
					return typeof (Playlist);
				case "s":
					return typeof (User);
				case "tr":
				case "rr":
				case "e":
				case "h":
				case "c":
					return typeof (Radio);
				}

				Log.Error (TAG, "Unrecognized type: " + value);

				return null;
			}
		}

		/// <summary>
		/// Picks a single code per class, for example Radio gives "rr" although RealType accepts
		/// five codes for it. Any other class, Source included, gives a type with a null code,
		/// which equals Empty.
		/// </summary>
		public static ObjectType FromRealType (Type t)
		{
			if (t == typeof (Album)) {
				return new ObjectType () { value = "a" };
			}
			if (t == typeof (Artist)) {
				return new ObjectType () { value = "r" };
			}
			if (t == typeof (Track)) {
				return new ObjectType () { value = "t" };
			}

			if (t == typeof (AlbumFromCollection)) {
				return new ObjectType () { value = "al" };
			}
			if (t == typeof (ArtistFromCollection)) {
				return new ObjectType () { value = "rl" };
			}

			if (t == typeof (Playlist)) {
				return new ObjectType () { value = "p" };
			}

			if (t == typeof (User)) {
				return new ObjectType () { value = "s" };
			}

			if (t == typeof (Radio)) {
				return new ObjectType () { value = "rr" };
			}

			return (ObjectType)(string)null;
		}

		/// <summary>
		/// Uses the null-equals-empty rule, so Empty == "" is true through the implicit conversion
		/// from string.
		/// </summary>
		public static bool operator == (ObjectType a, ObjectType b)
		{
			return Equals (a.value, b.value);
		}

		public static bool operator != (ObjectType a, ObjectType b)
		{
			return !Equals (a.value, b.value);
		}

		public static implicit operator string (ObjectType type)
		{
			return type.value;
		}

		public static implicit operator ObjectType (string type)
		{
			return new ObjectType () { value = type };
		}
	}
}
