/*
 * Streams simulated devices over loopback UDP into CSV and XLSX outputs, then reads the written
 * files back and checks them. Stream sets the static UserOptions and picks a free port. It then
 * starts a Simulator and a StreamListener, builds the comm device and a bare view model by
 * reflection, and runs StreamAsync once per run until the listener's TimedOut event fires. Files
 * checks the time stamp in the first file name, and AssertScans checks a scan table's header, its
 * per-slot values and the sample period. Each test instance writes to its own temp directory,
 * which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Ixbelio.Daq;
using Ixbelio.DeviceSimulator;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using OfficeOpenXml;
using Xunit;

namespace Ixbelio.Tests.Daq
{
    /// <summary>
    /// Stream writes the static UserOptions, so this class runs in the Settings collection, one
    /// class at a time with the others that save them.
    /// </summary>
    [Collection("Settings")]
    public class StreamWriterTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own directory.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public void Dispose()
        {
            // The directory may not exist if a test wrote nothing; the recursive delete removes
            // all outputs.
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Streams the simulated device (user string "Wing 1") for 2 s through its view model (StreamAsync, StreamListener,
        /// ParsePacket) into a new output for each of the runs, with the stream options given; returns the time the stream was asked for.
        /// </summary>
        static async Task<DateTime> Stream<T>(SimulatedDevice device, Func<IPLineStream, CommDevice> model, Func<T, Task> init, Func<StreamOutput> output,
            bool temperature, bool sysTime, bool runningTime, uint maxSamples, bool underscore, bool userString, int runs = 1) where T : DeviceViewModel
        {
            // These options are static, so they apply to every output made below and stay set
            // after the test.
            UserOptions.StreamTemperature = temperature;
            UserOptions.StreamSysTime = sysTime;
            UserOptions.StreamRunningTime = runningTime;
            UserOptions.StreamMaxSamples = maxSamples;
            UserOptions.StreamCommentSymbol = "#";
            UserOptions.FileUnderscore = underscore;
            UserOptions.FileUserString = userString;
            // Binding to port 0 lets the OS choose a free port; the probe is disposed so that
            // StreamListener can bind that port next.
            int port;
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            using (var sim = new Simulator())
            using (var listener = new StreamListener(port))
            {
                // The device is added before Start; commands then reach it on its UdpPort.
                sim.Add(device);
                sim.Start();
                // Mac is the device's own, so the commands carry its prefix; "\r" ends each line.
                using (var stream = new UdpLineStream(IPAddress.Loopback, device.UdpPort, "\r") { Mac = device.Mac })
                {
                    var dev = model(stream);
                    // The user string at index 0 is written before InitalizeAsync, and the
                    // scanner's CSV names begin with it.
                    await dev.Comm.WriteUserString(0, "Wing 1");
                    await dev.InitalizeAsync();
                    // DeviceViewModel's ctor builds WPF menus, absent in Mono: the view model gets only what streaming reads.
                    var vm = (T)FormatterServices.GetUninitializedObject(typeof(T));
                    // Only Device and _hostIP are set here; every other field of the uninitialized
                    // object stays at its default.
                    typeof(DeviceViewModel).GetProperty("Device").SetValue(vm, dev);
                    // _hostIP is looked up on typeof(T), not DeviceViewModel, because the field
                    // belongs to the derived view model.
                    typeof(T).GetField("_hostIP", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(vm, IPAddress.Loopback);
                    // init runs once the view model has its Device, so the scanner init can call
                    // InitialiezAsync on it.
                    await init(vm);
                    // Taken before the first run; Files accepts a file stamp from one second
                    // before this up to now.
                    var start = DateTime.Now;
                    for (int run = 0; run < runs; run++)
                    {
                        // A new source for each run; handlers from earlier runs stay attached, but
                        // TrySetResult on a source that has already finished does nothing.
                        var timedOut = new TaskCompletionSource<bool>();
                        listener.TimedOut += (s, e) => timedOut.TrySetResult(true);
                        // output() makes a fresh StreamOutput for each run and disposes it before
                        // StopStreamAsync, so with CSV each run gets its own file.
                        using (var o = output())
                        {
                            await vm.StreamAsync(o, false, temperature, listener, TimeSpan.FromSeconds(2), TemperatureUnit.C, PressureUnit.Psi);
                            // WhenAny returns whichever task ends first, so if the 10 s delay
                            // wins, Assert.Same fails instead of the test hanging.
                            Assert.Same(timedOut.Task, await Task.WhenAny(timedOut.Task, Task.Delay(10000)));
                        }
                        await vm.StopStreamAsync();
                    }
                    return start;
                }
            }
        }

        // The names of the files, shortest first; the first's time stamp (19 characters from 'from') lies between start and now.
        string[] Files(DateTime start, int from, string format)
        {
            // Ordering by length, then by name, puts the base name first, e.g. "X.csv" before
            // "X_Temp.csv" and "X 1.csv" before "X 2.csv".
            var files = Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(f => f.Length).ThenBy(f => f).ToArray();
            // from is where the 19-character stamp starts. The stamp only resolves whole seconds,
            // so it can fall up to one second before start.
            Assert.InRange(DateTime.ParseExact(files[0].Substring(from, 19), format, null), start.AddSeconds(-1), DateTime.Now);
            return files;
        }

        /// <summary>
        /// Zips each time with the one before it and allows ±1 ns, e.g. 100, 1250101, 2500100 gives
        /// gaps 1250001 and 1249999, which both pass for 1250000.
        /// </summary>
        static void AssertPeriod(List<long> times, long period) => Assert.All(times.Skip(1).Zip(times, (b, a) => b - a), d => Assert.InRange(d, period - 1, period + 1));

        /// <summary>
        /// Channel i's pressure is i + 0.5 (0.5 to 15.5 psi), and every temperature is 25.
        /// </summary>
        static readonly double[] Pressures = Enumerable.Range(0, 16).Select(i => i + 0.5).ToArray(), Temperatures = Enumerable.Repeat(25.0, 16).ToArray();

        /// <summary>Streams a simulated scanner (channel i at i + 0.5 psi, 25 C) at 100 scans/s of 8 slots of 2 A2Ds, with temperatures.</summary>
        static Task<DateTime> StreamScanner(SimulatedScanner sim, Func<StreamOutput> output, bool sysTime)
        {
            // Applied pressures are set on the simulator before the stream starts.
            for (int i = 0; i < sim.Channels.Count; i++)
                sim.Channels[i].Applied = Pressures[i];
            // The arguments turn temperatures on, running time off, put no sample limit, and turn
            // on underscore and user-string file names.
            return Stream<ScannerViewModel>(sim, s => new Scanner(new EthernetScannerComm(s, 0)), async vm =>
            {
                // ModulesUT would be null on the uninitialized view model, so an empty list is
                // given before InitialiezAsync.
                typeof(ScannerViewModel).GetProperty("ModulesUT").SetValue(vm, new List<ScannerModuleViewModel>());
                await vm.InitialiezAsync();
                // At 100 scans/s with 8 slots a scan, slots are 10 ms / 8 = 1.25 ms apart, which
                // is the period AssertScans checks.
                await vm.Scanner.ScannerComm.SetPressureSamplingRate(3);
            }, output, true, sysTime, false, uint.MaxValue, true, true);
        }

        /// <summary>
        /// Checks a table of scans (header, then a row per scan): 8 slots of the time columns, Time [s], Time [ns], channels
        /// s and s + 8, a gap. ParsePacket skips the first 2 packets (a scan and the first temperature scan).
        /// </summary>
        static void AssertScans(List<string[]> table, string comment, string[] timeColumns, string date, string unit, double[] values, int rows)
        {
            // Each slot is w = t + 5 columns: the time columns, Time [s], Time [ns], two channels
            // and a blank. With 3 system-time columns, w = 8 and slot s starts at column 8s.
            int t = timeColumns.Length, w = t + 5;
            Assert.Equal(rows + 1, table.Count);
            var header = Enumerable.Range(0, 8).SelectMany(s => timeColumns.Concat(new[] { "Time [s]", "Time [ns]", $"Ch {s} [{unit}]", $"Ch {s + 8} [{unit}]", "" }));
            // The comment symbol is prefixed to the first header cell only, and the last slot's
            // trailing blank (the final cell) is left out of the comparison.
            Assert.Equal(header.Select((h, i) => i == 0 ? comment + h : h).Take(8 * w - 1), table[0].Take(8 * w - 1));
            var times = new List<long>();
            foreach (var row in table.Skip(1))
                for (int s = 0; s < 8; s++)
                {
                    if (t > 0)
                        Assert.Equal(date, row[w * s]);
                    // Seconds and nanoseconds combine into one count, e.g. 3 and 2500000 give
                    // 3002500000; all slots of all rows go into one list in order.
                    times.Add(long.Parse(row[w * s + t]) * 1000000000 + long.Parse(row[w * s + t + 1]));
                    // Slot s holds channels s and s + 8, so slot 1 of the scanner holds 1.5 and
                    // 9.5 psi.
                    Assert.Equal(new[] { values[s], values[s + 8] }, new[] { double.Parse(row[w * s + t + 2]), double.Parse(row[w * s + t + 3]) });
                }
            // Slots within a scan and across scans follow each other 1.25 ms apart.
            AssertPeriod(times, 1250000);
        }

        [Fact]
        public async Task ScannerStreamGoesToCsvFilesOfPressuresAndTemperatures()
        {
            var start = await StreamScanner(new SimulatedScanner(), () => new CsvDirectoryOutput(true, _dir), true);

            // Offset 7 skips "Wing 1_", the user string plus the underscore.
            var files = Files(start, 7, "yyyy-MM-dd_HH-mm-ss");
            var stamp = files[0].Substring(7, 19);
            // Pressures go to the base file and temperatures to the one ending in _Temp.
            Assert.Equal(new[] { $"Wing 1_{stamp}.csv", $"Wing 1_{stamp}_Temp.csv" }, files);
            var sysTime = new[] { "System Date", "System Time", "System Time [ns]" };
            var tables = files.Select(f => File.ReadLines(Path.Combine(_dir, f)).Select(l => l.Split(',')).ToList()).ToList();
            // 199 rows are 200 scans in 2 s less the skipped one; the date column is compared with
            // start's date in yyyy/MM/dd.
            AssertScans(tables[0], "#", sysTime, start.ToString("yyyy/MM/dd"), "psi", Pressures, 199);
            AssertScans(tables[1], "#", sysTime, start.ToString("yyyy/MM/dd"), "C", Temperatures, 1);
        }

        [Fact]
        public async Task ScannerStreamGoesToXlsxSheetsOfPressuresAndTemperatures()
        {
            // The directory is made here because XlsxOutput is handed a file path inside it.
            Directory.CreateDirectory(_dir);
            var file = Path.Combine(_dir, "run.xlsx");
            var sim = new SimulatedScanner();
            // sysTime is off, so the sheets have no time columns and AssertScans gets none and no
            // date.
            await StreamScanner(sim, () => new XlsxOutput(true, file), false);

            using (var package = new ExcelPackage(new FileInfo(file)))
            {
                var sheets = package.Workbook.Worksheets;
                // The sheets are named by the serial number: pressures first, then the one ending
                // in " Temp".
                Assert.Equal(new[] { sim.SerialNumber, sim.SerialNumber + " Temp" }, sheets.Select(w => w.Name));
                // Each sheet's used range becomes rows of strings over 1-based EPPlus cells; empty
                // cells read as "", so the blank gap column compares like the CSV's.
                var tables = sheets.Select(w => Enumerable.Range(1, w.Dimension.End.Row).Select(r => Enumerable.Range(1, w.Dimension.End.Column).Select(c => w.Cells[r, c].Value?.ToString() ?? "").ToArray()).ToList()).ToList();
                // The sheet header has no comment symbol.
                AssertScans(tables[0], "", new string[0], null, "psi", Pressures, 199);
                AssertScans(tables[1], "", new string[0], null, "C", Temperatures, 1);
            }
        }

        [Fact]
        public async Task ASecondCsvStreamsRunningTimeStartsAgain()
        {
            // Two runs of a transducer with running time on, writing CSV without user-string or
            // underscore names.
            var start = await Stream<TransducerViewModel>(new SimulatedTransducer(), s => new Transducer(new EthernetTransducerComm(s, 0)), vm =>
            {
                vm.IsChecked = true;
                return Task.CompletedTask;
            }, () => new CsvDirectoryOutput(false, _dir), false, false, true, uint.MaxValue, false, false, 2);

            // Offset 9 skips the serial number and its space, and the stamp uses spaces and
            // dashes.
            var files = Files(start, 9, "yyyy-MM-dd HH-mm-ss");
            Assert.Equal(2, files.Length);
            // With system time off, column 0 of the first data row is Running Time. It is 0 to 1 s
            // in both files, so the second run counts from zero again.
            Assert.All(files, f => Assert.InRange(double.Parse(File.ReadLines(Path.Combine(_dir, f)).ElementAt(1).Split(',')[0]), 0, 1));
        }

        [Fact]
        public async Task CsvStreamStartsANewFileAfterStreamMaxSamples()
        {
            var sim = new SimulatedTransducer(); // 1000 samples/s, 10 a packet
            sim.Channels[0].Applied = 30;
            // The limit of 600 samples a file, with system time and running time on.
            var start = await Stream<TransducerViewModel>(sim, s => new Transducer(new EthernetTransducerComm(s, 0)), vm =>
            {
                vm.IsChecked = true;
                return Task.CompletedTask;
            }, () => new CsvDirectoryOutput(false, _dir), false, true, true, 600, false, false);

            var files = Files(start, 9, "yyyy-MM-dd HH-mm-ss");
            var name = sim.SerialNumber + " " + files[0].Substring(9, 19);
            // After each 600 rows a new file begins, numbered 1, 2 and 3 after the base name.
            Assert.Equal(new[] { name + ".csv", name + " 1.csv", name + " 2.csv", name + " 3.csv" }, files);
            var lines = files.Select(f => File.ReadAllLines(Path.Combine(_dir, f))).ToList();
            Assert.All(lines, l => Assert.Equal("#System Date, System Time, System Time[ns],Running Time[s],Time[s],Time[ns],Pressure [psi]", l[0]));
            // 2 s at 1000 samples/s gives 2000 rows, split 600, 600, 600 and 200; Length - 1 drops
            // the header.
            Assert.Equal(new[] { 600, 600, 600, 200 }, lines.Select(l => l.Length - 1));
            var rows = lines.SelectMany(l => l.Skip(1)).Select(l => l.Split(',')).ToList();
            // Column 6 is Pressure [psi], and every row reads the 30 applied.
            Assert.All(rows, r => Assert.Equal(30, double.Parse(r[6])));
            // Columns 4 and 5 hold the device time. Joined across all four files, the rows stay 1
            // ms apart, so the file breaks lose no sample.
            AssertPeriod(rows.Select(r => long.Parse(r[4]) * 1000000000 + long.Parse(r[5])).ToList(), 1000000);
        }
    }
}
