// Stand-in: part of the device simulator that plays the devices for tests and runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;

namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// A simulated pressure controller on a TCP port. Its output moves at <see cref="Rate"/> towards the set point
    /// (mode CONTROL) or the barometer (VENT), or stays (MEASURE), and is stable once there; the linked
    /// <see cref="Channels"/> get it in the pressure type set (gauge: above the barometer). Each kind speaks its
    /// own protocol in <see cref="Session"/>.
    /// </summary>
    public abstract class SimulatedPressureController : IDisposable
    {
        protected static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>The units it knows and their size in psi.</summary>
        protected static readonly (string Name, double Psi)[] Units = { ("psi", 1), ("bar", 14.50377738), ("kPa", 0.1450377377) };
        static int _count;

        readonly object _sync = new object();
        TcpHost _tcp;
        Timer _timer;
        DateTime _last = DateTime.UtcNow;

        protected SimulatedPressureController()
        {
            SerialNumber = "PC" + Interlocked.Increment(ref _count).ToString("D5");
        }

        public string SerialNumber { get; set; }
        public IPAddress IP { get; set; } = IPAddress.Loopback;
        /// <summary>TCP port; 0 before <see cref="Start"/> takes any free port.</summary>
        public int TcpPort { get; set; }
        /// <summary>Index in <see cref="Units"/> of the unit it speaks.</summary>
        public int Unit { get; set; }
        /// <summary>Full scale, psi.</summary>
        public double Range { get; set; } = 100;
        public bool Gauge { get; set; }
        /// <summary>Barometric pressure, psi.</summary>
        public double Barometer { get; set; } = 14.5;
        /// <summary>Set point, psi in the pressure type set.</summary>
        public double SetPoint { get; set; }
        /// <summary>CONTROL, VENT or MEASURE.</summary>
        public string Mode { get; set; } = "VENT";
        /// <summary>Speed of the output, psi/s.</summary>
        public double Rate { get; set; } = 200;
        /// <summary>Fall of the output in MEASURE (a leaking line), psi/s.</summary>
        public double Leak { get; set; }
        /// <summary>Output, psi absolute.</summary>
        public double Output { get; private set; } = 14.5;
        /// <summary>Sensor channels the output is applied to.</summary>
        public List<SimulatedChannel> Channels { get; } = new List<SimulatedChannel>();

        /// <summary>Output in the pressure type set, psi.</summary>
        public double Pressure => Output - (Gauge ? Barometer : 0);
        public bool Stable => Output == Target;
        double Target => Mode == "CONTROL" ? SetPoint + (Gauge ? Barometer : 0) : Mode == "VENT" ? Barometer : Output;

        protected double ToUnit(double psi) => psi / Units[Unit].Psi;
        protected double FromUnit(double value) => value * Units[Unit].Psi;
        protected static string Num(double v) => v.ToString("R", Inv);

        /// <summary>A new connection's exchange: answers each piece of text received (null: nothing).</summary>
        protected abstract Func<string, string> Session();

        // Moves the output on and applies it to the channels.
        void Step()
        {
            lock (_sync)
            {
                var now = DateTime.UtcNow;
                double dt = (now - _last).TotalSeconds, step = Rate * dt, diff = Target - Output;
                _last = now;
                Output = (Math.Abs(diff) <= step ? Target : Output + Math.Sign(diff) * step) - (Mode == "MEASURE" ? Leak * dt : 0);
                foreach (var channel in Channels)
                    channel.Applied = Pressure;
            }
        }

        /// <summary>Opens the TCP port on <see cref="IP"/>.</summary>
        public void Start()
        {
            _tcp = new TcpHost(IP, TcpPort, () =>
            {
                var session = Session();
                return text =>
                {
                    lock (_sync)
                    {
                        Step();
                        return session(text);
                    }
                };
            });
            TcpPort = _tcp.Port;
            _timer = new Timer(_ => Step(), null, 0, 20);
        }

        /// <summary>Closes the port and every connection.</summary>
        public void Dispose()
        {
            _timer?.Dispose();
            _tcp?.Dispose();
        }

        public override string ToString()
        {
            return string.Format("{0} SN {1} on {2} TCP {3}, {4} channels linked", GetType().Name.Substring("Simulated".Length), SerialNumber, IP, TcpPort, Channels.Count);
        }
    }
}
