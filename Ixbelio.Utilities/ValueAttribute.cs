using System;

namespace Ixbelio.Utilities
{
    /// <summary>
    /// Attaches an integer value to an enumeration constant, read back with <see cref="EnumHelper.GetEnumValue"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ValueAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ValueAttribute" /> class.
        /// </summary>
        /// <param name="value">The value attached to the constant.</param>
        public ValueAttribute(int value)
        {
            // Any int is stored, but -1 reads back from GetEnumValue the same as a constant with
            // no attribute.
            Value = value;
        }

        /// <summary>
        /// Gets the value attached to the constant.
        /// </summary>
        public int Value { get; private set; }
    }
}
