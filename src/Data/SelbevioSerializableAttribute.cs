/*
 * Property attribute naming the field a property is serialized under; CopyTo transfers the name,
 * and subclasses extend it to copy their own settings.
 */
using System;

using Hyena;

namespace Selbevio.Data {
	[AttributeUsage (AttributeTargets.Property)]
	public class SelbevioSerializableAttribute : Attribute {

		public SelbevioSerializableAttribute (string fieldName)
		{
			FieldName = fieldName;
		}

		public string FieldName {
			get;
			set;
		}

		public virtual void CopyTo (SelbevioSerializableAttribute dest)
		{
			dest.FieldName = FieldName;
		}
	}
}
