// Stand-in: part of the device simulator that plays the devices for tests and runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// What a simulated sensor stores about itself (a DAQ has one per channel, a transducer one): identity, kind,
    /// ranges, dates (unset until written) and user strings; and the reply helpers the DAQ and transducer share.
    /// </summary>
    public class SimulatedSensor
    {
        public const double PsiPerBar = 14.50377738;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly string[] DateKinds = { "MA", "CA", "DU" };

        public string SerialNumber { get; set; }
        public string PartNumber { get; set; } = "KS-1";
        /// <summary>Pressure, Voltage, Temperature, or Reserved (not ready yet).</summary>
        public string Class { get; set; } = "Pressure";
        public string PressureType { get; set; } = "Absolute";
        /// <summary>Voltage ranges of the channel: -max..max V.</summary>
        public double[] VRanges { get; set; } = { 1, 5, 10 };
        /// <summary>Pressure ranges of a pressure sensor: 0..max psi.</summary>
        public double[] PRanges { get; set; } = { 15, 5 };
        public int ActiveVRange { get; set; }
        public int ActivePRange { get; set; }
        /// <summary>Dates by kind: MA manufacture, CA calibration, DU calibration due.</summary>
        public Dictionary<string, DateTime> Dates { get; } = new Dictionary<string, DateTime>();
        public Dictionary<int, string> UserStrings { get; } = new Dictionary<int, string>();

        /// <summary>Full scale of the active pressure range, psi.</summary>
        public double FullScale => PRanges[ActivePRange];

        /// <summary>"DA kind [yyyy-MM-dd]" from a[k] on: writes and/or reads a date; "Not set" while unset.</summary>
        public string Date(string[] a, int k)
        {
            var date = default(DateTime);
            var kind = a.Length > k ? a[k].ToUpperInvariant() : "";
            if (!DateKinds.Contains(kind) || a.Length > k + 2
                || a.Length == k + 2 && !DateTime.TryParseExact(a[k + 1], "yyyy-MM-dd", Inv, DateTimeStyles.None, out date))
                return "Invalid date";
            if (a.Length == k + 2) Dates[kind] = date;
            return Dates.TryGetValue(kind, out date) ? date.ToString("yyyy-MM-dd", Inv) : "Not set";
        }

        public static string Num(double v) => v.ToString("R", Inv);

        /// <summary>Pressure unit of a device ("psi" or "bar") in psi.</summary>
        public static double PsiPer(string unit) => unit == "bar" ? PsiPerBar : 1;

        /// <summary>"CMD [value]" with the value at a[k]: reads, or sets (min..max) and echoes the value set.</summary>
        public static string Value(string[] a, int k, Func<double> get, Action<double> set, double min = double.MinValue, double max = double.MaxValue)
        {
            if (a.Length == k) return Num(get());
            if (a.Length > k + 1 || !double.TryParse(a[k], NumberStyles.Float, Inv, out var v) || v < min || v > max) return "Invalid value";
            set(v);
            return Num(v);
        }

        /// <summary>"CMD [name]" with the name at a[1]: reads, or sets and echoes one of the names (case ignored).</summary>
        public static string Choose(string[] a, string[] names, ref string value)
        {
            var name = a.Length == 2 ? names.FirstOrDefault(x => string.Equals(x, a[1], StringComparison.OrdinalIgnoreCase)) : null;
            return a.Length == 1 ? value : name == null ? "Invalid value" : value = name;
        }
    }
}
