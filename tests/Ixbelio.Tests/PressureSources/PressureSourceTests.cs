/*
 * Integration tests that start simulated pressure controllers, and sometimes a transducer, on
 * loopback, and drive them through the source that PressureSource.CreatePressureSource returns.
 * Run owns setup and teardown, and SetAndWait moves a source to a gauge pressure in psi or vents
 * it, then waits for it to settle. The last class points the application's settings at a temporary
 * file and checks that the options view model stores percentages there as fractions.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.Daq;
using Ixbelio.DeviceSimulator;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using Xunit;

namespace Ixbelio.Tests.PressureSources
{
    public class PressureSourceTests
    {
        /// <summary>
        /// The language is picked from the simulator's type: MS903x for SimulatedMs903x and CPC6000
        /// for anything else.
        /// </summary>
        static PressureSourceInfo Info(SimulatedPressureController controller)
        {
            return new PressureSourceInfo
            {
                Interface = InterfaceType.Ethernet, UserName = "sim", Channel = 'A', IPAddress = IPAddress.Loopback, Port = controller.TcpPort,
                Language = controller is SimulatedMs903x ? PressureSourceLanguage.MS903x : PressureSourceLanguage.CPC6000,
            };
        }

        /// <summary>
        /// Starts the controller (and a device it drives) on 127.0.0.1 and runs the test on the source that
        /// PressureSource.CreatePressureSource makes for it, in a culture that writes decimal commas.
        /// </summary>
        static async Task Run(SimulatedPressureController controller, Func<PressureSource, Task> test, SimulatedDevice device = null)
        {
            // The culture is process-wide state, so it is saved here and restored in the finally
            // block even when the test fails.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var sim = new Simulator())
                {
                    sim.Controllers.Add(controller);
                    if (device != null)
                        controller.Channels.AddRange(sim.Add(device).Channels);
                    sim.Start();
                    // The source is disposed before the simulator that serves it.
                    using (var source = await PressureSource.CreatePressureSource(Info(controller)))
                        await test(source);
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        static async Task SetAndWait(PressureSource source, double psi)
        {
            // NaN stands for venting, not for a pressure.
            if (double.IsNaN(psi))
                await source.Vent();
            else
                await source.SetPressure(new Pressure(psi, PressureUnit.Psi, PressureType.Gauge));
            // Polls every 50 ms with no upper bound, until CheckStable reports true.
            while (await source.CheckStable() != true)
                await Task.Delay(50);
        }

        /// <summary>
        /// Converting to psi lets the assertions ignore whichever unit the controller reports in.
        /// </summary>
        static double Psi(Pressure p) => p.ConvertPressure(PressureUnit.Psi).Value;

        [Fact]
        public Task Cpc6000ControlsInItsUnitAndPressureType()
        {
            // Unit 1 reads back as bar. The simulated barometer is set in psi, as the last
            // assertion reads it.
            var cpc = new SimulatedCpc6000 { Unit = 1, Barometer = 14.2 };
            return Run(cpc, async source =>
            {
                Assert.IsType<CPC600PressureSource>(source);
                Assert.Contains(cpc.SerialNumber, await source.GetIdentity());
                Assert.Equal("bar", (await source.ReadUnit()).Name);
                // A single range is expected, equal to 100 psi.
                Assert.Equal(100, Psi((await source.ReadPressureRange()).Single()), 6);
                Assert.Equal(PressureType.Absolute, await source.ReadPressureType());
                await source.SetPressureType(PressureType.Gauge);
                Assert.Equal(PressureType.Gauge, await source.ReadPressureType());
                await SetAndWait(source, 30);
                Assert.Equal(30, Psi(await source.ReadPressure()), 6);
                await SetAndWait(source, double.NaN);
                Assert.Equal(0, Psi(await source.ReadPressure()), 6);
                Assert.Equal(14.2, Psi(await source.ReadBarometer()), 6);
            });
        }

        [Fact]
        public Task Ms903xOfAGaugeRangeControlsInItsUnit()
        {
            // GaugeOnly leads to CanAbsolute being false, and a request for absolute then throws.
            var ms = new SimulatedMs903x { GaugeOnly = true, Gauge = true, Unit = 2 };
            return Run(ms, async source =>
            {
                Assert.IsType<MS903xPressureSource>(source);
                Assert.Contains(ms.SerialNumber, await source.GetIdentity());
                Assert.False(source.CanAbsolute);
                await Assert.ThrowsAsync<NotSupportedException>(() => source.SetPressureType(PressureType.Absolute));
                Assert.Equal(PressureType.Gauge, await source.ReadPressureType());
                Assert.Equal(100, Psi((await source.ReadPressureRange()).Single()), 6);
                await SetAndWait(source, 30);
                Assert.Equal(30, Psi(await source.ReadPressure()), 6);
                await SetAndWait(source, double.NaN);
                Assert.Equal(0, Psi(await source.ReadPressure()), 6);
            });
        }

        [Fact]
        public Task SetPressureReachesALinkedDevicesReading()
        {
            var transducer = new SimulatedTransducer();
            // A slope of 1.1 turns the controller's 40 psi into 44 on the transducer's reading.
            transducer.Channels[0].Slope = 1.1;
            return Run(new SimulatedCpc6000 { Gauge = true }, async source =>
            {
                await SetAndWait(source, 40);
                using (var stream = new TcpLineStream(IPAddress.Loopback, transducer.TcpPort, "\r"))
                {
                    await stream.ConnectAsync();
                    Assert.Equal(44, await new EthernetTransducerComm(stream, 1).ReadPressure(), 6);
                }
            }, transducer);
        }

        [Fact]
        public Task ChoosingAControllerReadsItsBarometer()
        {
            var cpc = new SimulatedCpc6000 { Barometer = 14.2 };
            return Run(cpc, async source =>
            {
                // The view model type is looked up by name and created with its non-public
                // constructor allowed.
                var vm = Activator.CreateInstance(typeof(PressureSource).Assembly.GetType("Ixbelio.Daq.ViewModel.ReadBarometerViewModel"), true);
                vm.GetType().GetProperty("Source").SetValue(vm, Info(cpc));
                var value = vm.GetType().GetProperty("BaroPressureValue");
                // Waits up to 100 × 50 ms, 5 s, for the value to leave 0.
                for (int i = 0; i < 100 && (double)value.GetValue(vm) == 0; i++)
                    await Task.Delay(50);
                Assert.Equal(14.2, (double)value.GetValue(vm), 9);
            });
        }
    }

    /// <summary>
    /// Tests in the same xUnit collection do not run in parallel, which keeps the shared settings
    /// object from changing under another test.
    /// </summary>
    [Collection("Settings")]
    public class CalOptionsTests
    {
        [Fact]
        public void OkSavesTheOptionsInPercentToTheSettingsFile()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // The settings singleton is reached by reflection, and its file is redirected to a
            // unique temporary path.
            var settings = typeof(UserOptions).Assembly.GetType("Ixbelio.Daq.Properties.Settings").GetProperty("Default").GetValue(null);
            settings.GetType().GetProperty("settingsFile").SetValue(settings, file);
            try
            {
                var vm = new CalOptionsViewModel { CloseView = () => { }, FlagFailed = true, FailTolerance = 0 };
                // OK is disabled while failures are flagged with a tolerance of 0.
                Assert.False(vm.OKCommand.CanExecute(null));
                vm.FailTolerance = 2;
                vm.OKCommand.Execute(null);
                // A change after OK must not reach the file: Load is expected to read 0.02, from
                // the 2 percent saved, not 5.
                vm.FailTolerance = 5;
                UserOptions.Load(file);
                Assert.Equal(0.02, UserOptions.CalFailTolerance);
                Assert.True(UserOptions.CalFlagFailed);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
