// Stand-in: the device simulator's command line; it plays the devices for tests and runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace Ixbelio.DeviceSimulator
{
    static class Program
    {
        const string Usage = "DeviceSimulator.exe [--discovery IP[:PORT]] [--scanner|--kdaq|--kips|--transducer IP[:PORT] [TYPE] [boot]]...\n" +
            "  PORT is both the TCP and the UDP command port (0 or none: any free port); TYPE is the VE type code\n" +
            "  (e.g. S7); boot runs the boot loader. No devices: one of each kind on 127.0.0.1. --discovery: where\n" +
            "  discovery requests are answered (default 127.0.0.1:18010, the program's default).\n" +
            "  --cpc6000|--ms903x IP[:PORT] [N...]: a pressure controller on TCP, its output applied to the channels of\n" +
            "  devices N (1-based, in the order given; none: every device).";

        /// <summary>The program's default discoveryPort setting.</summary>
        const int DiscoveryPort = 18010;

        static readonly Dictionary<string, Func<SimulatedDevice>> Kinds = new Dictionary<string, Func<SimulatedDevice>>
        {
            ["--scanner"] = () => new SimulatedScanner(),
            ["--kdaq"] = () => new SimulatedKDaq(),
            ["--kips"] = () => new SimulatedKips(),
            ["--transducer"] = () => new SimulatedTransducer(),
        };

        static readonly Dictionary<string, Func<SimulatedPressureController>> ControllerKinds = new Dictionary<string, Func<SimulatedPressureController>>
        {
            ["--cpc6000"] = () => new SimulatedCpc6000(),
            ["--ms903x"] = () => new SimulatedMs903x(),
        };

        static int Main(string[] args)
        {
            using (var sim = new Simulator { Discovery = new IPEndPoint(IPAddress.Loopback, DiscoveryPort) })
            {
                try
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i] == "--discovery")
                        {
                            sim.Discovery = EndPoint(args[++i], DiscoveryPort);
                            continue;
                        }
                        if (ControllerKinds.TryGetValue(args[i], out var kind))
                        {
                            var controller = kind();
                            sim.Controllers.Add(controller);
                            var at = EndPoint(args[++i], 0);
                            controller.IP = at.Address;
                            controller.TcpPort = at.Port;
                            for (; i + 1 < args.Length && !args[i + 1].StartsWith("--"); i++)
                                controller.Channels.AddRange(sim.Devices[int.Parse(args[i + 1]) - 1].Channels);
                            continue;
                        }
                        var device = sim.Add(Kinds[args[i]]());
                        var endPoint = EndPoint(args[++i], 0);
                        device.IP = endPoint.Address;
                        device.TcpPort = device.UdpPort = endPoint.Port;
                        for (; i + 1 < args.Length && !args[i + 1].StartsWith("--"); i++)
                        {
                            if (args[i + 1] == "boot") device.Boot = true;
                            else device.TypeCode = args[i + 1];
                        }
                    }
                    if (sim.Devices.Count == 0)
                        foreach (var kind in Kinds.Values)
                            sim.Add(kind());
                    foreach (var controller in sim.Controllers.Where(c => c.Channels.Count == 0))
                        controller.Channels.AddRange(sim.Devices.SelectMany(d => d.Channels));
                    sim.Start();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message + "\n" + Usage);
                    return 1;
                }
                foreach (var device in sim.Devices)
                    Console.WriteLine(device);
                foreach (var controller in sim.Controllers)
                    Console.WriteLine(controller);
                Console.WriteLine("Discovery (\"%FF:FF:FF DI\") on UDP " + sim.Discovery);
                Console.WriteLine("Running; Enter or Ctrl+C stops.");
                if (Console.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        // "IP[:PORT]"; no port: port.
        static IPEndPoint EndPoint(string text, int port)
        {
            var parts = text.Split(':');
            return new IPEndPoint(IPAddress.Parse(parts[0]), parts.Length > 1 ? int.Parse(parts[1]) : port);
        }
    }
}
