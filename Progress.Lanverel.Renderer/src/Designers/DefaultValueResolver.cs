/*
 * Works out a property's default value for a designer, either as a typed object or as its string
 * form. GetDefaultValue starts from the property's first DefaultValueAttribute. Without one, it
 * falls back to the zero value of non-nullable primitives or to an enum name. It then routes the
 * candidate by type: DateTime properties go to GetDateTimeDefaultValue, string candidates go
 * through the property's TypeConverter, and other candidates whose type differs from the property
 * type are dropped. A null result means there is no usable default.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Progress.Lanverel.Renderer.Designers
{
    public class DefaultValueResolver : IDefaultValueResolver
    {
        public virtual object GetDefaultValue(PropertyDescriptor descriptor, string componentName, bool asString)
        {
            if (descriptor == null)
            {
                throw new ArgumentNullException(nameof(descriptor));
            }

            object defaultValue = null;
            var defaultValueAttribute = descriptor.Attributes.OfType<DefaultValueAttribute>().FirstOrDefault();

            if (defaultValueAttribute != null)
            {
                defaultValue = defaultValueAttribute.Value;
            }

            var descriptorPropertyType = descriptor.PropertyType;
            // Nullable<T> is unwrapped, so an int? property with DefaultValue(5) is compared
            // against int below and keeps 5.
            var descriptorPropertyTypeUnderlyingType = Nullable.GetUnderlyingType(descriptorPropertyType);
            if (descriptorPropertyTypeUnderlyingType != null)
            {
                descriptorPropertyType = descriptorPropertyTypeUnderlyingType;
            }

            // Only non-nullable primitives get a made-up zero value. A bool property with no
            // attribute gives false, or "False" when asString, while an int? property stays null.
            if (defaultValue == null && descriptorPropertyTypeUnderlyingType == null && descriptorPropertyType.IsPrimitive && descriptorPropertyType.IsValueType)
            {
                defaultValue = Activator.CreateInstance(descriptorPropertyType);
            }

            if (defaultValue != null)
            {
                var defaultValueType = defaultValue.GetType();

                if (descriptorPropertyType == typeof(DateTime))
                {
                    defaultValue = GetDateTimeDefaultValue(defaultValue, defaultValueType, asString);
                }
                else if (defaultValueType == typeof(string))
                {
                    defaultValue = GetDefaultValueFromString(descriptor, defaultValue, asString);
                }
                else if (!descriptorPropertyType.Equals(defaultValueType))
                {
                    defaultValue = null;
                }
            }
            else if (descriptorPropertyType.IsEnum)
            {
                string[] propertyTypeNames = Enum.GetNames(descriptorPropertyType);
                if (propertyTypeNames.Length > 0)
                {
                    defaultValue = propertyTypeNames[0];

                    if (!asString)
                    {
                        defaultValue = Enum.Parse(descriptorPropertyType, defaultValue.ToString());
                    }
                }
            }

            if (asString && defaultValue != null)
            {
                return defaultValue.ToString();
            }

            return defaultValue;
        }

        /// <summary>
        /// Checks a string default against the property's TypeConverter. A valid string is kept as
        /// is when asString or converted to the property type otherwise, and an invalid one yields
        /// null. When the converter cannot read strings, the raw string survives only for asString.
        /// </summary>
        private static object GetDefaultValueFromString(PropertyDescriptor descriptor, object defaultValue, bool asString)
        {
            if (descriptor.Converter.CanConvertFrom(typeof(string)))
            {
                if (descriptor.Converter.IsValid(defaultValue))
                {
                    defaultValue = asString ? defaultValue : descriptor.Converter.ConvertFromString((string)defaultValue);
                }
                else
                {
                    defaultValue = null;
                }
            }
            else
            {
                defaultValue = asString ? defaultValue : null;
            }

            return defaultValue;
        }

        /// <summary>
        /// Uses one exact UTC pattern with milliseconds and a trailing Z. String defaults that miss
        /// that pattern, for example by lacking milliseconds, become null. DateTime defaults are
        /// moved to UTC and formatted with the pattern when asString, and other types pass through
        /// unchanged.
        /// </summary>
        private static object GetDateTimeDefaultValue(object defaultValue, Type defaultValueType, bool asString)
        {
            var format = "yyyy-MM-ddTHH:mm:ss.fffZ";

            if (defaultValueType == typeof(string))
            {
                DateTime defaultDateTime;
                if (!DateTime.TryParseExact(defaultValue.ToString(), format, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AdjustToUniversal, out defaultDateTime))
                {
                    defaultValue = null;
                }

                // When asString, a matching string is returned exactly as written; otherwise the
                // parsed value, already adjusted to UTC, replaces it.
                if (!asString && defaultValue != null)
                {
                    defaultValue = defaultDateTime;
                }
            }
            else if (defaultValueType == typeof(DateTime))
            {
                defaultValue = ((DateTime)defaultValue).ToUniversalTime();

                if (asString)
                {
                    defaultValue = ((DateTime)defaultValue).ToString(format, DateTimeFormatInfo.InvariantInfo);
                }
            }

            return defaultValue;
        }
    }
}
