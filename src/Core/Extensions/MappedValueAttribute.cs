using System;

namespace Selbevio.Core.Extensions
{
    /// <summary>
    /// The string an enum field stands for outside the app (e.g. the "type" of an uploaded
    /// play event, a carrier name); read with ToMappedValue ().
    /// </summary>
    [AttributeUsage (AttributeTargets.Field)]
    public sealed class MappedValueAttribute : Attribute
    {
        /// <summary>
        /// The value is kept exactly as given, with no check for null or empty.
        /// </summary>
        public MappedValueAttribute (string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }
}
