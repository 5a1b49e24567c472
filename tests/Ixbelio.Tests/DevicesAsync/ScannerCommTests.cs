/*
 * Checks the scanner-only commands of ScannerComm against a simulated scanner over TCP. Run builds
 * the scanner with the type code and module count given and goes through DaqCommTests.Run. Each
 * test changes modules, channels or line pressure on the simulator, then checks what the comm
 * reads: missing modules, dual ranges, calibration dates, heater and bake settings, solenoids, the
 * hall block and the motor purge. Channels are numbered across modules, 16 per module, as the
 * 32-channel reads for two modules show.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Ixbelio.DeviceSimulator;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using Xunit;

namespace Ixbelio.Tests.DevicesAsync
{
    public class ScannerCommTests
    {
        static Task Run(string type, int modules, Func<SimulatedScanner, ScannerComm, Task> test)
        {
            return DaqCommTests.Run<SimulatedScanner, ScannerComm>(new SimulatedScanner(modules) { TypeCode = type }, s => new EthernetScannerComm(s, 1), test);
        }

        [Fact]
        public Task ModuleLayoutShowsAMissingModule()
        {
            return Run("S1", 3, async (dev, comm) =>
            {
                // A module marked not present reads back its serial number as "Module Missing".
                dev.Modules[1].Present = false;
                dev.Modules[2].UserStrings[0] = "wing root";
                Assert.Equal(3, await comm.ReadMaxModules());
                Assert.Equal(dev.A2DsPerModule, await comm.ReadNumA2DsPerModule());
                Assert.Equal(SimulatedScanner.ChannelsPerModule, await comm.ReadNumSensorsPerModule());
                Assert.Equal(dev.Modules[2].SerialNumber, await comm.ReadModuleSerialNum(2));
                Assert.Equal("Module Missing", await comm.ReadModuleSerialNum(1));
                // User strings are kept per module: module 2, index 0.
                Assert.Equal("wing root", await comm.ReadUserString(2, 0));
            });
        }

        [Fact]
        public Task TheActiveRangeOfADualRangeModuleSetsItsFullScale()
        {
            return Run("S1", 2, async (dev, comm) =>
            {
                // Module 1 gets a second range of 5 psi, compensated from 0 to 50, after its first
                // range of 15.
                dev.Modules[1].Ranges.Add((5, 0, 50));
                Assert.Equal(new[] { 15.0, 5 }, (await comm.ReadAllRanges(1)).Select(r => r.Value));
                Assert.Equal(Tuple.Create(0.0, 50.0), (await comm.ReadAllCompenstationTemperatures(1))[1]);
                // Choosing range 1 makes 5 psi module 1's full scale. Channel 16, the first of
                // module 1, reads 5, while channel 15 on module 0 keeps 15.
                await comm.SetCurrentRange(1, 1);
                var current = await comm.ReadCurrentRange(1);
                Assert.Equal(1, current.Item1);
                Assert.Equal(new Pressure(5, PressureUnit.Psi), current.Item2);
                Assert.Equal(new Pressure(5, PressureUnit.Psi), await comm.ReadFS(16));
                var all = await comm.ReadFSAllChannels(32);
                Assert.Equal(new[] { 15.0, 5 }, new[] { all[15].Value, all[16].Value });
                // Module 1 keeps its default Absolute type.
                Assert.Equal(PressureType.Absolute, all[16].Type);
            });
        }

        [Fact]
        public Task PressuresOfAllChannelsInTheDevicesUnit()
        {
            return Run("S1", 2, async (dev, comm) =>
            {
                // With module 1 absent, channels 16 to 31 read NaN; module 0 is made Gauge.
                dev.Modules[1].Present = false;
                dev.Modules[0].Type = "Gauge";
                for (int i = 0; i < dev.Channels.Count; i++)
                    dev.Channels[i].Applied = i * 0.75;
                var all = await comm.ReadPressureAllChannels(32);
                // Before any unit change the values equal Applied, so channel i reads i × 0.75.
                Assert.Equal(dev.Channels.Take(16).Select(c => c.Applied), all.Take(16));
                Assert.All(all.Skip(16), p => Assert.True(double.IsNaN(p)));
                await comm.SetPressureUnit(PressureUnit.Bar);
                // In bar, channel 5 reads 3.75 psi converted to bar, to 9 decimals.
                Assert.Equal(new Pressure(dev.Channels[5].Applied, PressureUnit.Psi).ConvertPressure(PressureUnit.Bar).Value, await comm.ReadPressure(5), 9);
                Assert.Equal(PressureType.Gauge, await comm.ReadPressureType(5));
                // Channel 20 lies on the missing module, so reading it gets an error reply.
                await Assert.ThrowsAsync<DeviceResultException>(() => comm.ReadPressure(20));
            });
        }

        [Fact]
        public Task OffsetsAndSlopesAreSetAndReadBack()
        {
            return Run("S1", 1, async (dev, comm) =>
            {
                dev.Channels[3].Applied = 10;
                await comm.SetOffset(3, 0.25);
                await comm.SetSlope(3, 1.5);
                var offsets = await comm.ReadOffsetAllChannels(16);
                var slopes = await comm.ReadSlopeAllChannels(16);
                // Channel 2 is left alone and keeps offset 0 and slope 1.
                Assert.Equal(new[] { 0, 0.25 }, new[] { offsets[2], offsets[3] });
                Assert.Equal(new[] { 1, 1.5 }, new[] { slopes[2], slopes[3] });
                // The reading is Applied × slope + offset: 10 × 1.5 + 0.25 = 15.25.
                Assert.Equal(10 * 1.5 + 0.25, await comm.ReadPressure(3));
            });
        }

        [Fact]
        public Task CalibrationDatesAreWrittenAndReadBack()
        {
            return Run("S1", 2, async (dev, comm) =>
            {
                // Module 0 has no calibration date until one is written, so this read gets an
                // error reply.
                await Assert.ThrowsAsync<DeviceResultException>(() => comm.ReadCalibrationDate(0));
                var date = new DateTime(2025, 3, 14);
                await comm.WriteCalibrationDate(0, date);
                await comm.WriteCalibrationDueDate(0, date.AddYears(1));
                Assert.Equal(date, await comm.ReadCalibrationDate(0));
                Assert.Equal(date.AddYears(1), await comm.ReadCalibrationDueDate(0));
                // Only module 0 was written, so module 1's due date is still an error.
                await Assert.ThrowsAsync<DeviceResultException>(() => comm.ReadCalibrationDueDate(1));
            });
        }

        [Fact]
        public Task HeaterAndBakeSettingsAndTheBakeCountdown()
        {
            return Run("S3", 1, async (dev, comm) =>
            {
                await comm.SetThermostatTemperature(45);
                await comm.SetThermostatRefChannel(7);
                await comm.SetBakeTemperature(70);
                await comm.SetBakeTime(20);
                // The four settings are written, then read back in order: 45, 7, 70, 20.
                Assert.Equal(new[] { 45, 7, 70, 20 }, new[] { await comm.ReadThermostatTemperature(), await comm.ReadThermostatRefChannel(),
                    await comm.ReadBakeTemperature(), await comm.ReadBakeTime() });
                Assert.Equal(dev.Temperature, await comm.ReadReferenceTemperature());
                // Bake status is -1 with no bake running, and the bake time of 20 just after
                // StartBake.
                Assert.Equal(-1, await comm.ReadBakeStatus());
                await comm.StartBake();
                Assert.Equal(20, await comm.ReadBakeStatus());
                await comm.StopBake();
                Assert.Equal(-1, await comm.ReadBakeStatus());
            });
        }

        [Fact]
        public Task SolenoidsRefuseToMoveWhileTheLinePressureIsAboveItsLimit()
        {
            return Run("SB", 1, async (dev, comm) =>
            {
                await comm.WriteMaxLinePressure(8);
                await comm.WriteMaxLinePressureEnclosure(20);
                // The limit is 8 for the line and 20 for the enclosure.
                Assert.Equal(new[] { 8f, 20 }, new[] { await comm.ReadMaxLinePressure(), await comm.ReadMaxLinePressureEnclosure() });
                // CronaMode is accepted before the line pressure is raised.
                Assert.True(await comm.SetSolenoidPurgePosition(SolenoidPurgePosition.CronaMode));
                dev.LinePressure = 12;
                Assert.Equal(12, await comm.ReadLinePressure());
                // At 12, above the line limit of 8, FullPurge is refused and the position stays
                // CronaMode.
                Assert.False(await comm.SetSolenoidPurgePosition(SolenoidPurgePosition.FullPurge));
                Assert.Equal(SolenoidPurgePosition.CronaMode, await comm.GetSolenoidPurgePosition());
                // EnclosurePurge is accepted at 12, which is under the enclosure limit of 20.
                Assert.True(await comm.SetSolenoidPurgePosition(SolenoidPurgePosition.EnclosurePurge));
                Assert.Equal(0, await comm.TareLinePressure());
                // After the tare reads 0, FullPurge is accepted.
                Assert.True(await comm.SetSolenoidPurgePosition(SolenoidPurgePosition.FullPurge));
                Assert.Equal(SolenoidPurgePosition.FullPurge, await comm.GetSolenoidPurgePosition());
            });
        }

        [Fact]
        public Task TheSlidePressureMovesTheHallBlockTheWayTheSolenoidsOpen()
        {
            return Run("SB", 1, async (dev, comm) =>
            {
                await comm.WriteSolenoidSlidePressure(40);
                Assert.Equal(40, await comm.ReadSolenoidSlidePressure());
                Assert.True(await comm.SetSolenoidPurgePosition(SolenoidPurgePosition.FullPurge));
                // In FullPurge the block stays at Vacuum until the line pressure reaches the slide
                // pressure of 40, then moves to Pressure.
                Assert.Equal(BlockPosition.Vacuum, await comm.GetHallBlockPosition());
                dev.LinePressure = 40;
                Assert.Equal(BlockPosition.Pressure, await comm.GetHallBlockPosition());
                dev.LinePressure = 0;
                Assert.True(await comm.SetSolenoidPurgePosition(SolenoidPurgePosition.HalfPurge));
                dev.LinePressure = 40;
                // In HalfPurge the same 40 leaves the block at Vacuum.
                Assert.Equal(BlockPosition.Vacuum, await comm.GetHallBlockPosition());
            });
        }

        [Fact]
        public Task MotorPurgeOpensAndCloses()
        {
            return Run("S3", 1, async (dev, comm) =>
            {
                // Opening puts the block at Pressure and closing puts it at Vacuum; each status
                // read matches the move's result.
                Assert.Equal(BlockPosition.Pressure, await comm.OpenMotorPurge());
                Assert.Equal(BlockPosition.Pressure, await comm.GetMotorPurgeStatus());
                Assert.Equal(BlockPosition.Vacuum, await comm.CloseMotorPurge());
                Assert.Equal(BlockPosition.Vacuum, await comm.GetMotorPurgeStatus());
            });
        }
    }
}
