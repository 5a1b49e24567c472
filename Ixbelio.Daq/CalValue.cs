using Ixbelio.Framework;

namespace Ixbelio.Daq
{
    /// <summary>
    /// A value of a calibration (a reading or a coefficient): failed when set outside its limits.
    /// </summary>
    public class CalValue : BaseViewModel
    {
        public double? Value { get; private set; }

        /// <summary>
        /// Gets the error of a reading as a fraction of full scale
        /// </summary>
        public double? Error { get; private set; }

        public bool Fail { get; private set; }

        public bool HasValue => Value.HasValue;

        public void SetValue(double value)
        {
            // Min and max equal the value, so a plain value never fails.
            Set(value, null, value, value);
        }

        /// <summary>
        /// Sets the value and its error; returns false (Fail) when the value is outside [min, max]
        /// </summary>
        internal bool Set(double? value, double? error, double min, double max)
        {
            Value = value;
            Error = error;
            // A null value compares false both ways, so it never fails.
            Fail = value < min || value > max;
            // A null property name notifies every property at once.
            NotifyPropertyChanged(null);
            return !Fail;
        }
    }
}
