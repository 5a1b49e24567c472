/*
 * Runs the device model classes against simulated devices over TCP on loopback. It checks what
 * initialization reads (identity, modules, sensors, full scales, sampling rates) and that values
 * set on a model reach the simulated device. Run puts one device into a Simulator and hands the
 * test an unconnected TcpLineStream to that device's TCP port. When the test's task ends, Run
 * disposes the stream and then the simulator. Values set on the simulated device before Run are
 * what the model must read back, and changes made inside the test alter the device while it is
 * being served.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.Daq;
using Ixbelio.DeviceSimulator;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using Xunit;

namespace Ixbelio.Tests.Daq
{
    public class DeviceModelTests
    {
        /// <summary>Starts the simulated device on 127.0.0.1 and hands the test a (not yet connected) TCP stream to it.</summary>
        static async Task Run<TDevice>(TDevice device, Func<TDevice, IPLineStream, Task> test) where TDevice : SimulatedDevice
        {
            // The simulator outlives the awaited test body, so the device keeps answering for the
            // whole test.
            using (var sim = new Simulator())
            {
                sim.Add(device);
                sim.Start();
                using (var stream = new TcpLineStream(IPAddress.Loopback, device.TcpPort, "\r"))
                    await test(device, stream);
            }
        }

        [Fact]
        public Task ScannerReadsItsModulesSensorsAndFullScales()
        {
            var sim = new SimulatedScanner(2) { TypeCode = "S3" };
            // The first range entry of module 0 is 50, which later shows up as a 50 psi absolute
            // full scale.
            sim.Modules[0].Ranges[0] = (50, -20, 60);
            // The absent module must still be listed, with IsPresent false.
            sim.Modules[1].Present = false;
            return Run(sim, async (dev, stream) =>
            {
                var scanner = new Scanner(new EthernetScannerComm(stream, 1));
                await scanner.InitalizeAsync();

                Assert.Equal(dev.SerialNumber, scanner.SerialNumber);
                Assert.Equal(dev.PartNumber, scanner.PartNumber);
                Assert.Equal(new[] { true, false }, scanner.Modules.Select(m => m.IsPresent));
                Assert.Equal(dev.Modules[0].SerialNumber, scanner.Modules[0].SerialNumber);
                Assert.Equal(16, scanner.NumChannels);
                // Sensor 5 of module 0 takes the module's range of 50, in psi absolute.
                Assert.Equal(new Pressure(50, PressureUnit.Psi, PressureType.Absolute), scanner.Modules[0].Sensors[5].FullScale);
                Assert.Equal(PressureUnit.Psi, scanner.PressureUnit);
                Assert.True(scanner.HasHeater);
            });
        }

        [Fact]
        public Task CheckingEveryChannelOfAModuleChecksTheModule()
        {
            return Run(new SimulatedScanner(1), async (dev, stream) =>
            {
                var scanner = new Scanner(new EthernetScannerComm(stream, 1));
                await scanner.InitalizeAsync();
                // Builds the view model from the module read during initialization.
                var module = await ScannerModuleViewModel.Create(scanner.Modules[0]);

                foreach (var sensor in module.SensorsUT)
                    sensor.IsChecked = true;
                // Checking every sensor one by one must also set the module's own check state.
                Assert.True(module.IsChecked);
            });
        }

        [Fact]
        public Task AModuleRangeChosenAfterAFailedFullScaleRefreshReachesTheScanner()
        {
            var sim = new SimulatedScanner(1);
            // A second range entry, so that RangeNum 1 names a range the module has.
            sim.Modules[0].Ranges.Add((30, -20, 60));
            return Run(sim, async (dev, stream) =>
            {
                var scanner = new Scanner(new EthernetScannerComm(stream, 1));
                await scanner.InitalizeAsync();
                // With the module absent, SetPressureUnitAsync must fail while it refreshes full
                // scales.
                dev.Modules[0].Present = false; // the module stops answering during the refresh
                await Assert.ThrowsAnyAsync<Exception>(() => scanner.SetPressureUnitAsync(PressureUnit.Psi));
                dev.Modules[0].Present = true;

                // The setter returns no task, so the test polls the device: up to 50 checks 100 ms
                // apart, about 5 s in all.
                scanner.Modules[0].RangeNum = 1;
                for (int i = 0; i < 50 && dev.Modules[0].Range != 1; i++)
                    await Task.Delay(100);
                Assert.Equal(1, dev.Modules[0].Range);
            });
        }

        [Fact]
        public Task KDaqReadsItsSensorsAndTheirRanges()
        {
            var sim = new SimulatedKDaq(4);
            // Sensor 1 is a voltage sensor, slot 2 is empty, and sensor 3 uses ActivePRange 1.
            sim.Sensors[1].Class = "Voltage";
            sim.Sensors[2] = null;
            sim.Sensors[3].ActivePRange = 1;
            return Run(sim, async (dev, stream) =>
            {
                var daq = new KDaq(new EthernetKDaqComm(stream, 1));
                await daq.InitalizeAsync();
                await daq.InitializeSensors();

                Assert.Equal(4, daq.MaxChannels);
                Assert.Equal(3, daq.NumChannels);
                // The empty slot is skipped: there are three sensors, but they keep channel
                // numbers 0, 1 and 3, so daq.Sensors[2] is the one in slot 3.
                Assert.Equal(new[] { 0, 1, 3 }, daq.Sensors.Select(s => s.ChannelNumber));
                Assert.Equal(dev.Sensors[0].SerialNumber, daq.Sensors[0].SerialNumber);
                Assert.Equal(SensorClass.Voltage, daq.Sensors[1].Class);
                // The voltage sensor's last range tops out at 10 V.
                Assert.Equal(new Voltage(10, VoltageUnit.Volt), daq.Sensors[1].Ranges.Last().Max);
                Assert.Equal(new Pressure(5, PressureUnit.Psi, PressureType.Absolute), daq.Sensors[2].Range.Max);
                // The model's rate is the simulator's rate list taken at its current index.
                Assert.Equal(dev.SamplingRates_kHz[dev.SamplingRateIndex], daq.SampleRate_kHz);
            });
        }

        [Fact]
        public Task KipsFindsItsMotorsAndHallSensor()
        {
            return Run(new SimulatedKips(2), async (dev, stream) =>
            {
                var kips = new Kips(new EthernetKipsComm(stream, 1));
                await kips.InitalizeAsync();

                Assert.Equal(dev.SerialNumber, kips.SerialNumber);
                Assert.True(kips.HasHallSensor);
                Assert.True(kips.HasPurge);
                Assert.True(kips.HasLineMotor);
            });
        }

        [Fact]
        public Task TransducerReadsItsFullScaleAndSampleRate()
        {
            var sim = new SimulatedTransducer { SamplingRate_kHz = 5 };
            // A single pressure range of 250 becomes a 250 psi absolute full scale.
            sim.Sensor.PRanges = new double[] { 250 };
            return Run(sim, async (dev, stream) =>
            {
                var transducer = new Transducer(new EthernetTransducerComm(stream, 1));
                await transducer.InitalizeAsync();

                Assert.Equal(dev.SerialNumber, transducer.SerialNumber);
                Assert.Equal(5, transducer.SampleRate_kHz);
                Assert.Equal(new Pressure(250, PressureUnit.Psi, PressureType.Absolute), transducer.Sensor.FullScale);
            });
        }

        [Fact]
        public Task TheTransducerHoldsTheSampleRateTheModelShows()
        {
            return Run(new SimulatedTransducer(), async (dev, stream) =>
            {
                var transducer = new Transducer(new EthernetTransducerComm(stream, 1));
                await transducer.InitalizeAsync();
                transducer.SampleRate_kHz = 1.26f;
                // Polls until the device's rate moves off 1, for up to about 5 s.
                for (int i = 0; i < 50 && dev.SamplingRate_kHz == 1; i++)
                    await Task.Delay(100);

                // A request for 1.26 ends up as 1.3 in the model, and the device must hold that
                // same value to 5 decimal places.
                Assert.Equal(1.3f, transducer.SampleRate_kHz);
                Assert.Equal(transducer.SampleRate_kHz, dev.SamplingRate_kHz, 5);
            });
        }

        [Fact]
        public Task UnlockingModbusTurnsTheScannersLockOff()
        {
            // The simulated scanner starts with its Modbus lock on.
            return Run(new SimulatedScanner { ModbusLocked = true }, async (dev, stream) =>
            {
                var scanner = new Scanner(new EthernetScannerComm(stream, 1));
                await scanner.InitalizeAsync();
                Assert.True(scanner.IsModbusLocked);

                await scanner.UnlockModbus();
                // Read straight from the device through Comm, not from the model's flag.
                Assert.False(await scanner.Comm.ReadModbusLock());
                Assert.True(dev.ModbusStarted);
            });
        }

        [Fact]
        public Task SettingThePressureUnitReachesTheDeviceAndReloadsTheFullScale()
        {
            var sim = new SimulatedTransducer();
            // 14.50377738 psi is 1 bar, so after the switch to bar the full scale must read 1 to 6
            // decimals, which shows it was reloaded rather than kept in psi.
            sim.Sensor.PRanges = new double[] { 14.50377738 };
            return Run(sim, async (dev, stream) =>
            {
                var transducer = new Transducer(new EthernetTransducerComm(stream, 1));
                await transducer.InitalizeAsync();
                await transducer.SetPressureUnitAsync(PressureUnit.Bar);

                Assert.Equal(PressureUnit.Bar, await transducer.Comm.ReadPressureUnit());
                Assert.Equal(PressureUnit.Bar, transducer.Sensor.FullScale.Unit);
                Assert.Equal(1, transducer.Sensor.FullScale.Value, 6);
            });
        }
    }
}
