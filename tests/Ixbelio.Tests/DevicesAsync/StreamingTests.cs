/*
 * Exercises device discovery and pressure streaming against a Simulator on the loopback address.
 * The first test registers three simulated devices, starts the simulator and checks that the UDP
 * finder reports one set of comm parameters per device, each matching its device's endpoint, comm
 * type and part number. The second test points a transducer's stream at a local UDP socket, waits
 * for a packet from the device, then stops the stream and checks that the socket goes quiet.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.DeviceSimulator;
using Ixbelio.DevicesAsync;
using Xunit;

namespace Ixbelio.Tests.DevicesAsync
{
    public class StreamingTests
    {
        [Fact]
        public async Task DiscoveryFindsDevicesAndTheirCommsTalkToThem()
        {
            var devices = new SimulatedDevice[]
            {
                new SimulatedScanner(), new SimulatedKDaq { IP = IPAddress.Parse("127.0.0.2") },
                new SimulatedTransducer { IP = IPAddress.Parse("127.0.0.3"), Boot = true },
            };
            // Each entry is the DeviceType expected for the device at the same index; the
            // transducer is simulated in boot mode, hence TransducerBoot.
            var types = new[] { DeviceType.Scanner, DeviceType.KDaq, DeviceType.TransducerBoot };
            using (var sim = new Simulator())
            using (var client = new UdpMultiClient(IPAddress.Loopback, 0))
            {
                foreach (var device in devices)
                    sim.Add(device);
                sim.Start();
                // Discovery listens for 500 ms on the simulator's discovery port, so a device
                // answering later would be missing and fail the count check.
                var found = await UdpScannerFinder.FindDevices(IPAddress.Loopback, sim.Discovery.Port, TimeSpan.FromMilliseconds(500));
                Assert.Equal(devices.Length, found.Count);
                foreach (var commParams in found)
                {
                    // The order of discovered devices is not assumed: each result is paired with
                    // its simulated device by serial number.
                    int i = Array.FindIndex(devices, d => d.SerialNumber == commParams.SerialNumber);
                    Assert.Equal(new IPEndPoint(devices[i].IP, devices[i].UdpPort), commParams.EndPoint);
                    // CreateComm picks the comm class from the discovered parameters, and every
                    // comm shares the one UdpMultiClient.
                    var comm = (DeviceComm)UdpScannerFinder.CreateComm(commParams, client);
                    Assert.Equal(types[i], comm.Type);
                    Assert.Equal(devices[i].PartNumber, await comm.ReadPartNum());
                }
            }
        }

        [Fact]
        public async Task StreamPressuresStartsAStreamAndZeroStopsIt()
        {
            var dev = new SimulatedTransducer();
            using (var sim = new Simulator())
            using (var host = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                sim.Add(dev);
                sim.Start();
                using (var stream = new UdpLineStream(IPAddress.Loopback, dev.UdpPort, "\r") { Mac = dev.Mac })
                {
                    var comm = new EthernetTransducerComm(stream, 0);
                    // The host socket was bound to port 0, so the port the OS chose is read back
                    // and given to the device as the stream destination.
                    await comm.SetStreamPort(((IPEndPoint)host.Client.LocalEndPoint).Port);
                    await comm.SetStreamAddress(IPAddress.Loopback);
                    await comm.StreamPressures();
                    var packet = host.ReceiveAsync();
                    // WhenAny returns the packet task only if a datagram arrives within 2 s;
                    // otherwise the delay wins and the assert fails.
                    Assert.Same(packet, await Task.WhenAny(packet, Task.Delay(2000)));
                    Assert.Equal(comm.EndPoint, packet.Result.RemoteEndPoint);
                    // A rate of zero stops the stream.
                    await comm.StreamPressures(0);
                    // Packets sent before the stop took effect are drained after a 200 ms grace
                    // period; nothing arriving in a further 300 ms shows that streaming stopped.
                    await Task.Delay(200);
                    while (host.Available > 0)
                        await host.ReceiveAsync();
                    await Task.Delay(300);
                    Assert.Equal(0, host.Available);
                }
            }
        }
    }
}
