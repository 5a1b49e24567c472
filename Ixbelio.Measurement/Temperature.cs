/*
 * Converts temperatures between linear scales defined relative to Fahrenheit. Each TemperatureUnit
 * maps a value to Fahrenheit as value * Slope + Offset, and Convert applies the source mapping and
 * then inverts the target's. Units are equal when their slope and offset match, which
 * Measurement.Equals and CompareTo rely on. Temperature formats values with a degree sign and can
 * show them in both Celsius and Fahrenheit.
 */
using System;
using System.Text;

namespace Ixbelio.Measurement
{
    public static class TemperatureExtensions
    {
        public static TemperatureUnit ToTemperatureUnit(this string input)
        {
            // Case-insensitive but not trimmed; both spellings of Fahrenheit are accepted.
            switch(input.ToLower())
            {
                case "f":
                case "farenheit":
                case "fahrenheit":
                    return TemperatureUnit.F;
                case "c":
                case "celsius":
                case "centigrade":
                    return TemperatureUnit.C;
                default:
                    throw new ArgumentException("Unsupported temperature unit", "s");
            }
        }
    }

    public class TemperatureUnit : Unit
    {
        public static readonly TemperatureUnit F = new TemperatureUnit("F", 1.0, 0.0);
        /// <summary>
        /// Celsius to Fahrenheit: 100 * 1.8 + 32 = 212.
        /// </summary>
        public static readonly TemperatureUnit C = new TemperatureUnit("C", 1.8, 32.0);

        private readonly double _slope;
        private readonly double _offset;

        public TemperatureUnit(string name, double slope, double offset) :
            base(name, Dimension.Temperature)
        {
            _slope = slope;
            _offset = offset;
        }

        public double Slope { get { return _slope; } }
        public double Offset { get { return _offset; } }

        public override bool Equals(object obj)
        {
            var unit = obj as TemperatureUnit;
            // Name is ignored, so any unit with slope 1.8 and offset 32 equals C.
            return (object)unit != null && (unit.Offset == this.Offset && unit.Slope == this.Slope);
        }

        public override int GetHashCode()
        {
            // Dimension is always Temperature for units built by this constructor, so the hash
            // varies with slope and offset, matching Equals.
            return ((unchecked (17 * 23) + Slope.GetHashCode()) * 23 +
                   Offset.GetHashCode()) * 23 + Dimension.GetHashCode();
        }

        public static Temperature Convert(Temperature m, TemperatureUnit unit)
        {
            // Example: 100 C to F is (100 * 1.8 + 32 - 0) / 1 = 212, and F to C is (212 * 1 + 0 -
            // 32) / 1.8 = 100. Equal units just rewrap the value.
            return (m.Unit.Equals(unit) ? new Temperature(m.Value, unit) : new Temperature(((m.Value * ((TemperatureUnit)m.Unit).Slope + ((TemperatureUnit)m.Unit).Offset) - unit.Offset) / unit.Slope, unit));
        }

        public static Temperature Convert(Temperature m, TemperatureUnit unit, int decimals)
        {
            // When the units are equal the value is returned unrounded.
            return (m.Unit.Equals(unit) ? new Temperature(m.Value, unit) : new Temperature(Math.Round(((m.Value * ((TemperatureUnit)m.Unit).Slope + ((TemperatureUnit)m.Unit).Offset) - unit.Offset) / unit.Slope, decimals), unit));
        }

        public static bool operator ==(TemperatureUnit u1, TemperatureUnit u2)
        {
            // Casting to object avoids recursing into this operator while checking for null.
            if ((object)u1 == null)
                return (object)u2 == null;
            return u1.Equals(u2);
        }

        public static bool operator !=(TemperatureUnit u1, TemperatureUnit u2)
        {
            return !(u1 == u2);
        }
    }

    public class Temperature : Measurement, IConvertibleMeasurement
    {
        public Temperature(double value, TemperatureUnit unit) : base (value, unit)
        {
        }

        public TemperatureUnit TemperatureUnit { get { return (TemperatureUnit)Unit; } }

        public Temperature ConvertTemperature(TemperatureUnit unit)
        {
            // The cast holds because TemperatureUnit.Convert returns a Temperature in both
            // branches.
            return (Temperature)Convert(unit);
        }

        public Temperature ConvertTemperature(TemperatureUnit unit, int decimals)
        {
            return (Temperature)Convert(unit, decimals);
        }

        //methods defined to satisify IConvertibleMeasurement interface
        public Measurement Convert(Unit unit)
        {
            TemperatureUnit to = unit as TemperatureUnit;
            if (to == null)
                throw new ArgumentException("Must be a TemperatureUnit", "unit");

            return TemperatureUnit.Convert(this, to);
        }

        //methods defined to satisify IConvertibleMeasurement interface
        public Measurement Convert(Unit unit, int decimals)
        {
            TemperatureUnit to = unit as TemperatureUnit;
            if (to == null)
                throw new ArgumentException("Must be a TemperatureUnit", "unit");

            return TemperatureUnit.Convert(this, to, decimals);
        }

        public override string ToString()
        {
            return string.Format("{0} °{1}", Value, Unit.ToString());
        }

        public override string ToString(int decimals = 0)
        {
            if (decimals < 0)
                throw new ArgumentException("The number of decimal places must be grater than or equal to zero.", "decimals");

            var val = Value.ToString(string.Format("F{0}", decimals));
            return string.Format("{0} °{1}", val, Unit.ToString());
        }

        public string ToDoubleUnitString(int decimals = 0)
        {
            // A Celsius value is followed by its Fahrenheit equivalent; any other unit is followed
            // by Celsius. Example: 100 °C with 0 decimals gives 100 °C (212 °F).
            return (Unit.Equals(TemperatureUnit.C))
                ? string.Format("{0} ({1})", this.ToString(decimals), this.Convert(TemperatureUnit.F).ToString(decimals))
                : string.Format("{0} ({1})", this.ToString(decimals), this.Convert(TemperatureUnit.C).ToString(decimals));
        }
    }
}
