/*
 * Property attribute that adds an IsDetailed flag, false unless the constructor is told otherwise,
 * to a serialized field name. CopyTo copies the flag only when the destination is also a
 * SelbevioFieldAttribute.
 */
using System;
using System.Collections.Generic;

using Hyena;

namespace Selbevio.Data {
	[AttributeUsage (AttributeTargets.Property)]
	public class SelbevioFieldAttribute : SelbevioSerializableAttribute {

		public SelbevioFieldAttribute (string fieldName, bool isDetailedField = false) : base (fieldName)
		{
			IsDetailed = isDetailedField;
		}

		public bool IsDetailed {
			get;
			set;
		}

		public override void CopyTo (SelbevioSerializableAttribute dest)
		{
			base.CopyTo (dest);
			var dest_field = dest as SelbevioFieldAttribute;
			if (dest_field != null) {
				dest_field.IsDetailed = IsDetailed;
			}
		}
	}
}
