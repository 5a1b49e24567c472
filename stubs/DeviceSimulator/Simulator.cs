// Stand-in: the device simulator that plays the devices for tests and runs.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// A set of simulated devices started and stopped together; tests use it in-process. A discovery request
    /// ("%FF:FF:FF DI") to <see cref="Discovery"/> is answered by every started device from its UDP command port.
    /// </summary>
    public class Simulator : IDisposable
    {
        UdpClient _discovery;
        volatile bool _stopped;

        public List<SimulatedDevice> Devices { get; } = new List<SimulatedDevice>();
        public List<SimulatedPressureController> Controllers { get; } = new List<SimulatedPressureController>();

        /// <summary>Discovery end point; port 0 before <see cref="Start"/> takes any free port.</summary>
        public IPEndPoint Discovery { get; set; } = new IPEndPoint(IPAddress.Loopback, 0);

        public T Add<T>(T device) where T : SimulatedDevice
        {
            Devices.Add(device);
            return device;
        }

        /// <summary>Opens the command ports of every device and the discovery port.</summary>
        public void Start()
        {
            foreach (var device in Devices)
                device.Start();
            foreach (var controller in Controllers)
                controller.Start();
            _discovery = new UdpClient(Discovery);
            Discovery = (IPEndPoint)_discovery.Client.LocalEndPoint;
            _ = Discover();
        }

        /// <summary>Closes every port and connection.</summary>
        public void Dispose()
        {
            _stopped = true;
            _discovery?.Close();
            foreach (var device in Devices)
                device.Dispose();
            foreach (var controller in Controllers)
                controller.Dispose();
        }

        async Task Discover()
        {
            while (!_stopped)
            {
                try
                {
                    var request = await _discovery.ReceiveAsync();
                    if (string.Equals(Encoding.ASCII.GetString(request.Buffer).Trim(), "%FF:FF:FF DI", StringComparison.OrdinalIgnoreCase))
                        foreach (var device in Devices)
                            device.Announce(request.RemoteEndPoint);
                }
                catch (Exception)
                {
                    // closed by Dispose, or a peer gone
                }
            }
        }
    }
}
