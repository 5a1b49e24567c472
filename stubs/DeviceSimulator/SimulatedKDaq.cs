// Stand-in: part of the device simulator that plays the devices for tests and runs.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static Ixbelio.DeviceSimulator.SimulatedSensor;

namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// A simulated KDAQ: per channel a sensor or an empty slot. A channel's output is its <see cref="SimulatedChannel.Reading"/>:
    /// psi shown in the device's pressure unit on a pressure channel, volts on a voltage channel, degrees C shown in the
    /// temperature unit on a temperature channel.
    /// </summary>
    public class SimulatedKDaq : SimulatedDevice
    {
        static readonly string[] Formats = { "WithoutTemperatures", "WithTemperatures" };
        string _format = Formats[0];

        public SimulatedKDaq(int channels = 8) : base("D1", "N1", "KDAQ-8", channels)
        {
            Sensors = Enumerable.Range(0, channels).Select(c => new SimulatedSensor { SerialNumber = SerialNumber + "-" + c }).ToArray();
        }

        /// <summary>The sensor of each channel; null marks an empty slot (serial number "Missing", type NoSensor).</summary>
        public SimulatedSensor[] Sensors { get; }
        public double[] SamplingRates_kHz { get; set; } = { 0.1, 0.5, 1, 2, 5, 10 };
        public int SamplingRateIndex { get; set; } = 2;
        public int SamplesPerPacket { get; set; } = 10;
        /// <summary>Stream format (FO): WithoutTemperatures or WithTemperatures.</summary>
        public string Format => _format;

        protected override string KindCommand(string[] a, string cmd)
        {
            int n = a.Length, i;
            string p = n > 1 ? a[1].ToUpperInvariant() : "";
            switch (a[0].ToUpperInvariant())
            {
                case "LA": return p == "CH" && n == 2 ? Sensors.Length.ToString(Inv) : null;
                case "ST": return p == "PK" && n == 2 ? SamplesPerPacket.ToString(Inv) : null;
                case "FO": return Choose(a, Formats, ref _format);
                case "SR":
                    if (n == 1) return Num(SamplingRates_kHz[SamplingRateIndex]);
                    if (p == "LI") return string.Join(",", SamplingRates_kHz.Select(Num));
                    return p == "IN" && n == 3 && Index(a[2], SamplingRates_kHz.Length, out i) ? (SamplingRateIndex = i).ToString(Inv) : "Invalid rate";
                case "CH":
                    if (p == "AL") return string.Join(",", Sensors.Select((s, c) => Channel(c, a, true)));
                    return Index(p, Sensors.Length, out i) ? Channel(i, a, false) : "Invalid channel";
            }
            return null;
        }

        protected override double StreamRate => SamplingRates_kHz[SamplingRateIndex] * 1000;

        protected override int PacketSamples => SamplesPerPacket;

        // Rows of every channel's output after a time base of whole seconds; with temperatures (FO) a row of them follows.
        protected override void StreamPacket(long first, int count)
        {
            bool temperatures = _format == Formats[1];
            long s = SampleTime(first) / 1000000000;
            var packet = new List<byte>();
            Put(packet, count);
            Put(packet, temperatures ? 1 : 0);
            Put(packet, (int)s);
            for (int i = 0; i < count + (temperatures ? 1 : 0); i++)
            {
                Put(packet, (int)(SampleTime(first + i % count) - s * 1000000000));
                for (int c = 0; c < Sensors.Length; c++)
                    Put(packet, i < count ? Output(c) : UnitTemperature);
            }
            Send(packet);
        }

        // What CH c OU answers: NaN for an empty slot.
        double Output(int c)
        {
            var s = Sensors[c];
            double reading = Channels[c].Reading;
            return s == null ? double.NaN : s.Class == "Temperature" && TemperatureUnit == "F" ? reading * 9 / 5 + 32
                : reading / (s.Class == "Pressure" ? PsiPer(PressureUnit) : 1);
        }

        static bool Index(string s, int count, out int i)
        {
            return int.TryParse(s, NumberStyles.None, Inv, out i) && i < count;
        }

        // "CH c|AL cmd ..." for channel c. An empty slot answers "Missing" (NoSensor as its type, NaN in lists of values).
        string Channel(int c, string[] a, bool all)
        {
            var s = Sensors[c];
            var ch = Channels[c];
            var cmd = a.Length > 2 ? a[2].ToUpperInvariant() : "";
            if (s == null) return cmd == "TY" ? "NoSensor" : all && cmd != "SE" ? "NaN" : "Missing";
            bool pressure = s.Class == "Pressure", volts = s.Class == "Voltage";
            double per = pressure ? PsiPer(PressureUnit) : 1;
            int i;
            switch (cmd)
            {
                case "SE": return s.SerialNumber;
                case "PA": return s.PartNumber;
                case "TY": return pressure ? s.Class + " " + s.PressureType : s.Class;
                case "OU": return Num(Output(c));
                case "OF": return Value(a, 3, () => ch.Offset / per, v => ch.Offset = v * per);
                case "SL": return Value(a, 3, () => ch.Slope, v => ch.Slope = v);
                case "DA": return s.Date(a, 3);
                case "FS": return volts ? Num(s.VRanges[s.ActiveVRange]) : pressure ? Num(s.FullScale / per) : "No full scale";
                case "EE":
                    if (a.Length < 5 || a[3].ToUpperInvariant() != "ST" || !int.TryParse(a[4], NumberStyles.None, Inv, out i)) break;
                    if (a.Length > 5) s.UserStrings[i] = string.Join(" ", a.Skip(5));
                    return s.UserStrings.TryGetValue(i, out var text) ? text : "";
                case "RA":
                    // V: the channel's voltage ranges; P: the pressure sensor's ranges; AC [num]: the active one
                    var kind = a.Length > 3 ? a[3].ToUpperInvariant() : "";
                    if (kind != "V" && (kind != "P" || !pressure)) return "No such ranges";
                    bool isV = kind == "V";
                    if (a.Length == 4)
                        return string.Join(",", (isV ? s.VRanges : s.PRanges).Select(r => isV ? Num(-r) + " " + Num(r) : "0 " + Num(r / per)));
                    if (a[4].ToUpperInvariant() != "AC" || a.Length > 6) break;
                    if (a.Length == 6)
                    {
                        if (!Index(a[5], (isV ? s.VRanges : s.PRanges).Length, out i)) return "Invalid range";
                        if (isV) s.ActiveVRange = i;
                        else s.ActivePRange = i;
                    }
                    return (isV ? s.ActiveVRange : s.ActivePRange).ToString(Inv);
            }
            return "Invalid command";
        }
    }
}
