/*
 * Checks device discovery against a simulator holding a scanner, a KDaq and a transducer in boot
 * mode. It also drives the raw-command view model three ways: a two-line command over TCP, a
 * command on a disconnected stream, and a user-string write to a scanner reached through
 * discovery's shared UDP client. The test treats Enabled turning back to true as the end of a
 * send.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.Daq;
using Ixbelio.DeviceSimulator;
using Ixbelio.DevicesAsync;
using Xunit;

namespace Ixbelio.Tests.Daq
{
    public class DevicesViewModelTests
    {
        [Fact]
        public async Task SearchFindsAndInitializesTwoKindsOfDevicesAndLeavesOutABootLoader()
        {
            var scanner = new SimulatedScanner();
            var kdaq = new SimulatedKDaq { IP = IPAddress.Parse("127.0.0.2") };
            using (var sim = new Simulator())
            {
                sim.Add(scanner);
                sim.Add(kdaq);
                sim.Add(new SimulatedTransducer { IP = IPAddress.Parse("127.0.0.3"), Boot = true });
                sim.Start();
                var found = (await DevicesViewModel.FindDevicesAsync(new string[0], "127.0.0.1", sim.Discovery.Port)).OrderBy(f => f.Device.CommDisplayName).ToList();
                // Discovery leaves each device on a UdpMultiClientLineStream. Its client is
                // disposed before the asserts, which only check values read during discovery.
                foreach (var f in found)
                    ((UdpMultiClientLineStream)f.Device.Comm.Stream).MultiClient.Dispose();

                Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, found.Select(f => f.Device.CommDisplayName));
                Assert.All(found, f => Assert.True(f.Initialized));
                Assert.Equal(scanner.SerialNumber, Assert.IsType<Scanner>(found[0].Device).SerialNumber);
                Assert.Equal(scanner.Modules.Count, ((Scanner)found[0].Device).Modules.Count);
                Assert.Equal(kdaq.SerialNumber, Assert.IsType<KDaq>(found[1].Device).SerialNumber);
                Assert.Equal(kdaq.Sensors.Length, ((KDaq)found[1].Device).MaxChannels);
            }
        }

        [Fact]
        public async Task ARawCommandGetsTheDevicesReplyLinesOrTheErrorAndSendingStaysOpen()
        {
            var dev = new SimulatedTransducer();
            using (var sim = new Simulator())
            {
                sim.Add(dev);
                sim.Start();
                using (var stream = new TcpLineStream(IPAddress.Loopback, dev.TcpPort, "\r"))
                {
                    await stream.ConnectAsync();
                    var vm = new SendCommandViewModel(new Transducer(new EthernetTransducerComm(stream, 1)));
                    var done = new TaskCompletionSource<bool>();
                    // Completes once Enabled turns back to true, which marks the end of the send.
                    vm.PropertyChanged += (s, e) => { if (e.PropertyName == "Enabled" && vm.Enabled) done.TrySetResult(true); };
                    // Two commands in one, split by "\r"; the response is their two reply lines
                    // joined by Environment.NewLine.
                    vm.Command = "SE\rPA";
                    vm.SendCommand.Execute(null);
                    await done.Task;
                    Assert.Equal(dev.SerialNumber + Environment.NewLine + dev.PartNumber, vm.Response);

                    // a device no longer connected: the error is the response and sending stays open
                    await stream.DisconnectAsync();
                    done = new TaskCompletionSource<bool>();
                    vm.Command = "SE";
                    vm.SendCommand.Execute(null);
                    // Allows 5 s; if the delay wins, the send never re-enabled and the Same check
                    // fails.
                    Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(5000)));
                    Assert.True(vm.HasResponse);
                    // The response must hold the connection error rather than the timeout text.
                    Assert.NotEqual("Command timed-out", vm.Response);
                }
            }

            // a scanner found by discovery on the shared UDP client: the reconnect that ends a reply
            // leaves the device's next reply to its device model
            var scanner = new SimulatedScanner();
            using (var sim = new Simulator())
            {
                sim.Add(scanner);
                sim.Start();
                var device = (await DevicesViewModel.FindDevicesAsync(new string[0], "127.0.0.1", sim.Discovery.Port)).Single().Device;
                using (((UdpMultiClientLineStream)device.Comm.Stream).MultiClient)
                {
                    var vm = new SendCommandViewModel(device);
                    var done = new TaskCompletionSource<bool>();
                    vm.PropertyChanged += (s, e) => { if (e.PropertyName == "Enabled" && vm.Enabled) done.TrySetResult(true); };
                    // The reply and a later ReadUserString(0) through the model's own comm must
                    // both give "Wing 7".
                    vm.Command = "EE ST 0 Wing 7";
                    vm.SendCommand.Execute(null);
                    await done.Task;
                    Assert.Equal("Wing 7", vm.Response);
                    Assert.Equal("Wing 7", await device.Comm.ReadUserString(0));
                }
            }
        }
    }
}
