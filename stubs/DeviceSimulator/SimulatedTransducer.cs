// Stand-in: part of the device simulator that plays the devices for tests and runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static Ixbelio.DeviceSimulator.SimulatedSensor;

namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// A simulated pressure transducer: one channel; type T1 (Ethernet) or T2 (serial). Its filter corner frequency is
    /// a percentage of the sampling rate, answered in Hz.
    /// </summary>
    public class SimulatedTransducer : SimulatedDevice
    {
        static readonly int[] FilterPercents = { 1, 2, 5, 10, 20, 40 };
        static readonly string[] Formats = { "PressureOnly", "PressureAndTemperature" };
        string _format = Formats[0];

        public SimulatedTransducer() : base("T1", "M1", "TDX-1", 1)
        {
        }

        /// <summary>Full scale (its one pressure range), pressure type and dates.</summary>
        public SimulatedSensor Sensor { get; } = new SimulatedSensor { PRanges = new double[] { 100 } };
        public double SamplingRate_kHz { get; set; } = 1;
        public int FilterPercent { get; set; } = 10;
        /// <summary>Stream format (FO): PressureOnly or PressureAndTemperature.</summary>
        public string Format => _format;

        protected override string KindCommand(string[] a, string cmd)
        {
            var ch = Channels[0];
            double per = PsiPer(PressureUnit);
            string p = a.Length > 1 ? a[1].ToUpperInvariant() : "";
            switch (a[0].ToUpperInvariant())
            {
                case "SR": return Value(a, 1, () => SamplingRate_kHz, v => SamplingRate_kHz = v, 0.1, 25);
                case "FI":
                    if (a.Length == 1) return ((int)(FilterPercent * (float)SamplingRate_kHz * 10)).ToString(Inv);
                    return p == "PE" && a.Length == 3 && int.TryParse(a[2], NumberStyles.None, Inv, out var i) && FilterPercents.Contains(i)
                        ? (FilterPercent = i).ToString(Inv) : "Invalid filter";
                case "FS": return a.Length == 1 ? Num(Sensor.FullScale / per) + " " + PressureUnit + " " + Sensor.PressureType : null;
                case "PR": return a.Length == 1 ? Num(ch.Reading / per) : p == "TY" && a.Length == 2 ? Sensor.PressureType : null;
                case "OF": return Value(a, 1, () => ch.Offset / per, v => ch.Offset = v * per);
                case "SL": return Value(a, 1, () => ch.Slope, v => ch.Slope = v);
                case "DA": return Sensor.Date(a, 1);
                case "FO": return Choose(a, Formats, ref _format);
            }
            return null;
        }

        protected override double StreamRate => SamplingRate_kHz * 1000;

        // About 10 ms of samples.
        protected override int PacketSamples => Math.Max(1, (int)(SamplingRate_kHz * 10));

        // Samples (time, pressure); with temperature (FO) the temperature follows.
        protected override void StreamPacket(long first, int count)
        {
            var packet = new List<byte>();
            Put(packet, count);
            for (long k = first; k < first + count; k++)
            {
                PutTime(packet, SampleTime(k));
                Put(packet, Channels[0].Reading / PsiPer(PressureUnit));
            }
            if (_format == Formats[1])
                Put(packet, UnitTemperature);
            Send(packet);
        }
    }
}
