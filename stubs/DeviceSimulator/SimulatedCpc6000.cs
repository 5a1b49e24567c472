// Stand-in: part of the device simulator that plays the devices for tests and runs.
using System;
using System.Globalization;
using System.Linq;

namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// A simulated CPC6000: lines end CR LF; a query ("...?") is answered with a space and its value, a setting
    /// with nothing, an empty line not at all. The active channel (CHAN) reads the output ("A?"); Listrange?
    /// lists "name,type,min,max;..." with the barometer last.
    /// </summary>
    public class SimulatedCpc6000 : SimulatedPressureController
    {
        /// <summary>Active channel, A or B.</summary>
        public string Channel { get; set; } = "A";

        protected override Func<string, string> Session()
        {
            string pending = "";
            return text =>
            {
                var lines = (pending + text).Split(new[] { "\r\n" }, StringSplitOptions.None);
                pending = lines[lines.Length - 1];
                return string.Concat(lines.Take(lines.Length - 1).Select(Execute).Where(r => r != null).Select(r => " " + r + "\r\n"));
            };
        }

        // Runs one command line; returns the reply to a query, or null.
        string Execute(string line)
        {
            var a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string cmd = a.Length > 0 ? a[0].ToUpperInvariant() : "", p = a.Length == 2 ? a[1].ToUpperInvariant() : "";
            string type = Gauge ? "GAUGE" : "ABSOLUTE";
            int unit;
            switch (cmd)
            {
                case "ID?": return "SIM,CPC6000," + SerialNumber + ",1.0";
                case "CHAN":
                    if (p == "A" || p == "B") Channel = p;
                    return null;
                case "UNITS?": return Units[Unit].Name;
                case "UNITS":
                    if ((unit = Array.FindIndex(Units, u => u.Name.ToUpperInvariant() == p)) >= 0) Unit = unit;
                    return null;
                case "RANGEMAX?": return Num(ToUnit(Range));
                case "LISTRANGE?": return string.Format("{0}1,{1},0,{2};BAROMETER,ABSOLUTE,{3},{4}", Channel, type, Num(ToUnit(Range)), Num(ToUnit(11)), Num(ToUnit(17)));
                case "PTYPE?": return type;
                case "PTYPE":
                    if (p == "A" || p == "G") Gauge = p == "G";
                    return null;
                case "SETPT":
                    if (double.TryParse(p, NumberStyles.Float, Inv, out var v)) SetPoint = FromUnit(v);
                    return null;
                case "MODE":
                    if (p == "CONTROL" || p == "VENT" || p == "MEASURE") Mode = p;
                    return null;
                case "BARO?": return Num(ToUnit(Barometer));
                case "STABLE?": return Stable ? "YES" : "NO";
            }
            return cmd == Channel + "?" ? Num(ToUnit(Pressure)) : cmd.EndsWith("?") ? "ERROR" : null;
        }
    }
}
