// Stand-in: the device simulator's command line; it plays the devices for tests and runs.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Ixbelio.DeviceSimulator
{
    static class Program
    {
        const string Usage = "DeviceSimulator.exe [--scanner|--kdaq|--kips|--transducer IP[:PORT] [TYPE] [boot]]...\n" +
            "  PORT is both the TCP and the UDP command port (0 or none: any free port); TYPE is the VE type code\n" +
            "  (e.g. S7); boot runs the boot loader. No options: one device of each kind on 127.0.0.1.";

        static readonly Dictionary<string, Func<SimulatedDevice>> Kinds = new Dictionary<string, Func<SimulatedDevice>>
        {
            ["--scanner"] = () => new SimulatedScanner(),
            ["--kdaq"] = () => new SimulatedKDaq(),
            ["--kips"] = () => new SimulatedKips(),
            ["--transducer"] = () => new SimulatedTransducer(),
        };

        static int Main(string[] args)
        {
            using (var sim = new Simulator())
            {
                try
                {
                    for (int i = 0; i < args.Length; i++)
                    {
                        var device = sim.Add(Kinds[args[i]]());
                        var endPoint = args[++i].Split(':');
                        device.IP = IPAddress.Parse(endPoint[0]);
                        device.TcpPort = device.UdpPort = endPoint.Length > 1 ? int.Parse(endPoint[1]) : 0;
                        for (; i + 1 < args.Length && !args[i + 1].StartsWith("--"); i++)
                        {
                            if (args[i + 1] == "boot") device.Boot = true;
                            else device.TypeCode = args[i + 1];
                        }
                    }
                    if (sim.Devices.Count == 0)
                        foreach (var kind in Kinds.Values)
                            sim.Add(kind());
                    sim.Start();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message + "\n" + Usage);
                    return 1;
                }
                foreach (var device in sim.Devices)
                    Console.WriteLine(device);
                Console.WriteLine("Running; Enter or Ctrl+C stops.");
                if (Console.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
