/*
 * Looks up enum members by reflection, both to read a value carried by an attribute on a member
 * and to find the member whose attribute value, description or name equals a given string. Members
 * are reached through their field, found by the name that ToString gives. The reverse lookups come
 * in a throwing version and a version that returns a default. The description helpers fall back to
 * the member name when there is no DescriptionAttribute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using lorledex.entities.Attributes;

namespace lorledex.helper
{
    public static class EnumHelper
    {
        /// <summary>
        /// Returns default when the value is null, when ToString names no field (for example an
        /// undefined numeric value), when the member has no T attribute, or when its first T
        /// attribute does not implement IAttribute&lt;R&gt;.
        /// </summary>
        public static R? GetAttributeValue<T, R>(this IConvertible @enum)
        {
            R? value = default;
            if (@enum != null)
            {
                Type type = @enum.GetType();
                FieldInfo fi = type.GetField(@enum.ToString());
                if (fi != null)
                {
                    // If the returned array is not a T[], the as cast gives null and the method
                    // returns default.
                    T[]? attributes = fi.GetCustomAttributes(typeof(T), false) as T[];
                    if (attributes != null && attributes.Length > 0)
                    {
                        if (attributes[0] is IAttribute<R> valueAttribute)
                        {
                            value = valueAttribute.Value;
                        }
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Each field is matched by its R attribute: by its string Value when R implements
        /// IAttribute&lt;string&gt;, by its Description when R is DescriptionAttribute; a field
        /// without an R attribute is matched by its name. Matching is case-sensitive. Throws when
        /// nothing matches.
        /// </summary>
        public static T? GetEnumFromAttributeValue<T, R>(this string value)
        {
            if (typeof(T).IsEnum == false)
            {
                throw new InvalidOperationException();
            }

            // Returns the first field that matches, so two members with the same attribute value
            // resolve to whichever comes first here.
            foreach (FieldInfo fi in typeof(T).GetFields())
            {
                // Attribute.GetCustomAttribute throws AmbiguousMatchException when a field carries
                // more than one R attribute.
                Attribute? attr = Attribute.GetCustomAttribute(fi, typeof(R));

                // A field that has an R attribute is compared only by that attribute, never by its
                // name, even when the attribute value differs.
                if (attr is IAttribute<string> attribute)
                {
                    if(attribute.Value == value)
                        return (T?)fi.GetValue(null);
                }
                else if (attr is DescriptionAttribute)
                {
                    if (((DescriptionAttribute)attr).Description == value)
                        return (T?)fi.GetValue(null);
                }
                else if (fi.Name == value)
                {
                    return (T?)fi.GetValue(null);
                }
            }

            throw new ArgumentException("Enum not found: " + value, "description");
        }

        /// <summary>
        /// Uses the same matching rules as GetEnumFromAttributeValue, but returns defaultValue when
        /// nothing matches. It is not an extension method.
        /// </summary>
        public static T? GetEnumFromAttributeValueOrDefault<T, R>(string value, T defaultValue)
        {
            if (typeof(T).IsEnum == false)
            {
                throw new InvalidOperationException();
            }

            foreach (FieldInfo fi in typeof(T).GetFields())
            {
                Attribute? attr = Attribute.GetCustomAttribute(fi, typeof(R));

                if (attr is IAttribute<string> attribute)
                {
                    if (attribute.Value == value)
                        return (T?)fi.GetValue(null);
                }
                else if (attr is DescriptionAttribute)
                {
                    if (((DescriptionAttribute)attr).Description == value)
                        return (T?)fi.GetValue(null);
                }
                else if (fi.Name == value)
                {
                    return (T?)fi.GetValue(null);
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// enumValue must name a field of enumType, because the result of GetField is used without
        /// a null check.
        /// </summary>
        public static string GetDescription(object enumValue, Type enumType)
        {
            var desc = enumType.GetField(enumValue.ToString())
                               .GetCustomAttributes(typeof(DescriptionAttribute), false)
                               .FirstOrDefault() as DescriptionAttribute;

            if (desc == null)
            {
                return enumValue.ToString();
            }
            return desc.Description;
        }

        public static string GetDescription(this Enum enumValue)
        {
            var desc = enumValue.GetType().GetField(enumValue.ToString())
                                          .GetCustomAttributes(typeof(DescriptionAttribute), false)
                                          .FirstOrDefault() as DescriptionAttribute;

            if (desc == null)
            {
                return enumValue.ToString();
            }
            return desc.Description;
        }

        /// <summary>
        /// Enum.GetValues throws ArgumentException when T is not an enum type.
        /// </summary>
        public static IEnumerable<T> GetValues<T>()
        {
            return (T[])Enum.GetValues(typeof(T));
        }

    }
}
