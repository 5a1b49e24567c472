// Stand-in: part of the device simulator that plays the devices for tests and runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// A simulated device: identity, the state common to all kinds, and a TCP and a UDP command port that share
    /// one command handler. Each kind answers its own commands in <see cref="KindCommand"/> and lays out the
    /// packets it streams (UDP, from its command port to <see cref="Host"/>) in <see cref="StreamPacket"/>.
    /// </summary>
    public abstract class SimulatedDevice : IDisposable
    {
        /// <summary>Returned by a command handler for a command that has no reply.</summary>
        protected const string NoReply = "\0";
        protected static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        const string UpdateCode = "XXT2WOFSMOYH";
        /// <summary>Start of the time streamed samples carry.</summary>
        protected static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        static int _count;

        readonly object _sync = new object();
        readonly Dictionary<int, string> _userStrings = new Dictionary<int, string>();
        readonly Dictionary<ushort, ushort> _eeprom = new Dictionary<ushort, ushort>();
        readonly Dictionary<string, ushort> _iena = new Dictionary<string, ushort> { ["KE"] = 0, ["EN"] = 0, ["ST"] = 0 };
        TcpHost _tcp;
        UdpClient _udp;
        volatile bool _reset, _stopped;
        Timer _timer;
        double _rate;
        int _perPacket;
        long _start, _sent, _end;

        protected SimulatedDevice(string typeCode, string bootCode, string partNumber, int channels)
        {
            int n = Interlocked.Increment(ref _count);
            TypeCode = typeCode;
            BootCode = bootCode;
            PartNumber = partNumber;
            SerialNumber = "SIM" + n.ToString("D5");
            Mac = new PhysicalAddress(new byte[] { 2, 0, 0, (byte)(n >> 16), (byte)(n >> 8), (byte)n });
            Channels = Enumerable.Range(0, channels).Select(i => new SimulatedChannel()).ToList();
        }

        #region Identity
        public string SerialNumber { get; set; }
        public string PartNumber { get; set; }
        public PhysicalAddress Mac { get; set; }
        /// <summary>Application type code in VE (S1.., T1/T2, D1, I1): it decides which features the host sees.</summary>
        public string TypeCode { get; set; }
        public string Version { get; set; } = "4.0.0";
        /// <summary>Boot loader type code: L1 scanner, M1 transducer, N1 DAQ.</summary>
        public string BootCode { get; set; }
        public string BootVersion { get; set; } = "1.11";
        /// <summary>The device runs its boot loader instead of its application.</summary>
        public bool Boot { get; set; }
        public string AppVersion => Version + " x" + TypeCode;
        /// <summary>UDP command prefix: the last three bytes of the MAC.</summary>
        public string CommandPrefix => "%" + string.Join(":", Mac.GetAddressBytes().Skip(3).Select(b => b.ToString("X2")));
        #endregion

        #region Ports
        public IPAddress IP { get; set; } = IPAddress.Loopback;
        /// <summary>TCP command port; 0 before <see cref="Start"/> takes any free port.</summary>
        public int TcpPort { get; set; }
        /// <summary>UDP command port; 0 before <see cref="Start"/> takes any free port.</summary>
        public int UdpPort { get; set; }
        #endregion

        #region State
        public byte Address { get; set; } = 1;
        public byte ModbusAddress { get; set; } = 1;
        public bool ModbusLocked { get; set; }
        public bool ModbusStarted { get; private set; }
        /// <summary>"psi" or "bar".</summary>
        public string PressureUnit { get; set; } = "psi";
        /// <summary>"F" or "C".</summary>
        public string TemperatureUnit { get; set; } = "C";
        /// <summary>Operating temperature, degrees C.</summary>
        public double Temperature { get; set; } = 25;
        /// <summary>RS-485 parity name and stop bits (RS PA, RS ST).</summary>
        public string Parity { get; set; } = "None";
        public int StopBits { get; set; } = 2;
        /// <summary>Operating mode (MD) and the mode the device starts in (MD DE).</summary>
        public string Mode { get; set; } = "Normal";
        public string DefaultMode { get; set; } = "Normal";
        public List<SimulatedChannel> Channels { get; }
        /// <summary>Host end point the device streams to (ST IP, ST PO).</summary>
        public IPEndPoint Host { get; } = new IPEndPoint(IPAddress.Loopback, 0);
        /// <summary>Boot loader: FL entered update mode; UP started the update.</summary>
        public bool UpdateMode { get; private set; }
        public bool Updating { get; private set; }
        #endregion

        #region Commands
        /// <summary>
        /// Runs one command line as the device does; returns the reply, or null when there is none. Lines with
        /// another device's prefix are ignored; a blank line stops streaming.
        /// </summary>
        public string Execute(string line)
        {
            lock (_sync)
            {
                var cmd = line.TrimStart();
                if (cmd.StartsWith("%"))
                {
                    int space = cmd.IndexOf(' ');
                    if (!string.Equals(space < 0 ? cmd : cmd.Substring(0, space), CommandPrefix, StringComparison.OrdinalIgnoreCase))
                        return null;
                    cmd = space < 0 ? "" : cmd.Substring(space + 1).TrimStart();
                }
                var a = cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0)
                {
                    Clear();
                    return null;
                }
                var reply = Boot ? BootCommand(a) : KindCommand(a, cmd) ?? CommonCommand(a, cmd) ?? "Invalid command";
                return reply == NoReply ? null : reply;
            }
        }

        /// <summary>
        /// The kind's own commands: <paramref name="a"/> is <paramref name="cmd"/> (prefix removed) split on spaces.
        /// Returns the reply, <see cref="NoReply"/>, or null when the kind does not know the command. Asked before
        /// the common commands, so a kind may take over one of them.
        /// </summary>
        protected virtual string KindCommand(string[] a, string cmd)
        {
            return null;
        }

        /// <summary>What RE does besides closing the TCP connections; stored settings stay.</summary>
        protected virtual void Reset()
        {
            Clear();
            ModbusStarted = false;
        }

        // Stops streaming.
        void Clear()
        {
            _end = 0;
            _timer?.Dispose();
            _timer = null;
        }

        string CommonCommand(string[] a, string cmd)
        {
            int n = a.Length, i;
            string p = n > 1 ? a[1].ToUpperInvariant() : "", v = n > 2 ? a[2].ToUpperInvariant() : "";
            byte b;
            ushort w, value;
            switch (a[0].ToUpperInvariant())
            {
                case "SE": return SerialNumber;
                case "PA": return PartNumber;
                case "VE": return AppVersion;
                case "AD":
                    if (n == 1) return Address.ToString("X2");
                    if (p == "MO")
                        return n == 2 ? ModbusAddress.ToString(Inv)
                            : n == 3 && byte.TryParse(v, NumberStyles.None, Inv, out b) ? (ModbusAddress = b).ToString(Inv) : "Invalid address";
                    return n == 2 && byte.TryParse(p, NumberStyles.HexNumber, Inv, out b) ? (Address = b).ToString("X2") : "Invalid address";
                case "LO":
                    if (n == 1) return ModbusLocked ? "on" : "off";
                    if (n == 2 && p == "GO")
                    {
                        if (ModbusLocked) return "Modbus locked";
                        ModbusStarted = true;
                        return "Modbus started";
                    }
                    if (n != 2 || (p != "ON" && p != "OFF")) return null;
                    ModbusLocked = p == "ON";
                    return p.ToLowerInvariant();
                case "UN":
                    if (p == "PR" && (n == 2 || v == "PSI" || v == "BAR")) return n == 2 ? PressureUnit : PressureUnit = v.ToLowerInvariant();
                    if (p == "TE" && (n == 2 || v == "F" || v == "C")) return n == 2 ? TemperatureUnit : TemperatureUnit = v;
                    return null;
                case "EE":
                    if (p == "ST")
                    {
                        if (n < 3 || !int.TryParse(a[2], NumberStyles.None, Inv, out i)) return null;
                        var parts = cmd.Split(new[] { ' ' }, 4);
                        if (parts.Length > 3) _userStrings[i] = parts[3];
                        return _userStrings.TryGetValue(i, out var text) ? text : "";
                    }
                    if (!Hex(p, out w)) return null;
                    if (n == 2) return (_eeprom.TryGetValue(w, out value) ? value : (ushort)0xFFFF).ToString("X4");
                    return n == 3 && Hex(v, out value) ? (_eeprom[w] = value).ToString("X4") : null;
                case "IE":
                    if (!_iena.ContainsKey(p)) return null;
                    if (n == 2) return _iena[p].ToString("X4");
                    return n == 3 && Hex(v, out w) ? (_iena[p] = w).ToString("X4") : null;
                case "RE":
                    if (n == 1)
                    {
                        _reset = true;
                        Reset();
                        return "reset";
                    }
                    if (p != "CO") return null;
                    Clear();
                    return "comm reset";
                case "ZE":
                    foreach (var channel in Channels)
                        channel.Offset -= channel.Reading;
                    return "OK";
                case "TE":
                    return p == "OP" ? UnitTemperature.ToString("0.0#", Inv) : null;
                case "ST":
                    if (p == "PO" && n == 3 && ushort.TryParse(a[2], NumberStyles.None, Inv, out w)) Host.Port = w;
                    else if (p == "IP" && n == 3 && IPAddress.TryParse(a[2], out var ip)) Host.Address = ip;
                    else
                    {
                        long samples = n == 1 ? long.MaxValue : p == "SA" ? PacketSamples : int.TryParse(p, NumberStyles.None, Inv, out i) ? (long)(i * StreamRate) : -1;
                        if (n > 2 || samples < 0) return null;
                        Stream(samples);
                        return NoReply;
                    }
                    return a[2];
                case "MD":
                    if (n == 1) return Mode;
                    if (p == "DE") return n == 3 ? DefaultMode = a[2] : n == 2 ? DefaultMode : null;
                    return n == 2 ? Mode = a[1] : null;
                case "RS":
                    return p == "PA" ? Parity : p == "ST" ? StopBits.ToString(Inv) : null;
            }
            return null;
        }

        string BootCommand(string[] a)
        {
            bool code = a.Length == 2 && a[1] == UpdateCode;
            switch (a[0].ToUpperInvariant())
            {
                case "VE": return BootVersion + " x" + BootCode + "B";
                case "AV": return AppVersion;
                case "SE": return SerialNumber;
                case "PA": return PartNumber;
                case "FL":
                    if (!code) break;
                    UpdateMode = true;
                    return "update mode";
                case "UP":
                    if (!code || !UpdateMode) break;
                    Updating = true;
                    return NoReply;
            }
            return "Invalid boot command";
        }

        static bool Hex(string s, out ushort value)
        {
            return ushort.TryParse(s, NumberStyles.HexNumber, Inv, out value);
        }
        #endregion

        #region Streaming
        /// <summary>Operating temperature in the temperature unit.</summary>
        protected double UnitTemperature => TemperatureUnit == "C" ? Temperature : Temperature * 9 / 5 + 32;

        /// <summary>Samples per second streamed, at the rate set.</summary>
        protected abstract double StreamRate { get; }

        /// <summary>Samples in one streamed packet (about 10 ms of them, or as the device says).</summary>
        protected abstract int PacketSamples { get; }

        /// <summary>Sends (<see cref="Send"/>) the packet of samples first..first + count - 1; sample k is taken at <see cref="SampleTime"/>(k).</summary>
        protected abstract void StreamPacket(long first, int count);

        /// <summary>Time of streamed sample k, ns since 1970 (UTC).</summary>
        protected long SampleTime(long k) => _start + (long)(k * 1e9 / _rate);

        protected static void Put(List<byte> packet, int value) => packet.AddRange(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)));

        /// <summary>Puts a big-endian float32.</summary>
        protected static void Put(List<byte> packet, double value) => Put(packet, BitConverter.ToInt32(BitConverter.GetBytes((float)value), 0));

        /// <summary>Puts a time (ns since 1970) as int32 seconds and int32 nanoseconds.</summary>
        protected static void PutTime(List<byte> packet, long ns)
        {
            Put(packet, (int)(ns / 1000000000));
            Put(packet, (int)(ns % 1000000000));
        }

        protected void Send(List<byte> packet)
        {
            try
            {
                _udp.Send(packet.ToArray(), packet.Count, Host);
            }
            catch (Exception)
            {
                // no host port set yet, or closed
            }
        }

        static long Now() => (DateTime.UtcNow - Epoch).Ticks * 100;

        // Streams this many samples from now on (long.MaxValue: until stopped), whole packets as their last sample is taken.
        void Stream(long samples)
        {
            Clear();
            _rate = StreamRate;
            _perPacket = PacketSamples;
            _start = Now();
            _sent = 0;
            _end = samples;
            _timer = new Timer(_ => Tick(), null, 0, 10);
        }

        void Tick()
        {
            lock (_sync)
            {
                long due = Math.Min(_end, (long)((Now() - _start) * 1e-9 * _rate) + 1);
                for (; _sent + _perPacket <= due; _sent += _perPacket)
                    StreamPacket(_sent, _perPacket);
                if (_sent + _perPacket > _end)
                    Clear();
            }
        }
        #endregion

        #region Network
        /// <summary>Opens the TCP and UDP command ports on <see cref="IP"/>.</summary>
        public void Start()
        {
            _tcp = new TcpHost(IP, TcpPort, () =>
            {
                string pending = "";
                return text => Run(ref pending, text);
            }, AfterReplies);
            TcpPort = _tcp.Port;
            _udp = new UdpClient(new IPEndPoint(IP, UdpPort));
            UdpPort = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
            _ = UdpLoop();
        }

        /// <summary>Closes the ports and every connection.</summary>
        public void Dispose()
        {
            _stopped = true;
            lock (_sync)
                Clear();
            _tcp?.Dispose();
            _udp?.Close();
        }

        /// <summary>Answers a discovery request from the UDP command port: "AA-BB-CC-DD-EE-FF type appType partNum serialNum".</summary>
        public void Announce(IPEndPoint requester)
        {
            var reply = Encoding.ASCII.GetBytes(string.Format("{0} {1} {2} {3} {4}\r", string.Join("-", Mac.GetAddressBytes().Select(b => b.ToString("X2"))),
                Boot ? BootCode : TypeCode, TypeCode, PartNumber, SerialNumber));
            if (_udp != null && !_stopped)
                _udp.Send(reply, reply.Length, requester);
        }

        public override string ToString()
        {
            return string.Format("{0} {1} SN {2} PN {3} MAC {4} (UDP prefix {5}) on {6} TCP {7} UDP {8}",
                GetType().Name.Substring("Simulated".Length), Boot ? BootVersion + " x" + BootCode + "B, boot loader of " + AppVersion : AppVersion,
                SerialNumber, PartNumber, Mac, CommandPrefix, IP, TcpPort, UdpPort);
        }

        // Runs the whole lines of pending + text and keeps the unfinished rest in pending; returns the replies.
        string Run(ref string pending, string text)
        {
            var lines = (pending + text).Split('\r');
            pending = lines[lines.Length - 1];
            return string.Concat(lines.Take(lines.Length - 1).Select(Execute).Where(r => r != null).Select(r => r + "\r"));
        }

        async Task UdpLoop()
        {
            while (!_stopped)
            {
                try
                {
                    var datagram = await _udp.ReceiveAsync();
                    string pending = "";
                    var reply = Encoding.ASCII.GetBytes(Run(ref pending, Encoding.ASCII.GetString(datagram.Buffer)));
                    if (reply.Length > 0)
                        _udp.Send(reply, reply.Length, datagram.RemoteEndPoint);
                    AfterReplies();
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        // After RE has been answered the device restarts: its TCP connections drop.
        void AfterReplies()
        {
            if (_reset)
            {
                _reset = false;
                _tcp.CloseClients();
            }
        }
        #endregion
    }
}
