using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using System.Collections.Generic;
using System.Linq;

namespace Ixbelio.Daq
{
    /// <summary>
    /// A DeviceChartData view model which provides a mechanism to add a Scanner device's data
    /// to a DevicesChartViewModel
    /// </summary>
    public class ScannerDataViewModel : DeviceDataViewModel
    {
        #region Constructors

        /// <summary>
        /// Constructs a DeviceChartData view model which provides a mechanism to add a Scanner device's data
        /// to a DevicesChartViewModel
        /// </summary>
        public ScannerDataViewModel(ScannerViewModel scannerUT, DevicesChartViewModel scannerChart, Unit unit)
            : base(unit)
        {
            ScannerUT = scannerUT;
            // Closing the scanner closes this data view model through the base handler.
            ScannerUT.Closed += DeviceUTClosed;
            DevicesChart = scannerChart;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the device under test.
        /// </summary>
        public override DeviceViewModel DeviceUT => ScannerUT;

        /// <summary>
        /// Gets the scanner under test.
        /// </summary>
        public ScannerViewModel ScannerUT { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Adds the scanner data from the specified packet.
        /// </summary>
        /// <param name="packet">The packet.</param>
        public override void AddData(DevicePacket packet)
        {
            // Packets from other device types are ignored.
            if (!(packet is ScannerPacket scannerPacket))
                return;

            // Points that arrive before the chart is initialized are dropped, not queued.
            if (!DevicesChart.Initialized)
                return;

            // Temperature packets feed only temperature charts, and all other packets feed only
            // non-temperature charts.
            if (scannerPacket.TemperaturePacket && Unit.Dimension != Dimension.Temperature)
                return;
            if (!scannerPacket.TemperaturePacket && Unit.Dimension == Dimension.Temperature)
                return;

            // The capacity is the upper bound, for example 10 samples × 16 A2Ds = 160 points.
            // Unchecked or missing sensors add fewer.
            var points = new List<DataPoint>(scannerPacket.NumberSamples * ScannerUT.Scanner.MaxA2Ds);
            for (var sample = 0; sample < scannerPacket.NumberSamples; ++sample)
            {
                var ss = scannerPacket.Samples[sample];
                // PTP time becomes fractional seconds, so 12 s plus 500,000,000 ns gives 12.5.
                var time = ss.PtpTime_s + ss.PtpTime_ns * 1e-9;
                for (var channel = 0; channel < ScannerUT.Scanner.MaxA2Ds; ++channel)
                {
                    // The series is named by sensor index, not A2D slot, so one sensor's points
                    // share a series across packets.
                    var index = ss.Channels[channel];
                    var sensor = ScannerUT.SensorUnderTest(index);
                    if (sensor != null && sensor.IsChecked)
                        points.Add(new DataPoint("Channel " + index, time, ss.Readings[channel]));
                }
            }
            // Each packet's points are added to the chart in a single call.
            DevicesChart.AddPoints(points);
        }

        #endregion
    }
}
