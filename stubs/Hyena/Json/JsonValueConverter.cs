// Replacement for part of the Hyena library (Hyena.Json), written from the callers in src/.
// Converts a stored JSON (or BSON) value to the type a typed getter asks for: numbers to any
// numeric type or enum, strings to enums, DateTime from ISO 8601 / RFC 1123 text or from
// seconds since the Unix epoch, bool from numbers or text, and anything simple to string.
using System;
using System.Globalization;

namespace Hyena.Json
{
    internal static class JsonValueConverter
    {

        public static bool TryConvert (object value, Type type, out object result)
        {
            result = null;
            if (value == null) {
                return false;
            }

            var underlying = Nullable.GetUnderlyingType (type);
            if (underlying != null) {
                type = underlying;
            }

            if (type.IsInstanceOfType (value)) {
                result = value;
                return true;
            }

            try {
                var text = value as string;
                bool is_number = IsNumber (value);

                if (type.IsEnum) {
                    if (text != null) {
                        result = Enum.Parse (type, text, true);
                    } else if (is_number || value is Enum) {
                        result = Enum.ToObject (type, Convert.ChangeType (value, Enum.GetUnderlyingType (type), CultureInfo.InvariantCulture));
                    }
                } else if (type == typeof (DateTime)) {
                    DateTime date;
                    if (text != null && DateTime.TryParse (text, CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date)) {
                        result = date;
                    } else if (is_number) {
                        result = DateTimeExtensions.Epoch.AddSeconds (Convert.ToDouble (value, CultureInfo.InvariantCulture));
                    }
                } else if (type == typeof (string)) {
                    if (value is bool) {
                        result = (bool)value ? "true" : "false";
                    } else if (value is IFormattable) {
                        result = ((IFormattable)value).ToString (null, CultureInfo.InvariantCulture);
                    } else {
                        result = value.ToString ();
                    }
                } else if (type == typeof (bool)) {
                    bool flag;
                    if (is_number) {
                        result = Convert.ToDouble (value, CultureInfo.InvariantCulture) != 0;
                    } else if (text != null && bool.TryParse (text, out flag)) {
                        result = flag;
                    }
                } else if (type.IsPrimitive || type == typeof (decimal)) {
                    if (is_number || text != null || value is bool || value is Enum) {
                        result = Convert.ChangeType (value is Enum ? Convert.ToInt64 (value, CultureInfo.InvariantCulture) : value,
                            type, CultureInfo.InvariantCulture);
                    }
                }
            } catch (FormatException) {
            } catch (InvalidCastException) {
            } catch (OverflowException) {
            } catch (ArgumentException) {
            }

            return result != null;
        }

        static bool IsNumber (object value)
        {
            return value is long || value is int || value is double || value is float || value is decimal
                || value is short || value is ushort || value is byte || value is sbyte || value is uint || value is ulong;
        }
    }
}
