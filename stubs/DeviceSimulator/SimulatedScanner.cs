// Stand-in: part of the device simulator that plays the devices for tests and runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// A module of a simulated scanner: identity, ranges, dates and user strings.
    /// </summary>
    public class SimulatedModule
    {
        /// <summary>False: the slot is empty ("Module Missing").</summary>
        public bool Present { get; set; } = true;
        public string SerialNumber { get; set; }
        /// <summary>Pressure type of its channels, by PressureType name.</summary>
        public string Type { get; set; } = "Absolute";
        /// <summary>Full scale (psi) and compensated temperature span (degrees C) of each range; two for a dual-range module.</summary>
        public List<(double FullScale, double MinC, double MaxC)> Ranges { get; } = new List<(double, double, double)> { (15, -20, 60) };
        /// <summary>Index of the active range.</summary>
        public int Range { get; set; }
        /// <summary>Manufacture (MA), calibration (CA) and calibration due (DU) dates, yyyy-MM-dd; absent until written.</summary>
        public Dictionary<string, string> Dates { get; } = new Dictionary<string, string>();
        public Dictionary<int, string> UserStrings { get; } = new Dictionary<int, string>();
    }

    /// <summary>
    /// A simulated pressure scanner: modules of <see cref="ChannelsPerModule"/> channels. Its type code (S1..SG, odd:
    /// Ethernet) decides its features: heater S3-S6, motor purge S3/S4, solenoid purge S7/S8/SB/SC, Hall block S7-SE,
    /// line pressure SB/SC, hi/lo speed SF/SG; bake needs version 2.1, the sampling-rate list 2.2. With line pressure, the
    /// solenoids refuse to move while it is above the max line pressure (the enclosure one for EnclosurePurge).
    /// </summary>
    public class SimulatedScanner : SimulatedDevice
    {
        public const int ChannelsPerModule = 16;
        const double PsiPerBar = 14.50377738;
        const string NotImplemented = "Not implemented", Invalid = "Invalid value", ModuleMissing = "Module Missing";
        static readonly string[] OnOff = { "ON", "OFF" };
        static readonly string[] Solenoids = { "EnclosurePurge", "PulseSetting", "CronaMode", "FullPurge", "HalfPurge", "IntensifierB" };
        static readonly int[] RatesHi = { 1000, 500, 250, 100, 50, 20, 10 }, RatesHiEvery = { 800, 400, 200, 100, 50, 20, 10 },
            RatesLo = { 100, 50, 20, 10, 5, 2, 1 };

        // Command words -> the type codes that have them.
        static readonly Dictionary<string, string> Features = new Dictionary<string, string>
        {
            ["HE"] = "S3 S4 S5 S6", ["BA"] = "S3 S4 S5 S6", ["MP"] = "S3 S4", ["SO"] = "S7 S8 SB SC", ["CI"] = "S7 S8 SB SC",
            ["EV"] = "S7 S8 SB SC", ["HA"] = "S7 S8 S9 SA SB SC SD SE", ["LP"] = "SB SC", ["SR HI"] = "SF SG",
        };

        // Settings chosen by name: "KEY" reads, "KEY name" sets and echoes; the first name is the initial one.
        static readonly Dictionary<string, string[]> Choices = new Dictionary<string, string[]>
        {
            ["SR HI"] = OnOff, ["TE SA"] = new[] { "Oneshot", "OneSecond", "TenSeconds", "SixtySeconds" },
            ["SP SY"] = OnOff, ["SP AD"] = OnOff, ["SP ST"] = new[] { "None" },
            ["SP TI"] = new[] { "Seconds", "Iena", "Ptp", "UdpStreaming" }, ["FO"] = new[] { "Binary", "BinaryWithTemperatures" },
            ["CI"] = new[] { "OFF", "ON" }, ["EV"] = new[] { "OFF", "ON" },
        };

        readonly Dictionary<string, string> _choices = Choices.ToDictionary(c => c.Key, c => c.Value[0]);

        // Numeric settings: "KEY" reads, "KEY value" sets and echoes. Heater and bake temperatures as set, bake time in
        // minutes; the LP limits are pressures, kept in psi.
        readonly Dictionary<string, double> _values = new Dictionary<string, double>
        {
            ["HE TE"] = 40, ["HE CH"] = 0, ["BA TE"] = 60, ["BA TI"] = 30, ["LP MA"] = 10, ["LP EN"] = 30, ["LP SL"] = 60,
        };

        int _rate;
        string _channels = "*";
        double _tare;
        DateTime? _bakeStart;

        public SimulatedScanner(int modules = 1) : base("S1", "L1", "SCN-16", modules * ChannelsPerModule)
        {
            Modules = Enumerable.Range(0, modules).Select(m => new SimulatedModule { SerialNumber = SerialNumber + "-" + (char)('A' + m) }).ToList();
        }

        #region State
        public List<SimulatedModule> Modules { get; }
        public int A2DsPerModule { get; set; } = 2;
        /// <summary>Pressure on the purge line, psi.</summary>
        public double LinePressure { get; set; }
        /// <summary>Position of the purge block (BlockPosition name): set by the motor purge, or slid by the line pressure.</summary>
        public string Block { get; set; } = "Vacuum";
        /// <summary>Position of the purge solenoids (SolenoidPurgePosition name).</summary>
        public string Solenoid { get; set; } = "EnclosurePurge";
        #endregion

        #region Commands
        protected override string KindCommand(string[] a, string cmd)
        {
            // A line pressure at the slide pressure pushes the block the way the solenoids open.
            if (LinePressure >= _values["LP SL"] && (Solenoid == "FullPurge" || Solenoid == "HalfPurge"))
                Block = Solenoid == "FullPurge" ? "Pressure" : "Vacuum";

            int n = a.Length, i;
            string w0 = a[0].ToUpperInvariant(), w1 = n > 1 ? a[1].ToUpperInvariant() : "", key = w0 + " " + w1;
            if (Features.ContainsKey(key) && !Has(key) || Features.ContainsKey(w0) && !Has(w0) || w0 == "BA" && !Since("2.1"))
                return NotImplemented;
            var choice = _choices.ContainsKey(key) ? key : _choices.ContainsKey(w0) ? w0 : null;
            if (choice != null)
            {
                int k = choice.Split(' ').Length;
                var name = n == k + 1 ? Choices[choice].FirstOrDefault(c => c.Equals(a[k], StringComparison.OrdinalIgnoreCase)) : null;
                return n == k ? _choices[choice] : name == null ? Invalid : _choices[choice] = name;
            }
            if (_values.ContainsKey(key))
            {
                double f = w0 == "LP" ? Factor : 1;
                if (n == 2) return F(_values[key] * f);
                if (n != 3 || !double.TryParse(a[2], NumberStyles.Float, Inv, out var x)) return Invalid;
                _values[key] = x / f;
                return a[2];
            }
            switch (w0)
            {
                case "LA":
                    i = w1 == "MO" ? Modules.Count : w1 == "AD" ? A2DsPerModule : w1 == "SE" ? ChannelsPerModule : -1;
                    return i < 0 || n > 2 ? null : i.ToString(Inv);
                case "MO":
                    return ModuleCommand(a, cmd);
                case "FS":
                    if (w1 == "AL") return string.Join(",", Channels.Select((c, ch) => FullScale(ch / ChannelsPerModule)));
                    i = Index(a, 1, Channels.Count);
                    return i < 0 ? Invalid : FullScale(i / ChannelsPerModule);
                case "PR":
                    if (w1 == "AL") return string.Join(",", Channels.Select((c, ch) => Modules[ch / ChannelsPerModule].Present ? P(c.Reading) : "NaN"));
                    i = Index(a, w1 == "TY" ? 2 : 1, Channels.Count);
                    if (i < 0) return Invalid;
                    var module = Modules[i / ChannelsPerModule];
                    return !module.Present ? ModuleMissing : w1 == "TY" ? module.Type : P(Channels[i].Reading);
                case "OF":
                case "SL":
                    bool offset = w0 == "OF";
                    if (w1 == "AL" && n == 2) return string.Join(",", Channels.Select(c => offset ? P(c.Offset) : F(c.Slope)));
                    i = Index(a, 1, Channels.Count);
                    if (i < 0 || n != 3 || !double.TryParse(a[2], NumberStyles.Float, Inv, out var v)) return Invalid;
                    if (offset) Channels[i].Offset = v / Factor;
                    else Channels[i].Slope = v;
                    return a[2];
                case "TE":
                    return n == 2 && (w1 == "RE" || w1 == "TA") ? Temp(Temperature) : null;
                case "SR":
                    var rates = Rates;
                    if (n == 1) return (Since("2.2") ? rates[_rate] : _rate).ToString(Inv);
                    if (n != 3 || w1 != "IN" && (w1 != "LI" || !Since("2.2"))) return null;
                    i = Index(a, 2, rates.Length + (w1 == "LI" ? 1 : 0));
                    return i < 0 ? Invalid : w1 == "LI" ? string.Join(",", rates.Take(i)) : (_rate = i).ToString(Inv);
                case "CH":
                    if (n > 2) return null;
                    if (n == 2 && StreamedChannels(a[1]) == null) return Invalid;
                    return string.Join(",", StreamedChannels(_channels = n == 2 ? a[1] : _channels));
                case "BA":
                    if (w1 == "ST" && n == 2)
                        return (_bakeStart == null ? -1 : Math.Max(0, (int)Math.Ceiling(_values["BA TI"] - (DateTime.UtcNow - _bakeStart.Value).TotalMinutes))).ToString(Inv);
                    if (n != 2 || !OnOff.Contains(w1)) return null;
                    _bakeStart = w1 == "ON" ? DateTime.UtcNow : (DateTime?)null;
                    return w1;
                case "MP":
                    if (n > 2 || n == 2 && w1 != "OP" && w1 != "CL") return null;
                    if (n == 2) Block = w1 == "OP" ? "Pressure" : "Vacuum";
                    return Block;
                case "HA":
                    return n == 1 ? Block : null;
                case "SO":
                    if (n == 1) return Solenoid;
                    var position = n == 2 ? Solenoids.FirstOrDefault(s => s.Equals(a[1], StringComparison.OrdinalIgnoreCase)) : null;
                    if (position == null) return Invalid;
                    if (Has("LP") && LinePressure - _tare > _values[position == "EnclosurePurge" ? "LP EN" : "LP MA"])
                        return "Line pressure too high";
                    return Solenoid = position;
                case "LP":
                    if (w1 == "TA" && n == 2) _tare = LinePressure;
                    return n == 1 || w1 == "TA" && n == 2 ? P(LinePressure - _tare) : null;
            }
            return null;
        }

        // MO m SE | EE ST num [text] | RA | RA AC [num] | CT | DA MA|CA|DU [yyyy-MM-dd]
        string ModuleCommand(string[] a, string cmd)
        {
            int n = a.Length, m = Index(a, 1, Modules.Count), i;
            if (m < 0) return "Invalid module";
            var module = Modules[m];
            if (!module.Present) return ModuleMissing;
            string w = n > 2 ? a[2].ToUpperInvariant() : "", v = n > 3 ? a[3].ToUpperInvariant() : "";
            switch (w)
            {
                case "SE":
                    return n == 3 ? module.SerialNumber : null;
                case "EE":
                    if (v != "ST" || (i = Index(a, 4, int.MaxValue)) < 0) return null;
                    var parts = cmd.Split(new[] { ' ' }, 6);
                    if (parts.Length > 5) module.UserStrings[i] = parts[5];
                    return module.UserStrings.TryGetValue(i, out var text) ? text : "";
                case "RA":
                    if (n == 3) return string.Join(",", module.Ranges.Select(r => Pressure(r.FullScale, module.Type)));
                    if (v != "AC" || n > 5) return null;
                    if (n == 4) return module.Range.ToString(Inv) + "," + FullScale(m);
                    i = Index(a, 4, module.Ranges.Count);
                    return i < 0 ? Invalid : (module.Range = i).ToString(Inv);
                case "CT":
                    return n == 3 ? string.Join(",", module.Ranges.Select(r => Temp(r.MinC) + " " + Temp(r.MaxC))) : null;
                case "DA":
                    if (v != "MA" && v != "CA" && v != "DU" || n > 5) return null;
                    if (n == 4) return module.Dates.TryGetValue(v, out var date) ? date : "Not set";
                    return DateTime.TryParseExact(a[4], "yyyy-MM-dd", Inv, DateTimeStyles.None, out _) ? module.Dates[v] = a[4] : Invalid;
            }
            return null;
        }
        #endregion

        #region Streaming
        // A sample holds one slot of the channel list (CH) from every A2D; each channel is sampled at the rate set.
        int Slots => StreamedChannels(_channels).Count / (Modules.Count * A2DsPerModule);

        protected override double StreamRate => Rates[_rate] * Slots;

        // One scan of the channel list per packet: the host writes a packet as one row of all slots.
        protected override int PacketSamples => Slots;

        // Pressure packets with the stamps set (SP AD, SP TI); with temperatures (FO), a scan of temperatures (channel bit 7 set)
        // follows once a second.
        protected override void StreamPacket(long first, int count)
        {
            Send(Scan(first, count, false));
            if (_choices["FO"] == "BinaryWithTemperatures" && first % Math.Max((long)StreamRate, count) < count)
                Send(Scan(first, Slots, true));
        }

        List<byte> Scan(long first, int count, bool temperatures)
        {
            var list = StreamedChannels(_channels);
            int a2ds = Modules.Count * A2DsPerModule, slots = list.Count / a2ds;
            var packet = new List<byte>();
            for (long k = first; k < first + count; k++)
            {
                if (_choices["SP AD"] == "ON") packet.AddRange(new byte[] { 0, Address });
                var time = Epoch.AddTicks(SampleTime(k) / 100); // IENA: 6 bytes of microseconds since the year began
                if (_choices["SP TI"] == "Iena") packet.AddRange(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((time - new DateTime(time.Year, 1, 1)).Ticks / 10)).Skip(2));
                else if (_choices["SP TI"] != "UdpStreaming") PutTime(packet, SampleTime(k));
                foreach (int ch in list.Skip((int)(k % slots) * a2ds).Take(a2ds))
                {
                    packet.Add((byte)(temperatures ? ch | 0x80 : ch));
                    Put(packet, temperatures ? UnitTemperature : Modules[ch / ChannelsPerModule].Present ? Channels[ch].Reading * Factor : double.NaN);
                }
            }
            return packet;
        }
        #endregion

        #region Helpers
        // Device pressure unit per psi.
        double Factor => PressureUnit == "bar" ? 1 / PsiPerBar : 1;

        static string F(double value) => value.ToString("R", Inv);

        string P(double psi) => F(psi * Factor);

        string Temp(double c) => F(TemperatureUnit == "F" ? c * 9 / 5 + 32 : c);

        // Sampling rates (Hz per channel) of the speed and temperature sampling set.
        int[] Rates => _choices["SR HI"] == "OFF" ? RatesLo : _choices["TE SA"] == "Oneshot" ? RatesHi : RatesHiEvery;

        string Pressure(double psi, string type) => P(psi) + " " + PressureUnit + " " + type;

        string FullScale(int m) => Modules[m].Present ? Pressure(Modules[m].Ranges[Modules[m].Range].FullScale, Modules[m].Type) : Pressure(0, "Missing");

        bool Has(string command) => Features[command].Split(' ').Contains(TypeCode);

        bool Since(string version) => new Version(Version.Split('(')[0]) >= new Version(version);

        // The number in a[i] when it is below count; otherwise -1.
        static int Index(string[] a, int i, int count) => a.Length > i && int.TryParse(a[i], NumberStyles.None, Inv, out int k) && k < count ? k : -1;

        // The channels streamed for a list ("*" or "0,3,7"): k-th is slot k / A2Ds of A2D k % A2Ds. Each A2D streams its
        // channels of the list, repeating its last (or its first channel when it has none) to fill the slots; null: bad list.
        List<int> StreamedChannels(string list)
        {
            int perA2D = ChannelsPerModule / A2DsPerModule, a2ds = Modules.Count * A2DsPerModule;
            var asked = list == "*" ? Enumerable.Range(0, Channels.Count).ToArray() : list.Split(',').Select(s => Index(new[] { s }, 0, Channels.Count)).ToArray();
            if (asked.Contains(-1)) return null;
            var byA2D = Enumerable.Range(0, a2ds).Select(d => asked.Where(c => c / perA2D == d).Distinct().OrderBy(c => c).DefaultIfEmpty(d * perA2D).ToList()).ToList();
            int slots = byA2D.Max(l => l.Count);
            return Enumerable.Range(0, slots * a2ds).Select(k => byA2D[k % a2ds][Math.Min(k / a2ds, byA2D[k % a2ds].Count - 1)]).ToList();
        }
        #endregion
    }
}
