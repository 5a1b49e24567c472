/*
 * Checks the Excel calibration reports by first calibrating the simulated devices through
 * CalibrationTests.Run, PreCal and Cal, then writing each report kind and reading its cells back
 * with EPPlus. Each test writes its report twice. The first time the report carries the test date.
 * The second time follows SetCalDates, which enters the cal and due dates through the date
 * window's view model. AssertReport checks the layout the kinds share, starting from a header row
 * and column that each test gives. The constructor sets the static UserOptions that decide file
 * names and which values fail. Dispose removes the temporary report folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ixbelio.Daq;
using Ixbelio.Daq.ViewModel;
using Ixbelio.Measurement;
using OfficeOpenXml;
using Xunit;

namespace Ixbelio.Tests.Calibration
{
    /// <summary>
    /// Each report kind after a calibration run of the simulated devices (see <see cref="CalibrationTests"/>), written as
    /// creating reports writes it: before the cal dates are set (test date) and after (cal and due dates).
    /// </summary>
    [Collection("Settings")]
    public class CalibrationReportTests : IDisposable
    {
        /// <summary>
        /// Fixed dates entered in the cal date window, so AssertReport can expect them whenever the
        /// test runs.
        /// </summary>
        static readonly DateTime CalDate = new DateTime(2024, 5, 6), DueDate = new DateTime(2025, 5, 6);
        /// <summary>
        /// A fresh temporary folder for each test instance; nothing here creates it, and Dispose
        /// deletes it only if it exists.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public CalibrationReportTests()
        {
            // UserOptions is static and shared by the tests of the Settings collection. xUnit
            // builds a new instance, and so runs this constructor, for every test, so each test
            // starts from these file-name and failure options.
            UserOptions.FileUnderscore = UserOptions.CalShowError = UserOptions.CalFlagFailed = true;
            UserOptions.FileUserString = false;
            // By the gain figures noted below, a move of 0.02 (transducer, scanner channel 0) is
            // above the 0.0125 tolerance and fails, while 0.01 (DAQ) passes.
            UserOptions.CalFailTolerance = 0.01;
            UserOptions.CalOffsetFailTolerance = 0.02;
            UserOptions.CalGainFailTolerance = 0.0125; // the gains move from 1.02 (transducer), 0.98 + 0.001 * channel (scanner), 1.01 (DAQ) to 1
        }

        public void Dispose()
        {
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Builds psi pressures of one type in the order given; Calibrate takes the last one as the
        /// full scale, so callers list the values ascending.
        /// </summary>
        static List<Pressure> Pressures(PressureType type, params double[] values) => values.Select(p => new Pressure(p, PressureUnit.Psi, type)).ToList();

        /// <summary>Calibrates the devices (PreCal, Cal) with the controller set to the pressures' type, as the program does.</summary>
        static async Task<List<CalibrationData>> Calibrate(PressureSource source, IList<Pressure> pressures, params CalTreeViewModel[] cals)
        {
            await source.SetPressureType(pressures[0].Type);
            // Creating the range puts the devices in program mode, and the last pressure serves as
            // its full scale.
            var range = await RangeCalibrationViewModel.Create(pressures.Last(), cals, source, pressures);
            await CalibrationTests.PreCal(range, source);
            await CalibrationTests.Cal(range, source);
            // Flattens every device's data rows in device order, which is the order AssertReport
            // expects the report rows in.
            return range.DeviceCals.SelectMany(d => d.Datas).ToList();
        }

        /// <summary>Sets the device's dates as the cal date window shown before the reports does.</summary>
        static async Task SetCalDates(CalDevice device)
        {
            // Completed by CloseView once OK has written the dates. Awaiting it keeps the second
            // report from being written before the devices hold the new dates.
            var closed = new TaskCompletionSource<bool>();
            // One group holding just this device; the group name and the window's strings stay
            // empty since no assertion reads them.
            var vm = new DeviceCalDateViewModel(new[] { new CalDateDeviceGroup(new List<CalDevice> { device }, "", true) }, "", "") { CloseView = () => closed.SetResult(true) };
            vm.CalDates[0].CalDate = CalDate;
            vm.CalDates[0].CalDueDate = DueDate;
            vm.OKCommand.Execute(null);
            await closed.Task;
        }

        /// <summary>Opens the one sheet of the one file in the folder, checking its name.</summary>
        static ExcelWorksheet Open(string dir, string name, DateTime date)
        {
            // Assert.Single fails when the folder holds no file or several, so each report kind
            // has to write into a folder of its own.
            var file = Assert.Single(Directory.GetFiles(dir));
            // The name is the prefix given to the report, the serial, then the test date and the
            // test time, joined by underscores.
            Assert.Equal($"Cal_{name}_{date:yyyy-MM-dd}_{date:HH-mm-ss}.xlsx", Path.GetFileName(file));
            // The workbook must hold exactly one worksheet.
            return Assert.Single(new ExcelPackage(new FileInfo(file)).Workbook.Worksheets);
        }

        /// <summary>
        /// A cell counts as red only when its fill background has exactly this colour string.
        /// </summary>
        static bool IsRed(ExcelRange cell) => cell.Style.Fill.BackgroundColor.Rgb == "FFFF0000";

        /// <summary>
        /// Four decimals as the report shows them: 0.025 gives "0.0250", and a missing value gives
        /// empty text.
        /// </summary>
        static string F(double? value) => value?.ToString("0.0000") ?? "";

        /// <summary>Readings, % errors, offset and gain, failed ones on red (coefficients before never).</summary>
        static IEnumerable<(string, bool)> Block(IList<CalValue> values, CalValue offset, CalValue gain, bool after) =>
            values.Select(v => (F(v.Value), v.Fail)).Concat(values.Select(v => (F(v.Error * 100), v.Fail)))
                .Concat(new[] { (F(offset.Value), after && offset.Fail), (F(gain.Value), after && gain.Fail) });

        /// <summary>
        /// Below the prior cal date: the cal and due dates once set, else the test date. From the headers row and column:
        /// the pressures and coefficient headers, then a row per device, before then after; and the test result (FAIL on red).
        /// </summary>
        static void AssertReport(ExcelWorksheet sheet, int priorRow, CalDevice device, int row, int col, IList<CalibrationData> datas, bool changed, bool pass)
        {
            // Five cells around priorRow. Column D of priorRow holds the prior cal date, empty
            // when the device has none. The next row holds the date label in A and the date in D.
            // The row after holds the due date label and date, both empty before the dates are
            // set.
            Assert.Equal(new[] { device.PriorCalDate?.ToShortDateString() ?? "", changed ? "Cal Date:" : "Test Date:", (changed ? CalDate : datas[0].TestDate).ToShortDateString(), changed ? "Cal Due Date:" : "", changed ? DueDate.ToShortDateString() : "" },
                new[] { sheet.Cells[priorRow, 4].Text, sheet.Cells[priorRow + 1, 1].Text, sheet.Cells[priorRow + 1, 4].Text, sheet.Cells[priorRow + 2, 1].Text, sheet.Cells[priorRow + 2, 4].Text });
            // Pressure headers come from Pressure.ToString of the first data row's calibration.
            var p = datas[0].Cal.Pressures.Select(x => x.ToString()).ToList();
            // Readings and % errors each get a column per pressure, followed by Offset and Gain.
            // With 3 pressures that makes 8 headers, and the set repeats for before and after,
            // giving 16 columns from col.
            var headers = p.Concat(p).Concat(new[] { "Offset", "Gain" }).ToList();
            Assert.Equal(headers.Concat(headers), Enumerable.Range(col, headers.Count * 2).Select(c => sheet.Cells[row, c].Text));
            foreach (var d in datas)
            {
                // Each device's row is its before block followed by its after block, and each
                // value is paired with whether its cell should be red.
                var expected = Block(d.ValuesBefore, d.OffsetBefore, d.GainBefore, false).Concat(Block(d.ValuesAfter, d.OffsetAfter, d.GainAfter, true)).ToList();
                // Device rows follow the header row directly, one per data, in Calibrate's order.
                row++;
                Assert.Equal(expected, Enumerable.Range(col, expected.Count).Select(c => (sheet.Cells[row, c].Text, IsRed(sheet.Cells[row, c]))));
            }
            // The test result sits six rows below the last device row. A transducer report with
            // header row 13 has one device row, 14, so its result lands on row 20.
            row += 6;
            // The label is in column A and the result in column D, which is red only on FAIL.
            Assert.Equal(("Test Result:", pass ? "PASS" : "FAIL", !pass), (sheet.Cells[row, 1].Text, sheet.Cells[row, 4].Text, IsRed(sheet.Cells[row, 4])));
        }

        [Fact]
        public Task TransducerReportFailsOnAGainOutOfTolerance()
        {
            return new CalibrationTests().Run(async (transducer, scanner, daq, source) =>
            {
                var cal = new TransducerCalTreeViewModel(transducer, null);
                // Gauge pressures up to the transducer's 100 psi range.
                var datas = await Calibrate(source, Pressures(PressureType.Gauge, 0, 50, 100), cal);
                // Both passes derive the file name from the same serial and test date, so the
                // second report has to replace the first for Open to find a single file.
                foreach (bool changed in new[] { false, true })
                {
                    if (changed)
                        await SetCalDates(transducer.Sensor);
                    TransducerCalReport.CreateReport(cal, _dir, "Cal");
                    var sheet = Open(_dir, transducer.SerialNumber, datas[0].TestDate);
                    // Transducer layout: identity rows come first, the prior cal date is on row 7,
                    // and the header row is 13, starting at column A.
                    Assert.Equal(new[] { transducer.SerialNumber, transducer.SerialNumber, "" }, new[] { sheet.Name, sheet.Cells["D5"].Text, sheet.Cells["A6"].Text });
                    AssertReport(sheet, 7, transducer.Sensor, 13, 1, datas, changed, false); // its gain moved more than the tolerance
                }
            });
        }

        [Fact]
        public Task TransducerCoefficientsReportHasItsTestDateFirst()
        {
            return new CalibrationTests().Run(async (transducer, scanner, daq, source) =>
            {
                // Show calibration reads the stored offset and gain without setting any pressure,
                // so its data has no readings and the report's date block moves up.
                var vm = new MultiShowCalibrationViewModel();
                await vm.InitializeAsync(new CommDevice[] { transducer });
                // Only one device was given, so there is exactly one device cal, and it is a
                // transducer one.
                var cal = (TransducerCalTreeViewModel)vm.DeviceCal.DeviceCals.Single();
                TransducerCalReport.CreateReport(cal, _dir, "Cal");
                var sheet = Open(_dir, transducer.SerialNumber, cal.Datas[0].TestDate);
                // no pressures: the test date takes the prior cal date's row, the two rows below are blank
                Assert.Equal(new[] { "Test Date:", cal.Datas[0].TestDate.ToShortDateString(), "", "" },
                    new[] { sheet.Cells["A7"].Text, sheet.Cells["D7"].Text, sheet.Cells["A8"].Text, sheet.Cells["A9"].Text });
            });
        }

        [Fact]
        public Task ScannerReportsByModuleBookModuleSheetAndScannerSheet()
        {
            return new CalibrationTests().Run(async (transducer, scanner, daq, source) =>
            {
                // The tree's first child is the node of the scanner's one module, and that node's
                // own children are its 16 sensors.
                var scannerCal = new ScannerCalTreeViewModel(scanner, scanner.Modules, null);
                var moduleCal = (ModuleCalTreeViewModel)scannerCal.Children[0];
                var module = moduleCal.Module;
                var datas = await Calibrate(source, Pressures(PressureType.Gauge, 0, 50, 100), moduleCal.Children.Cast<CalTreeViewModel>().ToArray());
                foreach (bool changed in new[] { false, true })
                {
                    if (changed)
                        await SetCalDates(module);
                    // Each kind writes into a subfolder named after it, so Open sees only that
                    // kind's file.
                    foreach (var by in new[] { ScannerReportBy.ModuleBook, ScannerReportBy.ModuleSheet, ScannerReportBy.ScannerSheet })
                    {
                        string dir = Path.Combine(_dir, by.ToString());
                        if (by == ScannerReportBy.ModuleBook)
                            ScannerCalReport.CreateModuleReport(moduleCal, dir, "Cal");
                        else if (by == ScannerReportBy.ModuleSheet)
                            ScannerCalReport.CreateScannerByModuleReport(new[] { scannerCal }, dir, "Cal");
                        else
                            ScannerCalReport.CreateScannerReport(new[] { scannerCal }, dir, "Cal");
                        // Both module kinds name the sheet after the module and show the module in
                        // D6. The scanner sheet is named after the scanner and leaves D6 blank.
                        bool byModule = by != ScannerReportBy.ScannerSheet;
                        // Only the module book's file is named after the module.
                        var sheet = Open(dir, by == ScannerReportBy.ModuleBook ? module.SerialNumber : scanner.SerialNumber, datas[0].TestDate);
                        Assert.Equal(new[] { byModule ? module.SerialNumber : scanner.SerialNumber, scanner.SerialNumber, byModule ? module.SerialNumber : "" },
                            new[] { sheet.Name, sheet.Cells["D4"].Text, sheet.Cells["D6"].Text });
                        // Columns A and B of each device row, from row 15 on, hold the channel and
                        // sensor numbers in data order.
                        Assert.Equal(datas.Select(d => (d.Device as ScannerSensor).ChannelNumber + "/" + (d.Device as ScannerSensor).SensorNumber),
                            datas.Select((d, i) => sheet.Cells[15 + i, 1].Text + "/" + sheet.Cells[15 + i, 2].Text));
                        // The header row is 14 and starts at column C, after the two number
                        // columns. With 16 sensor rows (15 to 30), the result lands on row 36.
                        AssertReport(sheet, 8, module, 14, 3, datas, changed, false); // the first channels' gains moved more than the tolerance
                    }
                }
            });
        }

        [Fact]
        public Task DaqSensorReportsBySensorBookAndSensorSheet()
        {
            return new CalibrationTests().Run(async (transducer, scanner, daq, source) =>
            {
                var sensor = daq.Sensors[0];
                // A DAQ tree holding only the pressure sensor; the voltage sensor is left out.
                var daqCal = new DaqCalTreeViewModel(daq, new List<DaqSensor> { sensor }, null);
                var sensorCal = (DaqSensorCalTreeViewModel)daqCal.Children[0];
                // Absolute pressures up to the sensor's 15 psi.
                var datas = await Calibrate(source, Pressures(PressureType.Absolute, 0, 7.5, 15), sensorCal);
                foreach (bool changed in new[] { false, true })
                {
                    if (changed)
                        await SetCalDates(sensor);
                    foreach (var by in new[] { DaqReportBy.SensorBook, DaqReportBy.SensorSheet })
                    {
                        string dir = Path.Combine(_dir, by.ToString());
                        if (by == DaqReportBy.SensorBook)
                            DaqSensorCalReport.CreateSensorReport(sensorCal, dir, "Cal");
                        else
                            DaqSensorCalReport.CreateDaqReport(new[] { daqCal }, dir, "Cal");
                        // The sensor book is named after the sensor and the DAQ sheet after the
                        // DAQ. Both put the DAQ serial in D5 and the sensor serial in D7.
                        var sheet = Open(dir, by == DaqReportBy.SensorBook ? sensor.SerialNumber : daq.SerialNumber, datas[0].TestDate);
                        Assert.Equal(new[] { sensor.SerialNumber, daq.SerialNumber, sensor.SerialNumber }, new[] { sheet.Name, sheet.Cells["D5"].Text, sheet.Cells["D7"].Text });
                        // The DAQ gain moves 0.01, within the 0.0125 tolerance, so the result is
                        // PASS.
                        AssertReport(sheet, 9, sensor, 15, 1, datas, changed, true);
                    }
                }
            });
        }

        [Fact]
        public Task DaqReportHasARowPerSensor()
        {
            return new CalibrationTests().Run(async (transducer, scanner, daq, source) =>
            {
                var sensor = daq.Sensors[0];
                var daqCal = new DaqCalTreeViewModel(daq, new List<DaqSensor> { sensor }, null);
                // Calibrating the tree's children calibrates the same single sensor as the sensor
                // report test.
                var datas = await Calibrate(source, Pressures(PressureType.Absolute, 0, 7.5, 15), daqCal.Children.Cast<CalTreeViewModel>().ToArray());
                foreach (bool changed in new[] { false, true })
                {
                    if (changed)
                        await SetCalDates(sensor);
                    DaqCalReport.CreateDaqReport(new[] { daqCal }, _dir, "Cal");
                    var sheet = Open(_dir, daq.SerialNumber, datas[0].TestDate);
                    // One row per sensor: its channel number goes in A13 and its serial in C13,
                    // while B12 on the header row is blank.
                    Assert.Equal(new[] { daq.SerialNumber, daq.SerialNumber, sensor.ChannelNumber.ToString(), "", sensor.SerialNumber },
                        new[] { sheet.Name, sheet.Cells["D4"].Text, sheet.Cells["A13"].Text, sheet.Cells["B12"].Text, sheet.Cells["C13"].Text });
                    // The header row is 12 and starts at column D; the three columns before it
                    // hold the sensor's identity.
                    AssertReport(sheet, 6, sensor, 12, 4, datas, changed, true);
                }
            });
        }
    }
}
