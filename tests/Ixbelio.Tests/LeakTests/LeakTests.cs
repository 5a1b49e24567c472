/*
 * Runs leak-rate, trapped-pressure, rezero and auto-zero view models against simulated scanners,
 * transducers and a simulated CPC6000 controller, and checks the Excel reports they write. The
 * constructor sets the static UserOptions so reports go to a fresh temporary folder with fixed
 * prefixes and a 0.01 fail tolerance, and Dispose deletes that folder; being in the Settings
 * collection keeps these tests from running in parallel with others in that collection. Run starts
 * the simulator, opens a TCP line stream per device and builds a Scanner or Transducer model on
 * each. Open finds a report by prefix and serial number, and AssertRows checks its data rows from
 * row 14 and its result line.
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
using OfficeOpenXml;
using Xunit;

namespace Ixbelio.Tests.LeakTests
{
    /// <summary>
    /// Leak-rate, multi-device leak and trapped-pressure tests, rezero and auto-zero, on devices simulated on 127.0.0.1.
    /// </summary>
    [Collection("Settings")]
    public class LeakTests : IDisposable
    {
        /// <summary>
        /// The 15 psi gauge test pressure, matching the gauge scanner's module.
        /// </summary>
        static readonly Pressure P15 = new Pressure(15, PressureUnit.Psi, PressureType.Gauge);
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder and reports never
        /// mix between tests.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public LeakTests()
        {
            // The infos file lies in the test's own folder, which does not exist yet.
            PressureSourcesInfo.LoadInfos(Path.Combine(_dir, "none.xml"));
            UserOptions.FileUnderscore = UserOptions.LeakFlagFailed = UserOptions.LeakSetDefaultDir = UserOptions.LeakTrappedSetDefaultDir = true;
            UserOptions.FileUserString = UserOptions.LeakLinesSeparate = false;
            UserOptions.LeakReportBy = ScannerReportBy.ScannerSheet;
            UserOptions.LeakDefaultDir = UserOptions.LeakTrappedDefaultDir = _dir;
            UserOptions.LeakPrefix = "Leak";
            UserOptions.LeakTrappedPrefix = "Trapped";
            UserOptions.LeakCalPrefix = "Cal";
            UserOptions.LeakPurgePrefix = "Purge";
            UserOptions.LeakChanFailTolerance = UserOptions.LeakPurgeFailTolerance = UserOptions.LeakTrappedFailTolerance = 0.01;
        }

        public void Dispose()
        {
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, true);
        }

        /// <summary>A scanner with a solenoid purge and one 15 psi gauge module.</summary>
        static SimulatedScanner GaugeScanner()
        {
            var scanner = new SimulatedScanner(1) { TypeCode = "S7" };
            scanner.Modules[0].Type = "Gauge";
            return scanner;
        }

        /// <summary>Starts the simulated scanners and transducers and runs the test on their initialised models.</summary>
        static async Task Run(Func<List<CommDevice>, Task> test, params SimulatedDevice[] devices)
        {
            using (var sim = new Simulator())
            {
                foreach (var device in devices)
                    sim.Add(device);
                sim.Start();
                // The streams are created up front so the finally block disposes each of them even
                // if building or initialising a model throws.
                var streams = devices.Select(d => new TcpLineStream(IPAddress.Loopback, d.TcpPort, "\r")).ToList();
                try
                {
                    // Models follow the order of the devices given: a SimulatedScanner gets a
                    // Scanner, anything else a Transducer, each on the stream at the same index.
                    var models = devices.Select((d, i) => d is SimulatedScanner ? (CommDevice)new Scanner(new EthernetScannerComm(streams[i], 1)) : new Transducer(new EthernetTransducerComm(streams[i], 1))).ToList();
                    foreach (var model in models)
                        await model.InitalizeAsync();
                    await test(models);
                }
                finally
                {
                    streams.ForEach(s => s.Dispose());
                }
            }
        }

        /// <summary>Opens the one report of the device in the folder, checking its name, and gives its sheets.</summary>
        ExcelWorksheets Open(string prefix, Device device)
        {
            // Exactly one file must match the prefix and serial number, and its name must end in a
            // timestamp and .xlsx.
            var file = Path.GetFileName(Assert.Single(Directory.GetFiles(_dir, prefix + "_" + device.SerialNumber + "_*")));
            Assert.Matches(@"_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.xlsx$", file);
            return new ExcelPackage(new FileInfo(Path.Combine(_dir, file))).Workbook.Worksheets;
        }

        /// <summary>From the first data row: column A and the leak rates (red when failed), then the test result.</summary>
        static void AssertRows(ExcelWorksheet sheet, string[] names, string[] rates, bool[] fails)
        {
            // Data rows start at row 14, one per name; rates are compared as column C text, so
            // their four-decimal formatting is checked too.
            var rows = Enumerable.Range(14, names.Length).ToList();
            Assert.Equal(names, rows.Select(r => sheet.Cells[r, 1].Text));
            Assert.Equal(rates.Zip(fails, (r, f) => (r, f)), rows.Select(r => (sheet.Cells[r, 3].Text, IsRed(sheet.Cells[r, 3]))));
            // The Test Result row is searched in rows 14 to 53, with its verdict in column D: FAIL
            // on a red fill when any row failed, otherwise PASS on no red.
            int result = Enumerable.Range(14, 40).First(r => sheet.Cells[r, 1].Text == "Test Result:");
            Assert.Equal((fails.Contains(true) ? "FAIL" : "PASS", fails.Contains(true)), (sheet.Cells[result, 4].Text, IsRed(sheet.Cells[result, 4])));
        }

        /// <summary>
        /// Compares the cell's background fill as an ARGB hex string.
        /// </summary>
        static bool IsRed(ExcelRange cell) => cell.Style.Fill.BackgroundColor.Rgb == "FFFF0000";

        [Fact]
        public async Task LeakRateIsTheFallOfTheHeldPressureOverTheTestTime()
        {
            // the held volume leaks: once the controller holds it (MEASURE), its pressure falls at 0.25 psi/s
            var cpc = new SimulatedCpc6000 { Gauge = true, Leak = 0.25 };
            using (var sim = new Simulator())
            {
                sim.Controllers.Add(cpc);
                sim.Start();
                var info = new PressureSourceInfo { Interface = InterfaceType.Ethernet, Language = PressureSourceLanguage.CPC6000, Channel = 'A', IPAddress = IPAddress.Loopback, Port = cpc.TcpPort };
                using (var source = await PressureSource.CreatePressureSource(info))
                {
                    // Tests at 50 psi gauge; CloseView is a no-op because no window is shown.
                    var test = new TestLeakChannelViewModel("Channel 0", source, new Pressure(50, PressureUnit.Psi, PressureType.Gauge), 2) { CloseView = () => { } };
                    await test.Go();
                    Assert.True(test.Done);
                    // The simulated leak is 0.25 psi/s, allowed ±0.02 for timing.
                    Assert.InRange(test.LeakRate.Value, 0.23, 0.27);
                }
            }
        }

        [Fact]
        public Task LeakTestThatLosesTheScannerEndsAndLetsGo()
        {
            var cpc = new SimulatedCpc6000 { Gauge = true };
            return Run(async devices =>
            {
                var scanner = (Scanner)devices[0];
                // the scanner as listed in the main window (DeviceViewModel's ctor builds WPF menus, absent in Mono)
                var main = new MainViewModel();
                // The object is created without running its constructor, and its Device property
                // is set by reflection so the main window lists the scanner.
                var listed = (DeviceViewModel)FormatterServices.GetUninitializedObject(typeof(ScannerViewModel));
                typeof(DeviceViewModel).GetProperty("Device").SetValue(listed, scanner);
                main.Ungrouped.Add(listed);
                using (var sim = new Simulator())
                {
                    sim.Controllers.Add(cpc);
                    sim.Start();
                    // Only the modules marked present are tested, at 15 psig, with the simulated
                    // controller as pressure source.
                    var vm = new LeakRateTestViewModel(P15, scanner.Modules.Where(m => m.IsPresent).ToList())
                    {
                        Source = new PressureSourceInfo { Interface = InterfaceType.Ethernet, Language = PressureSourceLanguage.CPC6000, Channel = 'A', IPAddress = IPAddress.Loopback, Port = cpc.TcpPort }
                    };
                    // the scanner's connection is lost: reading its solenoid mode fails in the first test of the run
                    scanner.ScannerComm.Stream.Dispose();
                    // RunLeakTest is private, so it is invoked by reflection and the Task it
                    // returns is awaited.
                    var run = (Task)typeof(LeakRateTestViewModel).GetMethod("RunLeakTest", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(vm, null);
                    await Assert.ThrowsAnyAsync<Exception>(() => run); // its error message window cannot be shown here
                    // After the failure the view model is no longer Running, so another run can
                    // start.
                    Assert.False(vm.Running);
                }
            }, GaugeScanner());
        }

        [Fact]
        public Task LeakReportHasTheChannelsAndLinesOfEachScannerWithFailsInRed()
        {
            return Run(async devices =>
            {
                var vm = new MultiLeakTestViewModel(devices.Cast<Scanner>().ToList());
                // One test per module pressure, then the calibration and purge lines.
                Assert.Equal(new[] { "15 psig", "Calibration Line", "Purge Line" }, vm.Tests.Select(t => t.Name));

                // as a run sets them: channels 0 and 1 of the first scanner (1 failing), the purge lines of both
                var module = vm.Tests[0].Scanners.First().Children.Cast<ModuleLeakTreeViewModel>().Single();
                // This serial number appears in the report as the pressure source, cell D18.
                module.PSource = new PressureSourceInfo { SerialNumber = "PC1" };
                var channels = module.Children.Cast<LeakTreeViewModel>().ToList();
                // Only the second scanner's calibration line gets a result, so only its report has
                // a Cal sheet, and it has no channel sheet.
                var calLine = vm.Tests[1].CalLines.Single().Children.Cast<ScannerLineLeakTreeViewModel>().Single(l => l.Scanner == devices[1]);
                foreach (var leak in channels.Take(2).Concat(vm.Tests[2].Lines).Concat(new[] { calLine }))
                {
                    leak.Pressure = P15;
                    // Channel 1 gets 0.5 psi/s and fails; every other result is 0.01 and passes.
                    leak.LeakRate = leak == channels[1] ? 0.5 : 0.01;
                    leak.Fail = leak == channels[1];
                }
                // Setting results makes the test dirty, and writing the report clears the flag.
                Assert.True(vm.Dirty);
                vm.ReportCommand.Execute(null);
                Assert.False(vm.Dirty);

                var sheets = Open("Leak", devices[0]);
                // EPPlus worksheets index from 1 here, so sheets[1] is the scanner's channel sheet
                // and sheets[2] the purge sheet.
                Assert.Equal(new[] { devices[0].SerialNumber, "Purge" }, sheets.Select(s => s.Name));
                Assert.Equal(new[] { "15 psig", "[psi/s]", "PC1" }, new[] { sheets[1].Cells["D9"].Text, sheets[1].Cells["C13"].Text, sheets[1].Cells["D18"].Text });
                AssertRows(sheets[1], new[] { "0", "1" }, new[] { "0.0100", "0.5000" }, new[] { false, true });
                AssertRows(sheets[2], new[] { "Purge Line" }, new[] { "0.0100" }, new[] { false });
                // lines only: no channel sheet
                Assert.Equal(new[] { "Cal", "Purge" }, Open("Leak", devices[1]).Select(s => s.Name));
                // the report clears every result, lines included, for the next test
                for (int i = 0; i < 100 && calLine.HasData; i++)
                    await Task.Delay(20);
                // Clearing finishes after the report returns, so the loop above polls for up to 2
                // s (100 × 20 ms) until the cal line has no data.
                Assert.DoesNotContain(channels.Concat(vm.Tests[2].Lines).Concat(new[] { calLine }), l => l.LeakRate.HasValue);
            }, GaugeScanner(), GaugeScanner());
        }

        [Fact]
        public Task TrappedPressureRatesTheFallOfEachChannelFromItsFirstReading()
        {
            var simulated = GaugeScanner();
            simulated.TypeCode = "SB"; // with a line pressure sensor
            // Every channel starts at 15 psi, the trapped pressure.
            simulated.Channels.ForEach(c => c.Applied = 15);
            return Run(async devices =>
            {
                var scanner = (Scanner)devices[0];
                // as the test traps the pressure: the solenoids move with no line pressure limit read yet
                Assert.True(await new SolenoidModer(scanner.ScannerComm, new Progress<SolenoidStatus>()).SetSolenoids(SolenoidPurgePosition.IntensifierB));
                Assert.Equal("IntensifierB", simulated.Solenoid);
                var vm = new TrappedPressureViewModel(scanner);
                // Each channel's data gets the 15 psig test pressure.
                vm.Datas.ForEach(d => d.Pressure = P15);
                // readings as the test takes them: the first, then 4 s on with channel 3 fallen by 1 psi
                foreach (int elapsed in new[] { 0, 4 })
                {
                    // One call reads every channel, indexed by channel number.
                    var readings = await scanner.ScannerComm.ReadPressureAllChannels(scanner.NumChannels.Value);
                    // SetValue takes the reading, the seconds since the first reading and the fail
                    // threshold, 0.01 × 15 = 0.15 psi.
                    vm.Datas.ForEach(d => d.SetValue(readings[d.Channel], elapsed, UserOptions.LeakTrappedFailTolerance * 15));
                    // The first reading only sets the start and leaves the view model clean; the
                    // second yields rates and makes it dirty.
                    Assert.Equal(elapsed > 0, vm.Dirty);
                    // Channel 3 drops to 14 before the second reading; the drop after the last
                    // pass is never read.
                    simulated.Channels[3].Applied = 14;
                }
                // Channel 3 falls 1 psi in 4 s, a rate of 0.25 psi/s and past the 0.15 threshold,
                // so only it fails; the others stay at 0.
                Assert.Equal(Enumerable.Range(0, 16).Select(c => c == 3 ? 0.25 : 0), vm.Datas.Select(d => d.LeakRate.Value));
                Assert.Equal(Enumerable.Range(0, 16).Select(c => c == 3), vm.Datas.Select(d => d.Fail));

                vm.CreateReport();
                Assert.False(vm.Dirty);
                // The report has one sheet, named after the scanner's serial number.
                var sheet = Open("Trapped", scanner).Single();
                Assert.Equal(scanner.SerialNumber, sheet.Name);
                AssertRows(sheet, Enumerable.Range(0, 16).Select(c => c.ToString()).ToArray(), Enumerable.Range(0, 16).Select(c => c == 3 ? "0.2500" : "0.0000").ToArray(), Enumerable.Range(0, 16).Select(c => c == 3).ToArray());
            }, simulated);
        }

        [Fact]
        public Task RezeroProgramsTheOffsetsThatZeroTheDifferentialDevices()
        {
            var transducer = new SimulatedTransducer();
            transducer.Sensor.PressureType = "Gauge";
            var scanner = GaugeScanner();
            var channels = transducer.Channels.Concat(scanner.Channels).ToList();
            foreach (var c in channels)
            {
                // Every channel reads Applied × Slope + Offset: 0.2 × 1.01 + 0.1 = 0.302 before
                // the rezero.
                c.Applied = 0.2;
                c.Offset = 0.1;
                c.Slope = 1.01;
            }
            return Run(async devices =>
            {
                // Both devices are gauge, so none appears among the absolute devices.
                var vm = new RezeroViewModel(new List<CalDevice> { ((Transducer)devices[0]).Sensor, ((Scanner)devices[1]).Modules[0] }, PressureUnit.Psi) { IsOffset = false };
                Assert.Empty(vm.AbsDevices);
                // Go and CalAll run in the background; each is polled for up to 4 s (200 × 20 ms),
                // first for CalMid and then for CalDone.
                vm.GoCommand.Execute(null);
                for (int i = 0; i < 200 && !vm.CalMid; i++)
                    await Task.Delay(20);
                vm.CalAllCommand.Execute(null);
                for (int i = 0; i < 200 && !vm.CalDone; i++)
                    await Task.Delay(20);

                var datas = vm.DeviceCals.SelectMany(d => d.Datas).ToList();
                // 17 rows: the transducer's one channel and the scanner's 16.
                Assert.Equal(17, datas.Count);
                Assert.All(datas, d => Assert.Equal((0.302, 0.0), (Math.Round(d.ValuesBefore[0].Value.Value, 6), Math.Round(d.ValuesAfter[0].Value.Value, 6))));
                // The new offset is -(0.2 × 1.01) = -0.202, which brings each reading to 0.
                Assert.All(channels, c => Assert.Equal((-0.202, 0.0), (Math.Round(c.Offset, 6), Math.Round(c.Reading, 6))));

                // Cancel puts the offsets back
                var closed = new TaskCompletionSource<bool>();
                // CloseView runs when Cancel finishes, so awaiting it waits for the old offsets of
                // 0.1 to be restored.
                vm.CloseView = () => closed.SetResult(true);
                vm.CancelCommand.Execute(null);
                await closed.Task;
                Assert.All(channels, c => Assert.Equal(0.1, c.Offset, 6));
            }, transducer, scanner);
        }

        [Fact]
        public Task AutoZeroZeroesTheCheckedDifferentialDevices()
        {
            // Three transducers, the first two differential, all starting with an offset of 0.3.
            var transducers = Enumerable.Range(0, 3).Select(i => new SimulatedTransducer()).ToArray();
            transducers[0].Sensor.PressureType = transducers[1].Sensor.PressureType = "Differential";
            foreach (var t in transducers)
                t.Channels[0].Offset = 0.3;
            return Run(async devices =>
            {
                var vm = new AutoZeroViewModel(devices);
                // Only the two differential transducers are listed.
                Assert.Equal(devices.Take(2), vm.Devices.Select(d => d.Item));
                // Unchecking the second leaves only the first to be zeroed.
                vm.Devices[1].IsChecked = false;
                var autoZero = (Task)typeof(AutoZeroViewModel).GetMethod("AutoZero", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(vm, null);
                await Assert.ThrowsAnyAsync<Exception>(() => autoZero); // its closing "Done" message window cannot be shown here
                // Only the checked transducer reads 0; the unchecked one and the non-differential
                // one keep 0.3.
                Assert.Equal(new[] { 0, 0.3, 0.3 }, transducers.Select(t => Math.Round(t.Channels[0].Reading, 6)));
                // Every transducer, including the zeroed one, ends in Normal mode.
                Assert.All(transducers, t => Assert.Equal("Normal", t.Mode));
            }, transducers);
        }
    }
}
