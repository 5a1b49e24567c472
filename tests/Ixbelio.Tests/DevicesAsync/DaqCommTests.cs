/*
 * Checks the KDaq and KIPS comm commands against simulated devices over TCP on loopback. Run
 * starts a Simulator with one device, connects a TcpLineStream to its TCP port, builds the comm on
 * that stream and hands both device and comm to the test. A test can change the simulated device
 * directly and then read the change back through the comm. The DeviceComm and ScannerComm tests
 * reuse Run, and RunKDaq fixes a 4-channel KDaq.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.DeviceSimulator;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using Xunit;

namespace Ixbelio.Tests.DevicesAsync
{
    public class DaqCommTests
    {
        /// <summary>Starts the simulated device on 127.0.0.1 and runs the test through a comm over TCP.</summary>
        internal static async Task Run<TDevice, TComm>(TDevice device, Func<IPLineStream, TComm> comm, Func<TDevice, TComm, Task> test)
            where TDevice : SimulatedDevice
        {
            // The usings nest, so the stream is disposed before the simulator.
            using (var sim = new Simulator())
            {
                sim.Add(device);
                sim.Start();
                using (var stream = new TcpLineStream(IPAddress.Loopback, device.TcpPort, "\r"))
                {
                    // The stream connects before the comm is built on it.
                    await stream.ConnectAsync();
                    await test(device, comm(stream));
                }
            }
        }

        static Task RunKDaq(Func<SimulatedKDaq, DaqComm, Task> test)
        {
            // The 4 given here is the channel count that ReadMaxChannels returns in the tests.
            return Run<SimulatedKDaq, DaqComm>(new SimulatedKDaq(4), s => new EthernetKDaqComm(s, 1), test);
        }

        static double Bar(double psi) => new Pressure(psi, PressureUnit.Psi).ConvertPressure(PressureUnit.Bar).Value;

        [Fact]
        public Task SensorTypesShowEachChannelsClassAndAnEmptySlot()
        {
            return RunKDaq(async (dev, comm) =>
            {
                // A null sensor is an empty slot, and its class reads NoSensor.
                dev.Sensors[1] = null;
                dev.Sensors[2].Class = "Voltage";
                dev.Sensors[3].PressureType = "Gauge";
                var types = await comm.ReadSensorTypeAllChannels(4);
                Assert.Equal(new[] { SensorClass.Pressure, SensorClass.NoSensor, SensorClass.Voltage, SensorClass.Pressure }, types.Select(t => t.Class).ToArray());
                // Sensor 0 is left alone and reads Absolute.
                Assert.Equal(PressureType.Absolute, types[0].PressureType);
                Assert.Equal(PressureType.Gauge, (await comm.ReadSensorType(3)).PressureType);
            });
        }

        [Fact]
        public Task ChannelSerialNumbersMarkAnEmptySlotMissing()
        {
            return RunKDaq(async (dev, comm) =>
            {
                dev.Sensors[2] = null;
                Assert.Equal(4, await comm.ReadMaxChannels());
                // Serial numbers come in channel order, with "Missing" for the emptied slot.
                Assert.Equal(dev.Sensors.Select(s => s?.SerialNumber ?? "Missing"), await comm.ReadAllChannelsSerialNum(4));
                Assert.Equal(dev.Sensors[3].SerialNumber, await comm.ReadChannelSerialNum(3));
                Assert.Equal("Missing", await comm.ReadChannelSerialNum(2));
            });
        }

        [Fact]
        public Task RangesOfVoltageAndPressureChannelsAndTheActiveOneSet()
        {
            return RunKDaq(async (dev, comm) =>
            {
                dev.Sensors[1].Class = "Voltage";
                dev.PressureUnit = "bar";
                var v = await comm.ReadChanVRanges(1);
                // Each voltage range r comes back as a span from -r to r.
                Assert.Equal(dev.Sensors[1].VRanges, v.Spans.Select(r => r.Max));
                Assert.Equal(dev.Sensors[1].VRanges.Select(r => -r), v.Spans.Select(r => r.Min));
                // Active range 2 makes VRanges[2] the channel's full scale.
                await comm.SetChanActiveVRange(1, 2);
                Assert.Equal(2, (await comm.ReadChanActiveVRange(1)).Num);
                Assert.Equal(dev.Sensors[1].VRanges[2], await comm.ReadFS(1));
                // A voltage channel has no pressure ranges, so asking for them gets an error
                // reply.
                await Assert.ThrowsAsync<DeviceResultException>(() => comm.ReadSensorPRanges(1));

                var p = await comm.ReadSensorPRanges(0);
                // PRanges are in psi; with the device unit set to bar the spans come back in bar,
                // compared within 1e-5.
                Assert.Equal(dev.Sensors[0].PRanges.Select(Bar), p.Spans.Select(r => r.Max), new Close());
                // Spans are numbered 0, 1, 2 and so on, in order.
                Assert.Equal(Enumerable.Range(0, p.Spans.Count), p.Spans.Select(r => r.Num));
                await comm.SetSensorActivePRange(0, 1);
                Assert.Equal(1, (await comm.ReadSensorActivePRange(0)).Num);
                // The third argument, 9, is the number of decimal places compared.
                Assert.Equal(Bar(dev.Sensors[0].PRanges[1]), await comm.ReadFS(0), 9);
            });
        }

        [Fact]
        public Task OutputsFollowTheAppliedPressureOrVoltage()
        {
            return RunKDaq(async (dev, comm) =>
            {
                dev.PressureUnit = "bar";
                dev.Sensors[1].Class = "Voltage";
                dev.Sensors[3] = null;
                dev.Channels[0].Applied = 30;
                dev.Channels[1].Applied = 4.5;
                dev.Channels[2].Applied = 12;
                // Pressure channels give Applied converted from psi to bar, the voltage channel
                // gives its 4.5 unchanged, and the empty slot gives NaN.
                Assert.Equal(Bar(30), await comm.ReadOutput(0), 5);
                var all = await comm.ReadOutputAllChannels(4);
                Assert.Equal(new[] { Bar(30), 4.5, Bar(12) }, all.Take(3), new Close());
                Assert.True(double.IsNaN(all[3]));
            });
        }

        [Fact]
        public Task SensorOffsetsAndSlopesAreSetAndReadBack()
        {
            return RunKDaq(async (dev, comm) =>
            {
                dev.Channels[2].Applied = 10;
                await comm.SetSensorOffset(2, 1.5);
                await comm.SetSensorSlope(2, 2);
                // Only channel 2 changes; the others keep offset 0 and slope 1.
                Assert.Equal(new[] { 0, 0, 1.5, 0 }, await comm.ReadSensorOffsetAll(4));
                Assert.Equal(new[] { 1, 1, 2.0, 1 }, await comm.ReadSensorSlopeAll(4));
                // The output is Applied × slope + offset: 10 × 2 + 1.5 = 21.5.
                Assert.Equal(10 * 2 + 1.5, await comm.ReadOutput(2), 5);
            });
        }

        [Fact]
        public Task KipsLineAndPistonMotorsMoveAndMoveTheHallBlock()
        {
            return Run<SimulatedKips, KipsComm>(new SimulatedKips(2), s => new EthernetKipsComm(s, 1), async (dev, comm) =>
            {
                // Each move returns the position reached, and the status read matches it.
                Assert.Equal(LineMotorPosition.Purge, await comm.MoveLineMotor(LineMotorPosition.Purge));
                Assert.Equal(LineMotorPosition.Purge, await comm.GetLineMotorStatus());
                Assert.Equal(PistonMotorPosition.Purge, await comm.MovePistonMotor(PistonMotorPosition.Purge));
                Assert.Equal(PistonMotorPosition.Purge, await comm.GetPistonMotorStatus());
                // The hall block reads Pressure with the piston at Purge, and Vacuum once the
                // piston moves to Measure.
                Assert.Equal(BlockPosition.Pressure, await comm.GetHallBlockPosition());
                await comm.MovePistonMotor(PistonMotorPosition.Measure);
                Assert.Equal(BlockPosition.Vacuum, await comm.GetHallBlockPosition());

                await comm.SetLineMotor(false);
                Assert.False(await comm.GetLineMotor());
            });
        }

        /// <summary>
        /// Equals allows 1e-5; GetHashCode is 0 for every value, so Equals alone decides.
        /// </summary>
        class Close : System.Collections.Generic.IEqualityComparer<double>
        {
            public bool Equals(double x, double y) => Math.Abs(x - y) < 1e-5;
            public int GetHashCode(double x) => 0;
        }
    }
}
