using System;

namespace Ixbelio.Measurement
{
    /// <summary>
    /// A span of measurements, one of the numbered ranges a device channel can be set to.
    /// </summary>
    public class MeasurementRange
    {
        /// <summary>
        /// Used only for display; Min and Max keep their unrounded values.
        /// </summary>
        private readonly int _decimals;

        public MeasurementRange(Measurement min, Measurement max, int num, int decimals)
        {
            Min = min;
            Max = max;
            Num = num;
            _decimals = decimals;
        }

        public Measurement Min { get; private set; }
        public Measurement Max { get; private set; }
        public int Num { get; private set; }

        public override string ToString()
        {
            // Both ends use the same decimals. For example, 0 and 30 psi with 1 decimal read "0.0
            // psi to 30.0 psi" in an invariant culture.
            return string.Format("{0} to {1}", Min.ToString(_decimals), Max.ToString(_decimals));
        }
    }
}
