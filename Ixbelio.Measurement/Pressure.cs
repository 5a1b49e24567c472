/*
 * Gives pressures a unit, psi or bar, and a reading type, and parses both from text. PressureUnit
 * factors are sizes in psi, so conversion runs through ConvertibleUnit and yields a Pressure that
 * keeps its Type. Pressure adds and subtracts in the left operand's unit, and its display appends
 * a short type letter to the unit name, as in 14.7 psia.
 */
using System;
using System.Text;

namespace Ixbelio.Measurement
{
    public enum PressureType
    {
        Absolute,
        Differential,
        Gauge,
        SealedGauge,
        Unknown,
        Missing,
        Compound,
        Vacuum,
        DualDifferential
    }

    public static class PressureExtensions
    {
        public static PressureType ToPressureType(this string s)
        {
            // Trims and lower-cases before matching, so "Gage " gives Gauge. Only Absolute,
            // Differential and Gauge can be returned, and any other text throws.
            var input = s.Trim().ToLower();
            if (input == "a" || input.StartsWith("abs"))
                return PressureType.Absolute;
            if (input == "d" || input.StartsWith("diff"))
                return PressureType.Differential;
            if (input == "g" || input.StartsWith("gauge") || input.StartsWith("gage"))
                return PressureType.Gauge;
            throw new ArgumentException(string.Format("{0} is not a recognized pressure type", s));
        }

        public static PressureUnit ToPressureUnit(this string s)
        {
            // Matches the whole lower-cased string with no trimming, so " psi" throws.
            switch(s.ToLower())
            {
                case "psi":
                    return PressureUnit.Psi;
                case "bar":
                    return PressureUnit.Bar;
                default:
                    throw new ArgumentException("Unsupported pressure unit", "s");
            }
        }
    }

    public class PressureUnit : ConvertibleUnit
    {
        public static readonly PressureUnit Psi = new PressureUnit("psi", 1.0);
        /// <summary>
        /// Bar2Psi is a const, so its value is fixed at compile time and this field gets the right
        /// factor even though the constant is declared below it.
        /// </summary>
        public static readonly PressureUnit Bar = new PressureUnit("bar", Bar2Psi);

        //1 bar = 14.50377738 psi
        public const double Bar2Psi = 14.50377738;

        public PressureUnit(string name, double factor) : base(name, Dimension.Pressure, factor)
        {

        }
    }

    public class Pressure : Measurement, IConvertibleMeasurement
    {
        public Pressure(double value, PressureUnit unit, PressureType type) : base(value, unit)
        {
            Type = type;
        }

        public Pressure(double value, PressureUnit unit) : this(value, unit, PressureType.Unknown)
        {
        }

        public PressureType Type { get; private set; }
        public PressureUnit PressureUnit { get { return (PressureUnit)Unit; } }

        /// <summary>
        /// Example: psi with type Absolute displays as psia; types with no letter show the unit
        /// name alone.
        /// </summary>
        public override string DisplayUnit { get { return string.Format("{0}{1}", Unit.Name, DisplayType); } }

        public Pressure ConvertPressure(PressureUnit unit)
        {
            // Rebuilt from Convert's value with this Type, typed as Pressure for callers.
            return new Pressure(Convert(unit).Value, unit, Type);
        }

        public Pressure ConvertPressure(PressureUnit unit, int decimals)
        {
            return new Pressure(Convert(unit, decimals).Value, unit, Type);
        }

        //methods defined to satisify IConvertibleMeasurement interface
        public Measurement Convert(Unit unit)
        {
            PressureUnit to = unit as PressureUnit;
            if (to == null)
                throw new ArgumentException("Must be a PressureUnit", "unit");

            return new Pressure(ConvertibleUnit.Convert(this, to).Value, to, Type);
        }

        //methods defined to satisify IConvertibleMeasurement interface
        public Measurement Convert(Unit unit, int decimals)
        {
            PressureUnit to = unit as PressureUnit;
            if (to == null)
                throw new ArgumentException("Must be a PressureUnit", "unit");
            
            // The result comes from ConvertibleUnit.Create, which already returns a Pressure
            // carrying this Type.
            return ConvertibleUnit.Convert(this, to, decimals);
        }

        public override string ToString()
        {
            return string.Format("{0} {1}{2}", Value.ToString(), Unit, DisplayType);
        }

        public override string ToString(int decimals)
        {
            if (decimals < 0) 
                throw new ArgumentException("The number of decimal places must be grater than or equal to zero.", "decimals");
            
            var val = Value.ToString(string.Format("F{0}", decimals));
            return string.Format("{0} {1}{2}", val, Unit, DisplayType);
        }

        public string DisplayType { get { return TypeChar(this.Type); } }

        public static Pressure operator +(Pressure pressure1, Pressure pressure2)
        {
            Pressure tmp = null;
            // Units are compared by reference here; a different unit converts the right operand
            // into the left one's. The sum keeps the left operand's unit and type, so the right
            // operand's type is dropped. Example: 1 bar + 14.50377738 psi converts the psi to 1
            // bar and gives 2 bar.
            if (pressure2.Unit == pressure1.Unit) tmp = pressure2;
            else tmp = (Pressure)pressure2.Convert(pressure1.Unit);

            return new Pressure(pressure1.Value + tmp.Value, pressure1.PressureUnit, pressure1.Type);
        }

        public static Pressure operator -(Pressure pressure1, Pressure pressure2)
        {
            Pressure tmp = null;
            // Same unit handling as addition: the difference is in the left operand's unit and
            // type.
            if (pressure2.Unit == pressure1.Unit) tmp = pressure2;
            else tmp = (Pressure)pressure2.Convert(pressure1.Unit);

            return new Pressure(pressure1.Value - tmp.Value, pressure1.PressureUnit, pressure1.Type);
        }

        public static Pressure Abs(Pressure pressure)
        {
            return new Pressure(Math.Abs(pressure.Value), pressure.PressureUnit, pressure.Type);
        }

        public static string TypeChar(PressureType type)
        {
            // Unknown, Missing, Compound, Vacuum and DualDifferential map to an empty string.
            switch(type)
            {
                case PressureType.Absolute:
                    return "a";
                case PressureType.Differential:
                    return "d";
                case PressureType.Gauge:
                    return "g";
                case PressureType.SealedGauge:
                    return "sg";
                default:
                    return "";
            }
        }
    }
}
