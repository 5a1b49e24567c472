using System;
using System.ComponentModel;


namespace Ixbelio.Utilities
{
    /// <summary>
    /// Contains helper functions to aid in getting values from enum types.
    /// </summary>
    public static class EnumHelper
    {
        /// <summary>
        /// Gets the description from an enumeration value.
        /// </summary>
        /// <param name="value">The value to get the description for.</param>
        /// <returns>The description of the enumeration constant.</returns>
        public static string GetEnumDescription(this Enum value)
        {
            // Using reflection, get the DescriptionAttribute object that is associated
            // with the enumeration constant.
            DescriptionAttribute[] attrs =
                (DescriptionAttribute[])value.GetType().GetField(value.ToString())
                ?.GetCustomAttributes(typeof(DescriptionAttribute), false);

            // Return the description if found, otherwise, return the enumeration constant name.
            if ((attrs != null) && (attrs.Length > 0))
                return attrs[0].Description;
            else
                return value.ToString();
        }

        /// <summary>
        /// Gets the value from an enumeration value.
        /// </summary>
        /// <param name="v">The enumerator.</param>
        /// <returns>Value from attibute, or -1 if not found</returns>
        public static int GetEnumValue(this Enum v)
        {
            // Using reflection, get the ValueAttribute object that is associated
            // with the enumeration constant
            ValueAttribute[] attrs = (ValueAttribute[])v.GetType().GetField(v.ToString())?.GetCustomAttributes(typeof(ValueAttribute), false);
            // Return value if found, otherwise -1
            if (attrs != null && attrs.Length > 0)
            {
                // Only the first attribute is read; AttributeUsage allows one per field.
                return attrs[0].Value;
            }
            else
            {
                // Also returned when the value is not a single named constant, because GetField
                // finds no field. A constant marked [Value(-1)] therefore cannot be told apart.
                return -1;
            }                
        }
    }
}
