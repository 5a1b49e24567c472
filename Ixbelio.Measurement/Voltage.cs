/*
 * Adds volts as a convertible unit with factor 1, so any further VoltageUnit is sized in volts.
 * Voltage converts through ConvertibleUnit, whose Create returns a Voltage, which lets
 * ConvertVoltage cast the result. Voltages add and subtract in the left operand's unit.
 */
using System;
using System.Text;

namespace Ixbelio.Measurement
{
    public class VoltageUnit : ConvertibleUnit
    {
        public static readonly VoltageUnit Volt = new VoltageUnit("V", 1.0);

        public VoltageUnit(string name, double factor) : base(name, Dimension.Voltage, factor)
        {
        }
    }

    public class Voltage : Measurement
    {
        public Voltage(double value, VoltageUnit unit) : base(value, unit)
        {
        }

        public VoltageUnit VoltageUnit { get { return (VoltageUnit)Unit; } }

        public Voltage ConvertVoltage(VoltageUnit unit)
        {
            return (Voltage)Convert(unit);
        }

        public Voltage ConvertVoltage(VoltageUnit unit, int decimals)
        {
            return (Voltage)Convert(unit, decimals);
        }

        public Measurement Convert(Unit unit)
        {
            VoltageUnit to = unit as VoltageUnit;
            if (to == null)
                throw new ArgumentException("Must be a VoltageUnit", "unit");

            // The constructor only accepts a VoltageUnit, so the factor cast inside
            // ConvertibleUnit.Convert holds.
            return ConvertibleUnit.Convert(this, to);
        }

        public Measurement Convert(Unit unit, int decimals)
        {
            VoltageUnit to = unit as VoltageUnit;
            if (to == null)
                throw new ArgumentException("Must be a VoltageUnit", "unit");

            return ConvertibleUnit.Convert(this, to, decimals);
        }

        public static Voltage operator +(Voltage v1, Voltage v2)
        {
            Voltage tmp = null;
            // Units are compared by reference and a different unit is converted first; the result
            // keeps v1's unit. Example: 5 V + 2 V = 7 V.
            if (v2.Unit == v1.Unit) tmp = v2;
            else tmp = (Voltage)v2.Convert(v1.Unit);

            return new Voltage(v1.Value + tmp.Value, v1.VoltageUnit);
        }

        public static Voltage operator -(Voltage v1, Voltage v2)
        {
            Voltage tmp = null;
            // Subtraction converts v2 the same way, so 5 V - 2 V = 3 V in v1's unit.
            if (v2.Unit == v1.Unit) tmp = v2;
            else tmp = (Voltage)v2.Convert(v1.Unit);

            return new Voltage(v1.Value - tmp.Value, v1.VoltageUnit);
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", Value, Unit);
        }

        public override string ToString(int decimals = 0)
        {
            if (decimals < 0)
                throw new ArgumentException("The number of decimal places must be grater than or equal to zero.", "decimals");

            var val = Value.ToString(string.Format("F{0}", decimals));
            // Example: 3.14159 V with 2 decimals gives 3.14 V.
            return string.Format("{0} {1}", val, Unit);
        }
    }
}
