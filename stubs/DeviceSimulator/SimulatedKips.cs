// Stand-in: part of the device simulator that plays the devices for tests and runs.
namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// A simulated KIPS: a DAQ with a line motor (Cal/Purge, moves only while switched on), a piston motor
    /// (Measure/Purge) and a Hall block that the piston moves (type I1).
    /// </summary>
    public class SimulatedKips : SimulatedKDaq
    {
        public SimulatedKips(int channels = 8) : base(channels)
        {
            TypeCode = "I1";
            PartNumber = "KIPS-8";
        }

        public string LinePosition { get; set; } = "Cal";
        public string PistonPosition { get; set; } = "Measure";
        public bool LineMotorOn { get; set; } = true;

        protected override string KindCommand(string[] a, string cmd)
        {
            string p = a.Length > 1 ? a[1].ToUpperInvariant() : "", v = a.Length > 2 ? a[2].ToUpperInvariant() : "";
            switch (a[0].ToUpperInvariant())
            {
                case "LI":
                    if (p == "MO")
                        return a.Length == 2 ? (LineMotorOn ? "ON" : "OFF") : v == "ON" || v == "OFF" ? (LineMotorOn = v == "ON") ? "ON" : "OFF" : "Invalid command";
                    if (a.Length == 1) return LinePosition;
                    if (!LineMotorOn) return "Line motor disabled";
                    return p == "CA" ? LinePosition = "Cal" : p == "PU" ? LinePosition = "Purge" : "Invalid position";
                case "PI":
                    if (a.Length == 1) return PistonPosition;
                    return p == "ME" ? PistonPosition = "Measure" : p == "PU" ? PistonPosition = "Purge" : "Invalid position";
                case "PU":
                    return a.Length == 1 ? PistonPosition : null;
            }
            return base.KindCommand(a, cmd);
        }
    }
}
