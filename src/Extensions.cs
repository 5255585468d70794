/*
 * Reflection helpers that read, type-check and write an object's public properties by name, plus
 * converters from loosely typed values to enum, DateTime and DateTimeOffset. SetPropertyValue
 * sends enum and nullable-enum properties through CorrectedEmumValue, so a name, a number or a
 * string can be assigned to them, while other properties take the value as given. A missing
 * property gives default, null or no change, and throws ArgumentException only when throwException
 * is true.
 */
using System;
using System.Reflection;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    public static class Extensions
    {
        /// <summary>
        /// obj must not be null, since GetType is called on it directly. The cast unboxes, so T
        /// must match the property type: an int property read as long throws InvalidCastException.
        /// </summary>
        public static T GetPropertyValue<T>(this object obj, string propertyName, bool throwException = false)
        {
            var propInfo = obj.GetType().GetProperty(propertyName);
            if (propInfo != null)
            {
                return (T)propInfo.GetValue(obj, null);
            }
            else
            {
                if (throwException)
                {
                    throw new ArgumentException(string.Format("The property '{0}' does not exist", propertyName));
                }
                return default(T);
            }
        }

        /// <summary>
        /// Gives the declared type, so a nullable-enum property yields Nullable&lt;TEnum&gt;; a
        /// null obj gives null even when throwException is true.
        /// </summary>
        public static Type GetPropertyValueType(this object obj, string propertyName, bool throwException = false)
        {
            if (obj != null)
            {
                var propInfo = obj.GetType().GetProperty(propertyName);
                if (propInfo != null)
                {
                    return propInfo.PropertyType;
                }
                if (throwException)
                {
                    throw new ArgumentException(string.Format("The property '{0}' does not exist", propertyName));
                }
            }
            return null;
        }

        public static void SetPropertyValue(this object obj, string name, object value, bool throwException = false)
        {
            var propInfo = obj.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty);
            if (propInfo != null)
            {
                //handle nullable type
                Type underlyingType = Nullable.GetUnderlyingType(propInfo.PropertyType);

                if (propInfo.PropertyType.IsEnum)
                {
                    propInfo.SetValue(obj, value.CorrectedEmumValue(propInfo.PropertyType), null);
                }
                else if (underlyingType != null && underlyingType.IsEnum)
                {
                    propInfo.SetValue(obj, value.CorrectedEmumValue(underlyingType), null);
                }
                else
                    propInfo.SetValue(obj, value, null);
            }
            else if (throwException)
            {
                throw new ArgumentException(string.Format("The property '{0}' does not exist", name));
            }
        }

        /// <summary>
        /// Example: 1 gives the member numbered 1, and "green" matches Green because parsing
        /// ignores case.
        /// </summary>
        public static object CorrectedEmumValue(this object value, Type targetUnderlyingType)
        {
            if (value == null)
                return null;
            else if (value.GetType() == targetUnderlyingType)
                return Enum.ToObject(targetUnderlyingType, value);
            else
            {
                object result = null;

                // Only Int32 takes the numeric path; a long 2 becomes the text "2", which
                // Enum.Parse also accepts as a number.
                if (value is Int32)
                    result = Enum.ToObject(targetUnderlyingType, (Int32)value);
                else
                {
                    var strValue = value.ToString();
                    // Empty text gives null; text that is neither a member name nor a number makes
                    // Enum.Parse throw ArgumentException.
                    if (!string.IsNullOrEmpty(strValue))
                        result = Enum.ToObject(targetUnderlyingType, Enum.Parse(targetUnderlyingType, strValue, true));
                }

                return result;
            }
        }

        /// <summary>
        /// The value's ToString text is parsed in the current culture; empty text gives null, and
        /// unreadable text throws FormatException.
        /// </summary>
        public static DateTime? CorrectedDateTimeValue(this object value)
        {
            if (value == null)
                return null;
            else
            {
                DateTime? result = null;

                var strValue = value.ToString();
                if (!string.IsNullOrEmpty(strValue))
                    result = DateTime.Parse(strValue);

                return result;
            }
        }

        public static DateTimeOffset? CorrectedDateTimeOffsetValue(this object value)
        {
            if (value == null)
                return null;
            else
            {
                DateTimeOffset? result = null;

                var strValue = value.ToString();
                if (!string.IsNullOrEmpty(strValue))
                    result = DateTimeOffset.Parse(strValue);

                return result;
            }
        }
    }
}
