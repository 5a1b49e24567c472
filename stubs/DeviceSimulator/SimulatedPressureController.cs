// Stand-in: part of the device simulator that plays the devices for tests and runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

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
        readonly List<TcpClient> _clients = new List<TcpClient>();
        TcpListener _listener;
        Timer _timer;
        DateTime _last = DateTime.UtcNow;
        volatile bool _stopped;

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
                double step = Rate * (now - _last).TotalSeconds, diff = Target - Output;
                _last = now;
                Output = Math.Abs(diff) <= step ? Target : Output + Math.Sign(diff) * step;
                foreach (var channel in Channels)
                    channel.Applied = Pressure;
            }
        }

        /// <summary>Opens the TCP port on <see cref="IP"/>.</summary>
        public void Start()
        {
            _listener = new TcpListener(IP, TcpPort);
            _listener.Start();
            TcpPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _timer = new Timer(_ => Step(), null, 0, 20);
            _ = AcceptLoop();
        }

        /// <summary>Closes the port and every connection.</summary>
        public void Dispose()
        {
            _stopped = true;
            _timer?.Dispose();
            _listener?.Stop();
            lock (_clients)
                foreach (var client in _clients)
                    client.Close();
        }

        public override string ToString()
        {
            return string.Format("{0} SN {1} on {2} TCP {3}, {4} channels linked", GetType().Name.Substring("Simulated".Length), SerialNumber, IP, TcpPort, Channels.Count);
        }

        async Task AcceptLoop()
        {
            while (!_stopped)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                lock (_clients)
                    _clients.Add(client);
                _ = Serve(client);
            }
        }

        async Task Serve(TcpClient client)
        {
            var buffer = new byte[4096];
            var session = Session();
            try
            {
                var stream = client.GetStream();
                int count;
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    string reply;
                    lock (_sync)
                    {
                        Step();
                        reply = session(Encoding.ASCII.GetString(buffer, 0, count));
                    }
                    var bytes = Encoding.ASCII.GetBytes(reply ?? "");
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                }
            }
            catch (Exception)
            {
                // closed by the peer or Dispose
            }
            finally
            {
                lock (_clients)
                    _clients.Remove(client);
                client.Close();
            }
        }
    }
}
