/*
 * Pairs a numeric value with a unit, and converts and orders such values within a dimension. A
 * Unit has a name and either a known Dimension or a free-text dimension name. ConvertibleUnit adds
 * a factor to a base unit, and its Convert rebuilds the result through Create so that pressure and
 * voltage subtypes survive conversion. Measurement.CompareTo first converts the other measurement
 * into this one's unit: by factor for convertible units, or by slope and offset for temperatures.
 */
using System;

namespace Ixbelio.Measurement
{
    public enum Dimension
    {
        Other = 0,
        Pressure = 1,
        Temperature = 2,
        Voltage = 3
    }

    public interface IConvertibleMeasurement
    {
        Measurement Convert(Unit unit);
        Measurement Convert(Unit unit, int decimals);
    }

    public class Unit
    {
        public Unit(string name, Dimension dimension)
        {
            Name = name;
            Dimension = dimension;
        }
        /// <summary>
        /// Dimension stays at its default, Other, so DimensionDisplay shows the given name instead.
        /// </summary>
        public Unit(string name, string dimension)
        {
            Name = name;
            DimensionName = dimension;
        }

        public Dimension Dimension { get; private set; }
        public string DimensionName { get; private set; }
        public string DimensionDisplay { get { return Dimension == Dimension.Other ? DimensionName : Dimension.ToString(); } }
        public string Name { get; private set; }

        public override string ToString()
        {
            return this.Name;
        }
    }

    public class ConvertibleUnit : Unit
    {
        public ConvertibleUnit(string name, Dimension dimension, double factor) : base(name, dimension)
        {
            Factor = factor;
        }

        /// <summary>
        /// The size of one of this unit in the base unit of its dimension (psi, V).
        /// </summary>
        public double Factor { get; private set; }

        /// <summary>
        /// Multiplies into the base unit, then divides by the target's factor; m.Unit must be a
        /// ConvertibleUnit or the cast throws. Example: 2 bar to psi is 2 * 14.50377738 / 1 =
        /// 29.00755476.
        /// </summary>
        public static Measurement Convert(Measurement m, ConvertibleUnit unit)
        {
            return Create(m, m.Value * ((ConvertibleUnit)m.Unit).Factor / unit.Factor, unit);
        }

        public static Measurement Convert(Measurement m, ConvertibleUnit unit, int decimals)
        {
            return Create(m, Math.Round(m.Value * ((ConvertibleUnit)m.Unit).Factor / unit.Factor, decimals), unit);
        }

        // the converted measurement keeps the runtime type of the original
        private static Measurement Create(Measurement m, double value, ConvertibleUnit unit)
        {
            // A pressure keeps its Type; anything that is neither a Pressure nor a Voltage becomes
            // a plain Measurement.
            if (m is Pressure)
                return new Pressure(value, (PressureUnit)unit, ((Pressure)m).Type);
            if (m is Voltage)
                return new Voltage(value, (VoltageUnit)unit);
            return new Measurement(value, unit);
        }
    }

    public class Measurement : IComparable<Measurement>
    {
        public Measurement(double value, Unit unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; private set; }
        public Unit Unit { get; private set; }

        public virtual string DisplayUnit { get { return Unit.Name; } }

        public override string ToString()
        {
            return string.Format("{0} {1}", Value, DisplayUnit);
        }

        public virtual string ToString(int decimals)
        {
            return string.Format("{0} {1}", Value.ToString(string.Format("F{0}", decimals)), DisplayUnit);
        }

        public override bool Equals(object obj)
        {
            var m = obj as Measurement;
            // Units are compared through their Equals, which is by reference for units that do not
            // override it and by slope and offset for temperature units.
            return (object)m != null && m.Value.Equals(Value) && Equals(m.Unit, Unit);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply wrap on overflow instead of throwing; a null unit adds
            // zero.
            return unchecked(Value.GetHashCode() * 23 + (Unit == null ? 0 : Unit.GetHashCode()));
        }

        /// <summary>
        /// Compares with another measurement of the same dimension, converted to this unit.
        /// </summary>
        public int CompareTo(Measurement other)
        {
            double value = other.Value;
            // Only differing units need conversion; equal units compare the raw values directly.
            if (!Equals(other.Unit, Unit))
            {
                if (Unit.Dimension != other.Unit.Dimension)
                    throw new ArgumentException("Measurements of different dimensions can not be compared", "other");
                // Any non-convertible unit of matching dimension is cast to TemperatureUnit.
                // Example: this is 1 bar and other is 14 psi, so other becomes 14 / 14.50377738 ≈
                // 0.965 bar and the result is positive.
                value = Unit is ConvertibleUnit ? ConvertibleUnit.Convert(other, (ConvertibleUnit)Unit).Value
                    : TemperatureUnit.Convert(new Temperature(value, (TemperatureUnit)other.Unit), (TemperatureUnit)Unit).Value;
            }
            return Value.CompareTo(value);
        }

        // as with nullable values, a comparison with a missing (null) measurement is false
        public static bool operator <(Measurement m1, Measurement m2)
        {
            // Both operands must be non-null or the result is false, so with a null operand both m
            // < n and m >= n are false.
            return m1 != null && m2 != null && m1.CompareTo(m2) < 0;
        }

        public static bool operator >(Measurement m1, Measurement m2)
        {
            return m1 != null && m2 != null && m1.CompareTo(m2) > 0;
        }

        public static bool operator <=(Measurement m1, Measurement m2)
        {
            return m1 != null && m2 != null && m1.CompareTo(m2) <= 0;
        }

        public static bool operator >=(Measurement m1, Measurement m2)
        {
            return m1 != null && m2 != null && m1.CompareTo(m2) >= 0;
        }
    }
}
