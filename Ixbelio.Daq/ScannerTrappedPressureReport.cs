/*
 * Builds Excel leak-test reports from trapped-pressure data by copying a template workbook and
 * filling in identity headers, one row per channel's leak rate, pressure-controller details and an
 * optional pass/fail summary. Three public entry points choose the scope: a whole scanner on one
 * sheet, a scanner with one sheet per module, or a single module. Each entry point names the file
 * from the prefix, an identifier and the current time, copies the template through CalReport,
 * opens the copy with EPPlus and hands a worksheet to a private writer. The writers place values
 * at fixed row and column constants that must line up with the template's cells. Exceptions raised
 * while creating or writing the file are passed to WindowController as a MessageViewModel and not
 * rethrown, so callers get no failure signal.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Ixbelio.Framework;
using Ixbelio.WpfControls;


namespace Ixbelio.Daq
{
    public static class ScannerTrappedPressureReport
    {
        /// <summary>
        /// Every report starts as a copy of this template file, made by
        /// CalReport.CreateFileFromTemplate before EPPlus opens it.
        /// </summary>
        private const string LeakTemplateFile = "Module Leak Template.xlsx";
        /// <summary>
        /// Applied with Path.ChangeExtension after the name is cleaned. The name ends with the
        /// HH-mm-ss stamp, which has no dot, so the extension is added and no part of the serial
        /// number is cut off.
        /// </summary>
        private const string Extension = ".xlsx";

        /// <summary>
        /// One-based EPPlus cell positions of the template's header fields. Rows 4 to 7 hold
        /// scanner and module identity, and rows 8 and 9 hold test date and pressure. Moving a cell
        /// in the template means changing these too.
        /// </summary>
        private const int TitleRow = 1;
        private const int TitleCol = 1;
        private const int ScannerSerialNumRow = 4;
        private const int ScannerUserStringRow = 5;
        private const int ModuleSerialNumRow = 6;
        private const int ModuleUserStringRow = 7;
        private const int FirstDateRow = 8;
        private const int DateRow = FirstDateRow;
        private const int PressureRow = 9;

        /// <summary>
        /// Header values go in column 4. Row 13 carries the leak-rate unit above the data column,
        /// and channel data starts on row 14 and grows downward with no upper limit.
        /// </summary>
        private const int HeadersCol = 4;
        private const int HeadersRow = 13;
        private const int FirstDataRow = 14;
        private const int ChannelCol = 1;
        private const int SensorCol = 2;
        private const int FirstDataCol = 3;
        /// <summary>
        /// The controller block splits each row into a label spanning columns 1 to 3 (the literal 3
        /// in the writers) and a value spanning columns 4 to 5.
        /// </summary>
        private const int ControllerHeaderCol = 1;
        private const int ControllerValCol = 4;
        private const int ControllerValColEnd = 5;

        /// <summary>
        /// The tolerance block uses the same split as the controller block: label in columns 1 to
        /// 3, number in column 4, unit in column 5.
        /// </summary>
        private const int ToleranceHeaderCol = 1;
        private const int ToleranceValueCol = 4;
        private const int ToleranceUnitCol = 5;


        /// <summary>
        /// Writes every channel of one scanner onto a single sheet. The ArgumentException for data
        /// without any leak rate is thrown before the try block, so unlike file errors it reaches
        /// the caller. The scanner is taken from the first point that has a leak rate.
        /// </summary>
        public static void CreateScannerReport(IEnumerable<TrappedPressureData> data, string directory, string prefix, DateTime testDate)
        {
            TrappedPressureData firstPoint = data.Where(d => d.LeakRate != null).FirstOrDefault();
            if (firstPoint == null) { throw new ArgumentException("No data", "data"); }
            
            Scanner scanner = firstPoint.Sensor.ScannerModule.Scanner;
            
            Directory.CreateDirectory(directory);

            // The user string replaces the serial number only when the FileUserString option is on
            // and the string is not blank. The chosen value names both the file and the sheet.
            string serialNum = UserOptions.FileUserString && !String.IsNullOrWhiteSpace(scanner.UserString) ? scanner.UserString : scanner.SerialNumber;
            DateTime now = DateTime.Now;
            // {4} is the separator placed between the four parts. With prefix Leak, serial S1234
            // and separator _, the name becomes Leak_S1234_yyyy-MM-dd_HH-mm-ss. The time is read
            // once, so the date and time parts come from the same moment.
            string fileName = String.Format("{0}{4}{1}{4}{2}{4}{3}", prefix, serialNum, now.ToString("yyyy-MM-dd"), now.ToString("HH-mm-ss"), UserOptions.FileWordSeparator);
            string path = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(fileName)), Extension);

            // Template copy, sheet writing and save all sit inside this try, so a locked or
            // missing file only produces the error message.
            try
            {
                CalReport.CreateFileFromTemplate(LeakTemplateFile, path);

                using (ExcelPackage excel = new ExcelPackage(new FileInfo(path)))
                {
                    ExcelWorkbook workbook = excel.Workbook;
                    // The first worksheet is the template. It is copied under the new name and
                    // filled, and only then deleted, because the copy is made from it.
                    ExcelWorksheet sheetTemplate = workbook.Worksheets.First();
                    CreateScannerReport(workbook.Worksheets.Copy(sheetTemplate.Name, serialNum), data, testDate, prefix);

                    workbook.Worksheets.Delete(sheetTemplate);
                    // Save writes the workbook back to path, which is the file that was just
                    // copied from the template.
                    excel.Save();
                }
            }
            catch (Exception ex)
            {
                WindowController.Show(new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error, false), true);
            }
        }

        /// <summary>
        /// Writes one sheet per scanner module into a single file named after the scanner. The
        /// GroupBy is lazy and runs when the foreach enumerates it. Points are grouped by their
        /// ScannerModule object.
        /// </summary>
        public static void CreateScannerByModuleReport(IEnumerable<TrappedPressureData> data, string directory, string prefix, DateTime testDate)
        {
            TrappedPressureData firstPoint = data.Where(d => d.LeakRate != null).FirstOrDefault();
            if (firstPoint == null) { throw new ArgumentException("No data", "data"); }

            Scanner scanner = firstPoint.Sensor.ScannerModule.Scanner;
            // Groups follow the order in which each module first appears in data.
            IEnumerable<IGrouping<ScannerModule, TrappedPressureData>> modules = data.GroupBy(d => d.Sensor.ScannerModule);

            Directory.CreateDirectory(directory);

            string serialNum = UserOptions.FileUserString && !String.IsNullOrWhiteSpace(scanner.UserString) ? scanner.UserString : scanner.SerialNumber;
            DateTime now = DateTime.Now;
            string fileName = String.Format("{0}{4}{1}{4}{2}{4}{3}", prefix, serialNum, now.ToString("yyyy-MM-dd"), now.ToString("HH-mm-ss"), UserOptions.FileWordSeparator);
            string path = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(fileName)), Extension);

            try
            {
                CalReport.CreateFileFromTemplate(LeakTemplateFile, path);

                using (ExcelPackage excel = new ExcelPackage(new FileInfo(path)))
                {
                    ExcelWorkbook workbook = excel.Workbook;
                    ExcelWorksheet sheetTemplate = workbook.Worksheets.First();
                    foreach (IGrouping<ScannerModule, TrappedPressureData> module in modules)
                    {
                        // A module with no leak-rate point gets no sheet, because the private
                        // writer calls First on the filtered points, which would throw on an empty
                        // group.
                        TrappedPressureData modulePoint = module.Where(d => d.LeakRate != null).FirstOrDefault();
                        if (modulePoint != null)
                        {
                            CreateModuleReport(workbook.Worksheets.Copy(sheetTemplate.Name, module.Key.SerialNumber), module, testDate, prefix);
                        }
                    }

                    // The check on firstPoint guarantees that at least one group holds a leak-rate
                    // point, so at least one sheet has been copied before the template is removed.
                    workbook.Worksheets.Delete(sheetTemplate);
                    excel.Save();
                }
            }
            catch (Exception ex)
            {
                WindowController.Show(new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error, false), true);
            }
        }

        /// <summary>
        /// Writes a single module's report. Unlike the scanner variants, it returns silently when
        /// no point has a leak rate, and it creates no file in that case.
        /// </summary>
        public static void CreateModuleReport(IEnumerable<TrappedPressureData> data, string directory, string prefix, DateTime testDate)
        {
            TrappedPressureData firstPoint = data.Where(d => d.LeakRate != null).FirstOrDefault();
            if (firstPoint == null) { return; }

            ScannerModule module = firstPoint.Sensor.ScannerModule;

            Directory.CreateDirectory(directory);

            // Same naming rule as the scanner reports, but uses the module's user string or serial
            // number.
            string serialNum = UserOptions.FileUserString && !String.IsNullOrWhiteSpace(module.UserString) ? module.UserString : module.SerialNumber;
            DateTime now = DateTime.Now;
            string fileName = String.Format("{0}{4}{1}{4}{2}{4}{3}", prefix, serialNum, now.ToString("yyyy-MM-dd"), now.ToString("HH-mm-ss"), UserOptions.FileWordSeparator);
            string path = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(fileName)), Extension);

            try
            {
                CalReport.CreateFileFromTemplate(LeakTemplateFile, path);

                using (ExcelPackage excel = new ExcelPackage(new FileInfo(path)))
                {
                    // The template sheet is renamed and filled in place rather than copied, since
                    // the file holds only this one sheet.
                    ExcelWorksheet sheet = excel.Workbook.Worksheets.First();
                    // The sheet is always named after the module serial number, even when the file
                    // name uses the user string.
                    sheet.Name = module.SerialNumber;
                    CreateModuleReport(sheet, data, testDate, prefix);
                    excel.Save();
                }
            }
            catch (Exception ex)
            {
                WindowController.Show(new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error, false), true);
            }
        }

        /// <summary>
        /// Fills one sheet for a whole scanner. The caller must supply at least one point with a
        /// leak rate, or First throws. points is a lazy query ordered by Channel, and it is
        /// filtered and sorted again on each First call and on the foreach.
        /// </summary>
        private static void CreateScannerReport(ExcelWorksheet sheet, IEnumerable<TrappedPressureData> data, DateTime testDate, string prefix)
        {
            // Cleared by any failed point and read only by the pass/fail block.
            bool pass = true;

            IEnumerable<TrappedPressureData> points = data.Where(d => d.LeakRate != null).OrderBy(d => d.Channel);
            TrappedPressureData firstPoint = points.First();
            // The pressure source and scanner come from the lowest-channel point only; other
            // points' sources are not examined.
            PressureSourceInfo pSource = firstPoint.PSource;
            Scanner scanner = firstPoint.Sensor.ScannerModule.Scanner;

            sheet.Cells[TitleRow, TitleCol].Value = String.Format("Ixbelio®  DAQ {0} Test Report", prefix);

            sheet.Cells[ScannerSerialNumRow, HeadersCol].Value = scanner.SerialNumber;
            // With no user string, both the template label in column 1 and the value cell are
            // blanked, so no empty labelled field is left.
            if (String.IsNullOrWhiteSpace(scanner.UserString))
            {
                sheet.Cells[ScannerUserStringRow, ChannelCol].Value = "";
                sheet.Cells[ScannerUserStringRow, HeadersCol].Value = "";
            }
            else
            {
                sheet.Cells[ScannerUserStringRow, HeadersCol].Value = scanner.UserString;
            }

            // A scanner-wide sheet has no single module, so both module rows are blanked, label
            // and value.
            sheet.Cells[ModuleSerialNumRow, 1].Value = "";
            sheet.Cells[ModuleSerialNumRow, HeadersCol].Value = "";

            sheet.Cells[ModuleUserStringRow, 1].Value = "";
            sheet.Cells[ModuleUserStringRow, HeadersCol].Value = "";

            sheet.Cells[DateRow, HeadersCol].Value = testDate.ToShortDateString();
            sheet.Cells[PressureRow, HeadersCol].Value = points.First().Pressure.ToString();

            // The unit shown in the header comes from the first point, so all points are expected
            // to share one leak-rate unit.
            sheet.Cells[HeadersRow, FirstDataCol].Value = String.Format("[{0}]", points.First().LeakRateUnit);

            // row tracks the next free line, and each later block continues from it. With 16
            // points, data fills rows 14 to 29 and row ends at 30. With a pressure source, the
            // blank spacer makes the controller header row 31.
            int row = FirstDataRow;
            foreach (TrappedPressureData point in points)
            {
                sheet.Cells[row, ChannelCol].Value = point.Sensor.ChannelNumber;
                sheet.Cells[row, SensorCol].Value = point.Sensor.SensorNumber;
                // LeakRate cannot be null here because points keeps only non-null leak rates.
                sheet.Cells[row, FirstDataCol].Value = point.LeakRate.Value;
                // The point's Fail flag is passed on so the number style can mark failed values.
                CalReport.SetNumberCellStyle(sheet.Cells[row, FirstDataCol], point.Fail);

                if (point.Fail) { pass = false; }

                // A thick right border on the sensor column separates the channel and sensor
                // columns from the leak-rate column.
                sheet.Cells[row, SensorCol].Style.Border.Right.Style = ExcelBorderStyle.Thick;

                row++;
            }

            if (pSource != null)
            {
                // Leaves one blank row between the data and the controller block.
                row++;

                // The heading is written only if at least one of the three fields will follow. A
                // source with all fields empty therefore leaves only the blank row.
                if (!String.IsNullOrWhiteSpace(pSource.SerialNumber) || !String.IsNullOrWhiteSpace(pSource.TrackingNumber) || pSource.CalDue != null)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValColEnd], true, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Pressure Controller";
                    row++;
                }

                if (!String.IsNullOrWhiteSpace(pSource.SerialNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Serial Number:";
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[row, ControllerValCol].Value = pSource.SerialNumber;
                    row++;
                }

                if (!String.IsNullOrWhiteSpace(pSource.TrackingNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Tracking Number:";
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[row, ControllerValCol].Value = pSource.TrackingNumber;
                    row++;
                }

                if (pSource.CalDue != null)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Calibration Due:";
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[row, ControllerValCol].Value = pSource.CalDue.Value.ToShortDateString();
                    row++;
                }
            }

            // The pass/fail summary appears only when LeakFlagFailed is set; pass is computed
            // either way.
            if (UserOptions.LeakFlagFailed)
            {
                row++;

                CalReport.SetMultiCellStyle(sheet.Cells[row, ToleranceHeaderCol, row, ToleranceUnitCol], true, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[row, ToleranceHeaderCol].Value = "Pass/Fail Criteria";
                row++;

                CalReport.SetMultiCellStyle(sheet.Cells[row, ToleranceHeaderCol, row, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[row, ToleranceHeaderCol].Value = "Maximum rate:";
                // The tolerance is treated as a fraction per second, so it is shown times 100 as
                // %/s. For example, 0.002 appears as 0.2.
                sheet.Cells[row, ToleranceValueCol].Value = 100d * UserOptions.LeakTrappedFailTolerance;
                sheet.Cells[row, ToleranceUnitCol].Value = "%/s";
                row++;
                // This continuation row has no label. It converts the tolerance to an absolute
                // rate using the first point's pressure, in the leak-rate unit. For example, 0.002
                // at a pressure of 15 gives 0.03.
                sheet.Cells[row, ToleranceValueCol].Value = UserOptions.LeakTrappedFailTolerance * points.First().Pressure.Value;
                sheet.Cells[row, ToleranceUnitCol].Value = points.First().LeakRateUnit;
                row++;

                CalReport.SetMultiCellStyle(sheet.Cells[row, ToleranceHeaderCol, row, 3], true, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[row, ToleranceHeaderCol].Value = "Test Result:";
                CalReport.SetMultiCellStyle(sheet.Cells[row, ToleranceValueCol, row, ToleranceUnitCol], true, ExcelHorizontalAlignment.CenterContinuous);
                // PASS needs every listed point to have Fail unset. FAIL also fills the result
                // cells in columns 4 and 5 with solid red.
                if (pass)
                {
                    sheet.Cells[row, ToleranceValueCol].Value = "PASS";
                }
                else
                {
                    sheet.Cells[row, ToleranceValueCol].Value = "FAIL";
                    sheet.Cells[row, ToleranceValueCol, row, ToleranceUnitCol].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    sheet.Cells[row, ToleranceValueCol, row, ToleranceUnitCol].Style.Fill.BackgroundColor.SetColor(Color.Red);
                }
                row++;
            }
        }

        /// <summary>
        /// Same layout as the scanner writer, but also fills the module serial number and user
        /// string rows, using the module's parent scanner for rows 4 and 5. The caller must supply
        /// at least one point with a leak rate.
        /// </summary>
        private static void CreateModuleReport(ExcelWorksheet sheet, IEnumerable<TrappedPressureData> data, DateTime testDate, string prefix)
        {
            bool pass = true;

            IEnumerable<TrappedPressureData> points = data.Where(d => d.LeakRate != null).OrderBy(d => d.Channel);
            TrappedPressureData firstPoint = points.First();
            ScannerModule module = firstPoint.Sensor.ScannerModule;

            sheet.Cells[TitleRow, TitleCol].Value = String.Format("Ixbelio®  DAQ {0} Test Report", prefix);

            sheet.Cells[ScannerSerialNumRow, HeadersCol].Value = module.Scanner.SerialNumber;
            if (String.IsNullOrWhiteSpace(module.Scanner.UserString))
            {
                sheet.Cells[ScannerUserStringRow, ChannelCol].Value = "";
                sheet.Cells[ScannerUserStringRow, HeadersCol].Value = "";
            }
            else
            {
                sheet.Cells[ScannerUserStringRow, HeadersCol].Value = module.Scanner.UserString;
            }

            sheet.Cells[ModuleSerialNumRow, HeadersCol].Value = module.SerialNumber;
            // As with the scanner user string, a blank module user string blanks both its label
            // and its value cell.
            if (String.IsNullOrWhiteSpace(module.UserString))
            {
                sheet.Cells[ModuleUserStringRow, ChannelCol].Value = "";
                sheet.Cells[ModuleUserStringRow, HeadersCol].Value = "";
            }
            else
            {
                sheet.Cells[ModuleUserStringRow, HeadersCol].Value = module.UserString;
            }

            sheet.Cells[DateRow, HeadersCol].Value = testDate.ToShortDateString();
            sheet.Cells[PressureRow, HeadersCol].Value = firstPoint.Pressure.ToString();

            // The header unit and the pressure row come from the lowest-channel point, as in the
            // scanner writer.
            sheet.Cells[HeadersRow, FirstDataCol].Value = String.Format("[{0}]", points.First().LeakRateUnit);

            int row = FirstDataRow;
            foreach (TrappedPressureData point in points)
            {
                sheet.Cells[row, ChannelCol].Value = point.Sensor.ChannelNumber;
                sheet.Cells[row, SensorCol].Value = point.Sensor.SensorNumber;
                sheet.Cells[row, FirstDataCol].Value = point.LeakRate.Value;
                CalReport.SetNumberCellStyle(sheet.Cells[row, FirstDataCol], point.Fail);

                if (point.Fail) { pass = false; }

                sheet.Cells[row, SensorCol].Style.Border.Right.Style = ExcelBorderStyle.Thick;

                row++;
            }

            // The controller block reads the pressure source from the lowest-channel point, with
            // the same heading and row rules as the scanner writer.
            if (firstPoint.PSource != null)
            {
                row++;

                if (!String.IsNullOrWhiteSpace(firstPoint.PSource.SerialNumber) || !String.IsNullOrWhiteSpace(firstPoint.PSource.TrackingNumber) || firstPoint.PSource.CalDue != null)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValColEnd], true, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Pressure Controller";
                    row++;
                }

                if (!String.IsNullOrWhiteSpace(firstPoint.PSource.SerialNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Serial Number:";
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[row, ControllerValCol].Value = firstPoint.PSource.SerialNumber;
                    row++;
                }

                if (!String.IsNullOrWhiteSpace(firstPoint.PSource.TrackingNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Tracking Number:";
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[row, ControllerValCol].Value = firstPoint.PSource.TrackingNumber;
                    row++;
                }

                if (firstPoint.PSource.CalDue != null)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Calibration Due:";
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[row, ControllerValCol].Value = firstPoint.PSource.CalDue.Value.ToShortDateString();
                    row++;
                }
            }

            // The summary uses the same tolerance arithmetic as the scanner writer. For example, a
            // tolerance of 0.002 at a pressure of 15 prints 0.2 %/s and 0.03.
            if (UserOptions.LeakFlagFailed)
            {
                row++;

                CalReport.SetMultiCellStyle(sheet.Cells[row, ToleranceHeaderCol, row, ToleranceUnitCol], true, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[row, ToleranceHeaderCol].Value = "Pass/Fail Criteria";
                row++;

                CalReport.SetMultiCellStyle(sheet.Cells[row, ToleranceHeaderCol, row, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[row, ToleranceHeaderCol].Value = "Maximum rate:";
                sheet.Cells[row, ToleranceValueCol].Value = 100d * UserOptions.LeakTrappedFailTolerance;
                sheet.Cells[row, ToleranceUnitCol].Value = "%/s";
                row++;
                sheet.Cells[row, ToleranceValueCol].Value = UserOptions.LeakTrappedFailTolerance * points.First().Pressure.Value;
                sheet.Cells[row, ToleranceUnitCol].Value = points.First().LeakRateUnit;
                row++;

                CalReport.SetMultiCellStyle(sheet.Cells[row, ToleranceHeaderCol, row, 3], true, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[row, ToleranceHeaderCol].Value = "Test Result:";
                CalReport.SetMultiCellStyle(sheet.Cells[row, ToleranceValueCol, row, ToleranceUnitCol], true, ExcelHorizontalAlignment.CenterContinuous);
                // PASS only when no point in this module failed. Other modules on the same
                // workbook get their own verdict.
                if (pass)
                {
                    sheet.Cells[row, ToleranceValueCol].Value = "PASS";
                }
                else
                {
                    sheet.Cells[row, ToleranceValueCol].Value = "FAIL";
                    sheet.Cells[row, ToleranceValueCol, row, ToleranceUnitCol].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    sheet.Cells[row, ToleranceValueCol, row, ToleranceUnitCol].Style.Fill.BackgroundColor.SetColor(Color.Red);
                }
                row++;
            }
        }
    }
}
