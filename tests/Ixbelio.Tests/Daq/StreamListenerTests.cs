/*
 * Streams from a simulated scanner, KDaq and transducer at once into one StreamListener and checks
 * what arrives. Each device is configured over its own UdpLineStream, pointed at the listener's
 * loopback port and told to stream. The listener hands each packet to the Parser registered for
 * that device's endpoint. Every streamed reading must match the reference values read beforehand,
 * and the counts must match rate times duration. Sample times must start between the request and
 * the devices' next reply and advance by one period, and TimedOut must fire once the streams end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.Daq;
using Ixbelio.DeviceSimulator;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using Xunit;

namespace Ixbelio.Tests.Daq
{
    public class StreamListenerTests
    {
        /// <summary>Parses each packet the listener hands over with one of the project's packet parsers.</summary>
        class Parser<T> : IStreamParser
        {
            /// <summary>
            /// One of the project's packet parsers, with its format arguments fixed by the caller.
            /// </summary>
            readonly Func<byte[], T> _parse;
            /// <summary>
            /// A ConcurrentQueue, so packets the listener enqueues can be read by the test later
            /// without a lock.
            /// </summary>
            public readonly ConcurrentQueue<T> Packets = new ConcurrentQueue<T>();

            public Parser(Func<byte[], T> parse)
            {
                _parse = parse;
            }

            public void ParsePacket(UdpReceiveResult packet) => Packets.Enqueue(_parse(packet.Buffer));

            public void Update()
            {
            }
        }

        /// <summary>
        /// One tick is 100 ns, so ticks since the Unix epoch times 100 give nanoseconds, the unit
        /// AssertTimes compares.
        /// </summary>
        static long Now() => (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks * 100;

        // Sample times (ns since 1970) start when the stream was asked for and advance by one sampling period.
        static void AssertTimes(IList<long> times, long from, long to, double samplesPerSecond)
        {
            // Example: 200 samples/s gives a period of 5,000,000 ns; the ±1 ns leaves room for
            // rounding.
            long period = (long)(1e9 / samplesPerSecond);
            // Only the first time is checked against the window; the later ones are checked by
            // their spacing.
            Assert.InRange(times[0], from, to);
            for (int i = 1; i < times.Count; i++)
                Assert.InRange(times[i] - times[i - 1], period - 1, period + 1);
        }

        [Fact]
        public async Task ListenerGetsThePacketsOfAScannerADaqAndATransducerAndTimesOutWhenTheyStop()
        {
            var scanner = new SimulatedScanner();
            var daq = new SimulatedKDaq(4);
            var transducer = new SimulatedTransducer();
            // Distinct values per channel (0.5, 1.5, … for the scanner; 1, 3, 5, 7 for the DAQ),
            // so a reading shows which channel it came from.
            for (int i = 0; i < scanner.Channels.Count; i++)
                scanner.Channels[i].Applied = i + 0.5;
            for (int i = 0; i < daq.Channels.Count; i++)
                daq.Channels[i].Applied = 2 * i + 1;
            transducer.Channels[0].Applied = 30;
            int port;
            // A throwaway socket bound to port 0 finds a free port and then releases it for the
            // listener.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            var devices = new SimulatedDevice[] { scanner, daq, transducer };
            using (var sim = new Simulator())
            using (var listener = new StreamListener(port))
            {
                foreach (var device in devices)
                    sim.Add(device);
                sim.Start();
                // Commands go to each device's UDP port, with Mac copied from the simulated
                // device.
                var streams = devices.Select(d => new UdpLineStream(IPAddress.Loopback, d.UdpPort, "\r") { Mac = d.Mac }).ToArray();
                var sc = new EthernetScannerComm(streams[0], 0);
                var dc = new EthernetKDaqComm(streams[1], 0);
                var tc = new EthernetTransducerComm(streams[2], 0);
                // Set up as ScannerViewModel, DaqViewModel and TransducerViewModel do, at lower sampling rates.
                await sc.SetAddressStamp(false);
                await sc.SetStatusStamp(StatusStamp.None);
                await sc.SetTimeStamp(TimestampFormat.Seconds);
                await sc.SetFormat(ScannerStreamFormat.BinaryWithTemperatures);
                // channels gives, for each A2D and slot, the channel a scan entry carries; it is
                // indexed as [a, k % 2] below.
                var channels = await sc.SetChannels("0,3,9", 2);
                await sc.SetPressureSamplingRate(3);
                await dc.SetFormat(DaqStreamFormat.WithTemperatures);
                await dc.SetPressureSamplingRate(0);
                await tc.SetPressureUnit(PressureUnit.Bar);
                await tc.SetFormat(TransducerStreamFormat.PressureAndTemperature);
                await tc.SetPressureSamplingRate(0.5f);
                var comms = new DeviceComm[] { sc, dc, tc };
                // Every comm sends its stream to the listener's port on loopback.
                foreach (IEthernetDeviceComm comm in comms)
                {
                    await comm.SetStreamPort(port);
                    await comm.SetStreamAddress(IPAddress.Loopback);
                }
                // Read once before streaming; every streamed reading must equal these values.
                var pressures = await sc.ReadPressureAllChannels(16);
                var outputs = await dc.ReadOutputAllChannels(4);
                var pressure = await tc.ReadPressure();
                var scannerTemperature = await sc.ReadReferenceTemperature();
                var daqTemperature = await dc.ReadOperatingTemperature();
                var transducerTemperature = await tc.ReadOperatingTemperature();

                var scannerParser = new Parser<ScannerPacket>(b => ScannerPacket.ParseBinaryPacket(b, false, false, TimestampFormat.Seconds, 2));
                var daqParser = new Parser<DaqPacket>(b => DaqPacket.ParseBinaryAllSample(b, 4));
                var transducerParser = new Parser<TransducerPacket>(b => TransducerPacket.ParseBinarySample(b, TimestampFormat.UdpStreaming));
                var timedOut = new TaskCompletionSource<bool>();
                listener.TimedOut += (s, e) => timedOut.TrySetResult(true);
                listener.AddListener(sc.EndPoint, scannerParser);
                listener.AddListener(dc.EndPoint, daqParser);
                listener.AddListener(tc.EndPoint, transducerParser);
                // from is taken before any stream is asked for, and to after every device has
                // answered again, so each stream's first sample time must fall between the two.
                long from = Now();
                foreach (var comm in comms)
                    await comm.StreamPressures(2);
                foreach (var comm in comms)
                    await comm.ReadSerialNum(); // answered once the device has taken ST
                long to = Now();
                // Waits up to 10 s for the listener to report that packets stopped; if the delay
                // wins, the check fails.
                Assert.Same(timedOut.Task, await Task.WhenAny(timedOut.Task, Task.Delay(10000)));

                // Scanner, 100 Hz: 2 s of the channel list (2 slots of 2 A2Ds) and a temperature scan each second.
                var scans = scannerParser.Packets.Where(p => !p.TemperaturePacket).SelectMany(p => p.Samples).ToList();
                // 2 s × 100 scans/s × 2 slots = 400 scans. Scan k uses slot k % 2, and each of its
                // two readings must equal the pressure read for that slot's channel.
                Assert.Equal(2 * 100 * 2, scans.Count);
                for (int k = 0; k < scans.Count; k++)
                    for (int a = 0; a < 2; a++)
                    {
                        Assert.Equal(channels[a, k % 2], scans[k].Channels[a]);
                        Assert.Equal((float)pressures[channels[a, k % 2]], (float)scans[k].Readings[a]);
                    }
                // Two slots per 100 Hz cycle make 200 samples/s, so scans are 5 ms apart.
                AssertTimes(scans.Select(s => s.PtpTime_s * 1000000000L + s.PtpTime_ns).ToList(), from, to, 200);
                var temperatures = scannerParser.Packets.Where(p => p.TemperaturePacket).SelectMany(p => p.Samples).ToList();
                Assert.Equal(2 * 2, temperatures.Count);
                Assert.All(temperatures.SelectMany(s => s.Readings), r => Assert.Equal(scannerTemperature, (float)r));

                // DAQ, 0.1 kHz, 10 samples a packet, each with a temperature row.
                var daqPackets = daqParser.Packets.ToList();
                // 2 s × 100 samples/s ÷ 10 samples a packet = 20 packets.
                Assert.Equal(2 * 100 / 10, daqPackets.Count);
                // Every row must equal the four outputs read before streaming.
                Assert.All(daqPackets.SelectMany(p => p.Values), row => Assert.Equal(outputs.Select(o => (float)o), row.Select(v => (float)v)));
                Assert.All(daqPackets, p => Assert.Equal(Enumerable.Repeat((float)daqTemperature, 4), p.TemperatureValues.Select(v => (float)v)));
                AssertTimes(daqPackets.SelectMany(p => p.Seconds.Select((s, i) => s * 1000000000L + p.Nanoseconds[i])).ToList(), from, to, 100);

                // Transducer, 0.5 kHz in bar, with its temperature.
                var transducerPackets = transducerParser.Packets.ToList();
                // 2 s × 500 samples/s = 1000 samples, however they are split over packets.
                Assert.Equal(2 * 500, transducerPackets.Sum(p => p.NumSamples));
                Assert.All(transducerPackets.SelectMany(p => p.Values), v => Assert.Equal((float)pressure, (float)v));
                Assert.All(transducerPackets, p => Assert.Equal((float)transducerTemperature, (float)p.Temperature));
                AssertTimes(transducerPackets.SelectMany(p => p.Seconds.Select((s, i) => s * 1000000000L + p.Nanoseconds[i])).ToList(), from, to, 500);
                // The streams are not in a using block, so they are released here.
                foreach (var stream in streams)
                    stream.Dispose();
            }
        }
    }
}
