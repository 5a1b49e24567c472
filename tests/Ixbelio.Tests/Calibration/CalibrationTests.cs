/*
 * Runs calibrations end to end against simulated devices reached over loopback TCP. Run starts the
 * simulator with a pressure controller wired to every simulated channel, connects and initialises
 * the device models, and hands them to a test body along with the controller's PressureSource.
 * PreCal and Cal replay the step order of a range calibration, setting the controller and waiting
 * for stability before each round of reads; CalibrationReportTests reuses Run, PreCal and Cal. The
 * constructor plants known offset and slope errors, which the tests expect to see read, corrected
 * and reverted. One test checks CalibrationData's limits with no device at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.Daq;
using Ixbelio.Daq.ViewModel;
using Ixbelio.DeviceSimulator;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using Xunit;

namespace Ixbelio.Tests.Calibration
{
    [Collection("Settings")]
    public class CalibrationTests
    {
        // Simulated devices with offset and slope errors: a 100 psi gauge transducer, a scanner with one 100 psi gauge
        // module (per-channel errors), and a KDAQ (a 15 psi pressure and a voltage channel).
        readonly SimulatedTransducer _transducer = new SimulatedTransducer();
        /// <summary>
        /// One module, whose 16 channels get the errors set below.
        /// </summary>
        readonly SimulatedScanner _scanner = new SimulatedScanner(1) { TypeCode = "S1" };
        readonly SimulatedKDaq _daq = new SimulatedKDaq(2);
        /// <summary>
        /// Ascending gauge setpoints. The last, 100 psi, is the range's full scale, and the first,
        /// 0, is where Cal calibrates the offset.
        /// </summary>
        readonly List<Pressure> _pressures = new[] { 0.0, 50, 100 }.Select(p => new Pressure(p, PressureUnit.Psi, PressureType.Gauge)).ToList();

        public CalibrationTests()
        {
            // A 100 psi gauge transducer, so setup puts it in the same group as the 100 psi gauge
            // module.
            _transducer.Sensor.PRanges = new double[] { 100 };
            _transducer.Sensor.PressureType = "Gauge";
            // A reading is pressure × slope + offset, so at 100 psi this channel reads 102.5
            // before calibration.
            _transducer.Channels[0].Offset = 0.5;
            _transducer.Channels[0].Slope = 1.02;
            _scanner.Modules[0].Ranges[0] = (100, -20, 60);
            _scanner.Modules[0].Type = "Gauge";
            for (int k = 0; k < _scanner.Channels.Count; k++)
            {
                // Channel k gets offset −0.3 + 0.01k and slope 0.98 + 0.001k. Every channel is
                // therefore distinct, and channel 15 has slope 0.995, the value the revert check
                // expects.
                _scanner.Channels[k].Offset = -0.3 + 0.01 * k;
                _scanner.Channels[k].Slope = 0.98 + 0.001 * k;
            }
            // The second sensor becomes a voltage channel, which setup places in a group of its
            // own that cannot be calibrated.
            _daq.Sensors[1].Class = "Voltage";
            _daq.Channels[0].Offset = 0.2;
            _daq.Channels[0].Slope = 1.01;
        }

        /// <summary>
        /// Starts the devices and a gauge CPC6000 driving them on 127.0.0.1, and runs the test on their initialised models
        /// and the controller's PressureSource.
        /// </summary>
        internal async Task Run(Func<Transducer, Scanner, KDaq, PressureSource, Task> test)
        {
            // A gauge controller; the absolute tests switch it with SetPressureType.
            var cpc = new SimulatedCpc6000 { Gauge = true };
            using (var sim = new Simulator())
            {
                sim.Controllers.Add(cpc);
                // Every simulated channel of the three devices is driven by the controller, so
                // each one reads the pressure the controller is set to. sim.Add returns the added
                // device.
                cpc.Channels.AddRange(sim.Add(_transducer).Channels.Concat(sim.Add(_scanner).Channels).Concat(sim.Add(_daq).Channels));
                sim.Start();
                // The program reaches the simulated controller as an Ethernet source on loopback,
                // at the port the controller opened, on channel A.
                var info = new PressureSourceInfo { Interface = InterfaceType.Ethernet, Language = PressureSourceLanguage.CPC6000, Channel = 'A', IPAddress = IPAddress.Loopback, Port = cpc.TcpPort };
                // One carriage-return line stream per device port. The using blocks close them and
                // the source when the test body finishes or throws, before the simulator is
                // disposed.
                using (var ts = new TcpLineStream(IPAddress.Loopback, _transducer.TcpPort, "\r"))
                using (var ss = new TcpLineStream(IPAddress.Loopback, _scanner.TcpPort, "\r"))
                using (var ds = new TcpLineStream(IPAddress.Loopback, _daq.TcpPort, "\r"))
                using (var source = await PressureSource.CreatePressureSource(info))
                {
                    var transducer = new Transducer(new EthernetTransducerComm(ts, 1));
                    var scanner = new Scanner(new EthernetScannerComm(ss, 1));
                    var daq = new KDaq(new EthernetKDaqComm(ds, 1));
                    // Each model is initialised in turn; the DAQ's sensors need a separate
                    // InitializeSensors call after the DAQ itself.
                    await transducer.InitalizeAsync();
                    await scanner.InitalizeAsync();
                    await daq.InitalizeAsync();
                    await daq.InitializeSensors();
                    foreach (var sensor in daq.Sensors)
                        sensor.IsEnabled = true; // as opening the DAQ does
                    await test(transducer, scanner, daq, source);
                }
            }
        }

        static async Task SetPressure(PressureSource source, Pressure pressure)
        {
            await source.SetPressure(pressure);
            // Polls every 20 ms until CheckStable returns true. Null or false keeps it waiting,
            // and there is no time limit.
            while (await source.CheckStable() != true)
                await Task.Delay(20);
        }

        // PreCal and Cal as RangeCalibrationViewModel runs them, setting the controller itself (its windows do not run here)
        internal static async Task PreCal(RangeCalibrationViewModel range, PressureSource source)
        {
            // Setpoint by setpoint: the controller moves once per pressure, and every device then
            // records its before reading at that index.
            for (int i = 0; i < range.Pressures.Count; i++)
            {
                await SetPressure(source, range.Pressures[i]);
                foreach (var devCal in range.DeviceCals)
                    await devCal.ReadPressureBeforeAsync(range.Pressures[i], i);
            }
        }

        internal static async Task Cal(RangeCalibrationViewModel range, PressureSource source)
        {
            // Slopes are programmed first, for every device. The offset step then runs with the
            // controller at the first pressure, which is 0 in these tests. The after readings
            // repeat PreCal's sweep.
            foreach (var devCal in range.DeviceCals)
                await devCal.CalibrateSlopeAsync();
            await SetPressure(source, range.Pressures[0]);
            foreach (var devCal in range.DeviceCals)
                await devCal.CalibrateOffsetAsync();
            for (int i = 0; i < range.Pressures.Count; i++)
            {
                await SetPressure(source, range.Pressures[i]);
                foreach (var devCal in range.DeviceCals)
                    await devCal.ReadPressureAfterAsync(range.Pressures[i], i);
            }
        }

        /// <summary>
        /// The channels the first test calibrates; the DAQ's channels are not part of that
        /// calibration.
        /// </summary>
        IEnumerable<SimulatedChannel> CalibratedChannels => _scanner.Channels.Concat(_transducer.Channels);

        [Fact]
        public Task CalibrationProgramsTheDevicesToReadTheControllersPressure()
        {
            return Run(async (transducer, scanner, daq, source) =>
            {
                // Tight reading and offset tolerances make the uncalibrated transducer fail, and a
                // loose gain tolerance keeps any corrected gain from failing.
                UserOptions.CalFailTolerance = UserOptions.CalOffsetFailTolerance = 0.01;
                UserOptions.CalGainFailTolerance = 0.1;
                var cals = new List<CalTreeViewModel> { new TransducerCalTreeViewModel(transducer, null) };
                // The first module node's children, giving one cal per scanner sensor.
                cals.AddRange(new ScannerCalTreeViewModel(scanner, scanner.Modules, null).Children[0].Children.Cast<CalTreeViewModel>());
                // Creating the range switches both devices into program mode before any reading is
                // taken.
                var range = await RangeCalibrationViewModel.Create(_pressures[2], cals, source, _pressures);
                Assert.Equal(new[] { "Program", "Program" }, new[] { _transducer.Mode, _scanner.Mode });
                var datas = range.DeviceCals.SelectMany(d => d.Datas).ToList();
                // Maps each data row to the simulated channel behind it: a scanner sensor's
                // channel number picks the channel, and anything else maps to the transducer's
                // only channel.
                var channels = datas.Select(d => d.Device is ScannerSensor s ? _scanner.Channels[s.ChannelNumber] : _transducer.Channels[0]).ToList();

                await PreCal(range, source);
                // Before readings follow each channel's error: scanner channel 0 at 50 psi reads
                // 50 × 0.98 − 0.3 = 48.7.
                for (int j = 0; j < datas.Count; j++)
                    Assert.Equal(_pressures.Select(p => p.Value * channels[j].Slope + channels[j].Offset), datas[j].ValuesBefore.Select(v => v.Value.Value), new Tolerance(1e-6));
                // The error is relative to the 100 psi full scale: (102.5 − 100) / 100 = 0.025.
                // That is above the 0.01 tolerance, so the transducer's cal fails.
                Assert.Equal(0.025, datas[0].ValuesBefore[2].Error.Value, 6);
                Assert.False(range.DeviceCals[0].Pass);

                await Cal(range, source);
                // Every calibrated channel ends with slope 1 and offset 0 to six decimals, so the
                // after readings equal the setpoints.
                Assert.All(CalibratedChannels, c => Assert.Equal((1.0, 0.0), (Math.Round(c.Slope, 6), Math.Round(c.Offset, 6))));
                Assert.All(datas, d => Assert.Equal(_pressures.Select(p => p.Value), d.ValuesAfter.Select(v => v.Value.Value), new Tolerance(1e-6)));
                Assert.DoesNotContain(datas, d => d.ValuesAfter.Any(v => v.Fail) || d.GainAfter.Fail || d.OffsetAfter.Fail);

                // Cancel reverts the coefficients; closing returns the devices to normal mode
                foreach (var devCal in range.DeviceCals)
                    await devCal.RevertAsync();
                // Revert puts back the planted errors, such as channel 15's slope of 0.995 and the
                // transducer's offset of 0.5, and clears every after reading.
                Assert.Equal(0.98 + 0.015, _scanner.Channels[15].Slope, 6);
                Assert.Equal(0.5, _transducer.Channels[0].Offset, 6);
                Assert.DoesNotContain(datas, d => d.ValuesAfter.Any(v => v.HasValue));
                // The devices return to normal mode asynchronously, so the test polls the
                // scanner's mode every 50 ms, at most 100 times (5 s).
                range.CloseCommand.Execute(null);
                for (int i = 0; i < 100 && _scanner.Mode != "Normal"; i++)
                    await Task.Delay(50);
                Assert.Equal(new[] { "Normal", "Normal" }, new[] { _transducer.Mode, _scanner.Mode });
            });
        }

        [Fact]
        public Task ADaqCalibrationClearsItsDirtyReadingsAndReturnsTheDaqToNormalModeOnClose()
        {
            return Run(async (transducer, scanner, daq, source) =>
            {
                // Points the pressure source list at a new, unique file name in the temp folder
                // for this run.
                PressureSourcesInfo.LoadInfos(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"));
                // Setup is built from the DAQ alone; its first setup is the group the range below
                // calibrates, up to 15 psi absolute.
                var setup = new MultiCalibrationSetupViewModel(new CommDevice[] { daq }).CalSetups[0];
                var pressures = new[] { 0.0, 7.5, 15 }.Select(p => new Pressure(p, PressureUnit.Psi, PressureType.Absolute)).ToList();
                // The controller starts as gauge, so it is switched to absolute before the
                // absolute setpoints are sent.
                await source.SetPressureType(PressureType.Absolute);
                var range = await RangeCalibrationViewModel.Create(pressures[2], setup.GetCheckedDeviceCals(), source, pressures);
                Assert.Equal("Program", _daq.Mode);

                await PreCal(range, source);
                // Before readings mark the setup dirty; clearing its single device's flag clears
                // the setup's flag too.
                Assert.True(setup.Dirty);
                setup.Devices.Single().ClearDirty();
                Assert.False(setup.Dirty);

                range.CloseCommand.Execute(null);
                // Same bounded poll as the scanner's: up to 100 × 50 ms.
                for (int i = 0; i < 100 && _daq.Mode != "Normal"; i++)
                    await Task.Delay(50);
                Assert.Equal("Normal", _daq.Mode);
            });
        }

        [Fact]
        public void ValuesFailOutsideTheirLimitsInclusiveAndAClearedValueDoesNotFail()
        {
            // Two values per row, with no device or calibration; a new row is not dirty.
            var data = new CalibrationData(null, null, DateTime.Now, 2);
            Assert.False(data.Dirty);
            // Limits are inclusive: 10.1 within 9.9 to 10.1 returns true. Then 9.8 is below 9.9,
            // so it returns false, fails, and still keeps its error.
            Assert.True(data.SetValueBefore(0, 10.1, 0.001, 9.9, 10.1));
            Assert.False(data.SetValueBefore(1, 9.8, -0.002, 9.9, 10.1));
            Assert.Equal(new[] { false, true }, data.ValuesBefore.Select(v => v.Fail));
            Assert.Equal(-0.002, data.ValuesBefore[1].Error);
            Assert.True(data.Dirty);
            // A gain of 1.2 is above the 1.1 limit, so the call returns false and the gain fails.
            Assert.False(data.SetGainAfter(1.2, 0.9, 1.1));
            Assert.True(data.GainAfter.Fail);
            Assert.False(data.SetValueAfter(0, 5, 0, 6, 7));
            // A null value clears the after reading: the call returns true, and the value neither
            // fails nor has a value, even against limits of 0 to 0.
            Assert.True(data.SetValueAfter(0, null, null, 0, 0));
            Assert.False(data.ValuesAfter[0].Fail || data.ValuesAfter[0].HasValue);
        }

        [Fact]
        public Task CalDatesAreWrittenToTheDevicesOfEachGroup()
        {
            return Run(async (transducer, scanner, daq, source) =>
            {
                var module = scanner.Modules[0];
                // One group of three devices of different kinds; the window writes the same dates
                // to each of them.
                var group = new CalDateDeviceGroup(new List<CalDevice> { transducer.Sensor, module, daq.Sensors[0] }, "100 psi", true);
                var closed = new TaskCompletionSource<bool>();
                var vm = new DeviceCalDateViewModel(new[] { group }, "Devices", "") { CloseView = () => closed.SetResult(true) };
                vm.CalDates[0].CalDate = new DateTime(2024, 5, 6);
                vm.CalDates[0].CalDueDate = new DateTime(2025, 5, 6);
                // OK writes the dates and then calls CloseView, which completes the task awaited
                // next.
                vm.OKCommand.Execute(null);
                await closed.Task;

                // The simulated transducer and DAQ store the dates as DateTime, while the module
                // stores them as text, so each is checked the way its simulator keeps it.
                Assert.Equal(new DateTime(2024, 5, 6), _transducer.Sensor.Dates["CA"]);
                Assert.Equal(new DateTime(2025, 5, 6), _daq.Sensors[0].Dates["DU"]);
                Assert.Equal(new[] { "2024-05-06", "2025-05-06" }, new[] { _scanner.Modules[0].Dates["CA"], _scanner.Modules[0].Dates["DU"] });
                // Reading back through the module's model returns the cal date, and both models
                // flag that their cal date changed.
                Assert.Equal(new DateTime(2024, 5, 6), await module.ReadCalibrationDate());
                Assert.True(module.CalDateChanged && transducer.Sensor.CalDateChanged);
                Assert.Equal(new DateTime(2025, 5, 6), daq.Sensors[0].CalDueDate);
            });
        }

        [Fact]
        public Task ShowCalibrationReadsEachSensorsOffsetAndGain()
        {
            return Run(async (transducer, scanner, daq, source) =>
            {
                var vm = new MultiShowCalibrationViewModel();
                await vm.InitializeAsync(new CommDevice[] { transducer, scanner, daq });

                var datas = vm.DeviceCals.SelectMany(d => d.Datas).ToList();
                // One transducer, 16 scanner channels and the DAQ's pressure sensor; the voltage
                // sensor gives no row.
                Assert.Equal(1 + 16 + 1, datas.Count);
                // Expected in that device order: the planted offsets and slopes, read back as
                // offset and gain before.
                var expected = new[] { (0.5, 1.02) }.Concat(_scanner.Channels.Select(c => (c.Offset, c.Slope))).Concat(new[] { (0.2, 1.01) });
                Assert.Equal(expected.Select(e => (Math.Round(e.Item1, 6), Math.Round(e.Item2, 6))),
                    datas.Select(d => (Math.Round(d.OffsetBefore.Value.Value, 6), Math.Round(d.GainBefore.Value.Value, 6))));
            });
        }

        [Fact]
        public Task ShowCalibrationOfTheListedDevicesLeavesOutADaqThatWasNotOpened()
        {
            return Run(async (transducer, scanner, daq, source) =>
            {
                // A second model of the same DAQ that is never initialised, standing for a DAQ the
                // user has not opened.
                var unopened = new KDaq(new EthernetKDaqComm(new TcpLineStream(IPAddress.Loopback, _daq.TcpPort, "\r"), 1));
                var main = new MainViewModel();
                // DeviceViewModel's ctor builds WPF menus, absent in Mono: the listed view models carry only their device.
                foreach (var device in new CommDevice[] { transducer, scanner, unopened })
                {
                    // GetUninitializedObject makes the view model without running any constructor,
                    // and the Device property is set through reflection.
                    var listed = (DeviceViewModel)FormatterServices.GetUninitializedObject(typeof(TransducerViewModel));
                    typeof(DeviceViewModel).GetProperty("Device").SetValue(listed, device);
                    main.Ungrouped.Add(listed);
                }
                var vm = new MultiShowCalibrationViewModel();
                // ListedDevices is private, so it is invoked by reflection, and its list goes to
                // the show calibration view model.
                await vm.InitializeAsync((List<CommDevice>)typeof(MainViewModel).GetMethod("ListedDevices", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, null));

                var datas = vm.DeviceCals.SelectMany(d => d.Datas).ToList();
                // Only the transducer and scanner offsets come back, so the unopened DAQ adds no
                // row.
                Assert.Equal(new[] { 0.5 }.Concat(_scanner.Channels.Select(c => c.Offset)).Select(o => Math.Round(o, 6)), datas.Select(d => Math.Round(d.OffsetBefore.Value.Value, 6)));
            });
        }

        [Fact]
        public Task SetupGroupsTheDevicesByFullScaleAndLeavesVoltageChannelsUncalibratable()
        {
            return Run((transducer, scanner, daq, source) =>
            {
                PressureSourcesInfo.LoadInfos(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"));
                var vm = new MultiCalibrationSetupViewModel(new CommDevice[] { transducer, scanner, daq });

                // Setups follow full scale: first the 100 psi gauge group, then the DAQ's 15 psi
                // absolute sensor, then the voltage channel with a zero-volt full scale.
                Assert.Equal(new Ixbelio.Measurement.Measurement[] { _pressures[2], new Pressure(15, PressureUnit.Psi, PressureType.Absolute), new Voltage(0, VoltageUnit.Volt) },
                    vm.CalSetups.Select(s => s.Fullscale));
                Assert.Equal(new[] { true, true, false }, vm.CalSetups.Select(s => s.CanCal));
                // The 100 psi group starts with all 17 checked: the transducer and the 16 scanner
                // sensors.
                var cals = vm.CalSetups[0].GetCheckedDeviceCals();
                Assert.Equal(17, cals.Count);
                Assert.Same(transducer, cals.OfType<TransducerCalTreeViewModel>().Single().Transducer);
                // The body awaits nothing, so it returns a finished task.
                return Task.CompletedTask;
            });
        }

        /// <summary>Compares doubles to a tolerance.</summary>
        class Tolerance : IEqualityComparer<double>
        {
            readonly double _tolerance;
            public Tolerance(double tolerance) { _tolerance = tolerance; }
            /// <summary>
            /// Equal within the tolerance, inclusive: with 1e-6, the values 1.0 and 1.0000005
            /// compare equal.
            /// </summary>
            public bool Equals(double x, double y) => Math.Abs(x - y) <= _tolerance;
            /// <summary>
            /// Every value hashes alike, because values within tolerance of each other must share a
            /// hash; equality is left to Equals.
            /// </summary>
            public int GetHashCode(double obj) => 0;
        }
    }
}
