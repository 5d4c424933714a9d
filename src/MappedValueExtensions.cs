using System;

using Selbevio.Core.Extensions;

namespace Selbevio
{
    public static class MappedValueExtensions
    {
        /// <summary>
        /// The [MappedValue] of an enum value's field, or the value's name when the field has none.
        /// </summary>
        public static string ToMappedValue (this Enum value)
        {
            // GetField returns null for a value that names no member, such as an undefined number,
            // so that value's ToString() is returned.
            var field = value.GetType ().GetField (value.ToString ());
            var attribute = field == null
                ? null
                : (MappedValueAttribute)Attribute.GetCustomAttribute (field, typeof (MappedValueAttribute));
            return attribute != null ? attribute.Value : value.ToString ();
        }
    }
}
