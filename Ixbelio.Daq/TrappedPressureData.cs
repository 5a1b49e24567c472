using Ixbelio.Framework;
using Ixbelio.Measurement;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Trapped-pressure result of one scanner channel: how fast its reading falls from the first one of the test.
    /// </summary>
    public class TrappedPressureData : BaseViewModel
    {
        private double _start;

        public TrappedPressureData(ScannerSensor sensor)
        {
            Sensor = sensor;
        }

        public ScannerSensor Sensor { get; private set; }

        public int Channel { get { return Sensor.ChannelNumber; } }

        public PressureSourceInfo PSource { get; set; }

        /// <summary>
        /// Test pressure
        /// </summary>
        public Pressure Pressure { get; set; }

        public bool Dirty { get; set; }

        /// <summary>
        /// Fall of the reading per second; null until a reading after the first
        /// </summary>
        public double? LeakRate { get; private set; }

        public string LeakRateUnit { get { return Pressure?.PressureUnit + "/s"; } }

        public bool Fail { get; private set; }

        /// <summary>
        /// Takes a reading elapsedSeconds after the first (0: the first); fails a rate above failTolerance
        /// </summary>
        public void SetValue(double actual, int elapsedSeconds, double failTolerance)
        {
            // The first reading must come with elapsedSeconds 0; later rates are measured against
            // it.
            if (elapsedSeconds == 0)
                _start = actual;
            // Positive when the reading falls. For example, a start of 100.0 and 99.7 after 3 s
            // gives 0.1 per second.
            LeakRate = elapsedSeconds > 0 ? (_start - actual) / elapsedSeconds : (double?)null;
            // A null rate compares false, so the first reading never fails.
            Fail = LeakRate > failTolerance;
            Dirty = LeakRate != null;
            // An empty name refreshes every binding on this object.
            NotifyPropertyChanged("");
        }
    }
}
