/*
 * Checks the commands shared by the device comms: identity, boot loader, units, user strings,
 * EEPROM, reset, and the error and timeout paths. Run uses DaqCommTests.Run with a simulated
 * scanner over TCP. RunUdp opens a UdpLineStream with a Mac the test chooses, as the boot-loader
 * and silence tests need. Identify checks a device's serial, part and firmware version through its
 * comm.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.DeviceSimulator;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using Xunit;

namespace Ixbelio.Tests.DevicesAsync
{
    public class DeviceCommTests
    {
        static Task Run(Func<SimulatedScanner, DeviceComm, Task> test)
        {
            return DaqCommTests.Run<SimulatedScanner, DeviceComm>(new SimulatedScanner(), s => new EthernetScannerComm(s, 1), test);
        }

        /// <summary>Starts the simulated device and runs the test over UDP, with the command prefix of the MAC given.</summary>
        static async Task RunUdp(SimulatedDevice device, PhysicalAddress mac, Func<UdpLineStream, Task> test)
        {
            using (var sim = new Simulator())
            {
                sim.Add(device);
                sim.Start();
                // The test chooses the Mac, so it can be the device's own or one the device is not
                // expected to answer.
                using (var stream = new UdpLineStream(IPAddress.Loopback, device.UdpPort, "\r") { Mac = mac })
                    await test(stream);
            }
        }

        static async Task Identify(SimulatedDevice dev, DeviceComm comm)
        {
            Assert.Equal(dev.SerialNumber, await comm.ReadSerialNum());
            Assert.Equal(dev.PartNumber, await comm.ReadPartNum());
            var version = await comm.ReadFirmwareVersion();
            Assert.Equal(dev.AppVersion, version.ToString());
            // The version's DeviceType must equal the comm's Type, so each comm is paired with its
            // own kind of simulator.
            Assert.Equal(comm.Type, version.DeviceType);
        }

        [Fact]
        public async Task ScannerKDaqKipsAndTransducerIdentifyThemselves()
        {
            // Only the scanner gets a TypeCode here; the others keep their defaults.
            await DaqCommTests.Run<SimulatedScanner, DeviceComm>(new SimulatedScanner { TypeCode = "S7" }, s => new EthernetScannerComm(s, 1), Identify);
            await DaqCommTests.Run<SimulatedKDaq, DeviceComm>(new SimulatedKDaq(), s => new EthernetKDaqComm(s, 1), Identify);
            await DaqCommTests.Run<SimulatedKips, DeviceComm>(new SimulatedKips(), s => new EthernetKipsComm(s, 1), Identify);
            await DaqCommTests.Run<SimulatedTransducer, DeviceComm>(new SimulatedTransducer(), s => new EthernetTransducerComm(s, 1), Identify);
        }

        [Fact]
        public Task BootLoaderGivesBootAndAppVersionsAndEntersUpdateMode()
        {
            // Boot = true makes the simulated scanner answer as its boot loader.
            var dev = new SimulatedScanner { Boot = true, TypeCode = "S5" };
            return RunUdp(dev, dev.Mac, async stream =>
            {
                var comm = new UdpBootComm(stream, 1, DeviceType.ScannerBoot, DeviceType.Scanner);
                var boot = await comm.ReadBootVersion();
                Assert.Equal(BootLoaderLocation.Bootloader, boot.Location);
                // Version and SubVersion are joined with a dot to compare with the device's boot
                // version string.
                Assert.Equal(dev.BootVersion, boot.Version + "." + boot.SubVersion);
                Assert.Equal(comm.Type, FirmwareVersion.DeviceTypeFromString(boot.BootType));
                var app = await comm.ReadAppVersion();
                Assert.Equal(dev.AppVersion, app.ToString());
                Assert.True(comm.IsAppSupported(app.DeviceType.Value));

                // StartUpdate is refused before EnterUpdateMode and accepted after it.
                Assert.False(await comm.StartUpdate());
                await comm.EnterUpdateMode();
                Assert.True(await comm.StartUpdate());
            });
        }

        [Fact]
        public void AVersionWithoutAppTypeParsesBackAndHasNoDeviceType()
        {
            // A version made without a device type survives ToString and FromString and keeps
            // DeviceType null.
            var version = FirmwareVersion.FromString(new FirmwareVersion(4, 0, 0).ToString());
            Assert.Equal(new FirmwareVersion(4, 0, 0), version);
            Assert.Null(version.DeviceType);
        }

        [Fact]
        public Task UnitsUserStringsAndEepromWordsAreSetAndReadBack()
        {
            return Run(async (dev, comm) =>
            {
                await comm.SetPressureUnit(PressureUnit.Bar);
                // Assert.Same shows that the read returns the PressureUnit.Bar instance itself.
                Assert.Same(PressureUnit.Bar, await comm.ReadPressureUnit());
                await comm.SetTemperatureUnit(TemperatureUnit.F);
                Assert.Equal(TemperatureUnit.F, await comm.ReadTemperatureUnit());
                // In F, the device's temperature reads as T × 9 / 5 + 32 (25 gives 77), to 6
                // decimals.
                Assert.Equal(dev.Temperature * 9 / 5 + 32, await comm.ReadOperatingTemperature(), 6);

                await comm.WriteUserString(2, "rig 4 left");
                Assert.Equal("rig 4 left", await comm.ReadUserString(2));
                await comm.WriteEEProm(0x1A2, 0xBEEF);
                Assert.Equal(0xBEEF, await comm.ReadEEProm(0x1A2));
            });
        }

        [Fact]
        public Task ResetReconnectsAndTheDeviceAnswersAgain()
        {
            return Run(async (dev, comm) =>
            {
                // The address set before Reset is read back after it, so the device answers again.
                await comm.SetAddress(0x2C);
                await comm.Reset();
                Assert.Equal(0x2C, await comm.ReadAddress());
            });
        }

        [Fact]
        public Task AnErrorReplyRaisesDeviceResultException()
        {
            return Run(async (dev, comm) =>
            {
                // With the Modbus lock on, ModbusUnlock gets an error reply.
                await comm.SetModbusLock(true);
                await Assert.ThrowsAsync<DeviceResultException>(() => comm.ModbusUnlock());
            });
        }

        [Fact]
        public Task SilenceRaisesTimeoutException()
        {
            var dev = new SimulatedScanner();
            return RunUdp(dev, PhysicalAddress.Parse("02-00-00-FF-FF-FF"), stream =>
            {
                // The 200 ms timeout keeps the test short; the test expects no reply for this Mac
                // prefix, so ReadSerialNum throws TimeoutException.
                stream.Timeout = 200;
                return Assert.ThrowsAsync<TimeoutException>(() => new EthernetScannerComm(stream, 1).ReadSerialNum());
            });
        }
    }
}
