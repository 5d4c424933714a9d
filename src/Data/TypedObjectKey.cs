/*
 * Mutable pair of an ObjectType and an ObjectKey that prints as key, colon, type and converts
 * implicitly to either part.
 */
using System;

namespace Selbevio.Data {

	public struct TypedObjectKey {

		public static readonly TypedObjectKey Empty = new TypedObjectKey ();

		public ObjectType Type {
			get;
			set;
		}

		public ObjectKey Key {
			get;
			set;
		}

		public override string ToString ()
		{
			return string.Format ("{0}:{1}", Key, Type);
		}

		public static implicit operator ObjectKey (TypedObjectKey typedKey)
		{
			return typedKey.Key;
		}

		public static implicit operator ObjectType (TypedObjectKey typedKey)
		{
			return typedKey.Type;
		}
	}
}
