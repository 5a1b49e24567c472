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
}
