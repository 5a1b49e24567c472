// Stand-in: part of the device simulator that plays the devices for tests and runs.
using System;
using System.Globalization;
using System.Text;

namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// A simulated MS903x: no line ends. Text other than the prompt "A" gathers into a command, which ends at a
    /// prompt or where the host's write ends. A query's reply waits for the next prompt, answered "reply" + "A";
    /// a setting is acknowledged "A" at once; a prompt with nothing waiting is answered "A". Units: u00202 gives
    /// the unit's number (1 psi, 2 bar, 3 kPa), u00308 its size per psi; q03 sets bit 0x8000 when stable.
    /// </summary>
    public class SimulatedMs903x : SimulatedPressureController
    {
        /// <summary>A gauge-only range (u00200 1): no absolute mode.</summary>
        public bool GaugeOnly { get; set; }

        protected override Func<string, string> Session()
        {
            var command = new StringBuilder();
            string waiting = null;
            return text =>
            {
                var reply = new StringBuilder();
                foreach (var c in text + "\n")
                {
                    if (c != 'A' && c != '\n')
                    {
                        command.Append(c);
                        continue;
                    }
                    if (command.Length > 0)
                    {
                        var result = Execute(command.ToString().Trim());
                        if (result != null)
                            waiting = result;
                        else if (c == '\n')
                            reply.Append('A');
                        command.Clear();
                    }
                    if (c == 'A')
                    {
                        reply.Append(waiting).Append('A');
                        waiting = null;
                    }
                }
                return reply.ToString();
            };
        }

        // Runs one command; returns the reply to a query, or null for a setting.
        string Execute(string command)
        {
            var a = command.Split(' ');
            double v = 0;
            bool value = a.Length == 2 && double.TryParse(a[1], NumberStyles.Float, Inv, out v);
            switch (a[0])
            {
                case "q00": return "MS903x " + SerialNumber;
                case "q03": return Stable ? "8000" : "0000";
                case "u00200": return GaugeOnly ? "1" : "0";
                case "u00201": return Gauge ? "1" : "0";
                case "u00202": return (Unit + 1).ToString(Inv);
                case "u00308": return Num(1 / Units[Unit].Psi);
                case "u00100": return Num(ToUnit(Range));
                case "r00010": return Num(ToUnit(Pressure));
                case "v00201":
                    if (value && (v == 1 || v == 0 && !GaugeOnly)) Gauge = v == 1;
                    return null;
                case "p001":
                    if (value) SetPoint = FromUnit(v);
                    Mode = "CONTROL";
                    return null;
                case "p000":
                    Mode = "VENT";
                    return null;
                case "w0920":
                case "w0810":
                    Mode = "MEASURE";
                    return null;
            }
            return "";
        }
    }
}
