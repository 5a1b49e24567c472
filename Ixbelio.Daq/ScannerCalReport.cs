/*
 * Builds Excel calibration reports from a tree of scanner, module and sensor calibration view
 * models by filling copies of a template workbook. The two entry points that take several scanner
 * nodes write one file. They group each node's sensor data by calibration run, copy the template
 * sheet once per group, fill each copy, then delete the template sheet before saving. The
 * per-module entry point instead writes a separate file for each run and fills the template sheet
 * in place. Every path hands one run's data to one of two private sheet writers, which share the
 * grid positions held in the static fields. Each writer lays out header labels and dates, an As
 * Found block, an optional As Left block, a pass/fail summary and pressure source rows. File
 * names, sheet names, column counts and which sections appear depend on UserOptions settings read
 * during the call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Style;

using Ixbelio.WpfControls;
using Ixbelio.Framework;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Holds no per-call state: every grid position is a static field that no method here
    /// reassigns, so each sheet written uses the same 1-based row and column offsets into the
    /// template.
    /// </summary>
    public static class ScannerCalReport
    {
        /// <summary>
        /// Row of the first date cell. PriorDateRow shares it and NextDateRow sits two rows below,
        /// so with these values the prior date goes in row 8, a full calibration's cal or test date
        /// in row 9 and its due date in row 10.
        /// </summary>
        private static int FirstDateRow = 8;
        private static int PriorDateRow = FirstDateRow;
        private static int NextDateRow = PriorDateRow + 2;

        /// <summary>
        /// Column 4 holds the value beside each label in the header area, such as serial numbers,
        /// user strings and dates. The label text itself sits in column 1, which the writers
        /// address through ToleranceHeaderCol.
        /// </summary>
        private static int HeadersCol = 4;
        /// <summary>
        /// Row 14 carries one heading per column (pressures, Offset, Gain). Rows 12 and 13 above it
        /// carry the As Found/As Left titles and the Result/% Error/Coef group titles, and sensor
        /// rows start at row 15.
        /// </summary>
        private static int HeadersRow = 14;
        private static int FirstDataRow = HeadersRow + 1;

        /// <summary>
        /// Each sensor row starts with its channel number in column 1 and its sensor number in
        /// column 2, and the As Found block starts at column 3.
        /// </summary>
        private static int ChannelCol = 1;
        private static int SensorCol = 2;
        private static int FirstDataCol = 3;

        /// <summary>
        /// Pass/fail criteria rows put the label across columns 1 to 3, the tolerance value in
        /// column 4 and its unit in column 5.
        /// </summary>
        private static int ToleranceHeaderCol = 1;
        private static int ToleranceValueCol = ToleranceHeaderCol + 3;
        private static int ToleranceUnitCol = ToleranceValueCol + 1;

        /// <summary>
        /// Pressure controller rows put the label across columns 1 to 3 and the value across
        /// columns 4 to 5.
        /// </summary>
        private static int ControllerHeaderCol = 1;
        private static int ControllerValCol = 4;
        private static int ControllerValColEnd = 5;

        /// <summary>
        /// Template name handed to CalReport.CreateFileFromTemplate. The output name gets the .xlsx
        /// extension through Path.ChangeExtension, which replaces whatever follows the last dot of
        /// the cleaned name.
        /// </summary>
        private static string CalTemplateFile = "Module Cal Template.xlsx";
        private static string Extension = ".xlsx";

        /// <summary>
        /// Header rows for the scanner serial number, scanner user string, module serial number and
        /// module user string, each with its value in HeadersCol and its label in column 1.
        /// </summary>
        private static int ScannerSerialNumRow = 4, 
            ScannerUserStringRow = 5,
            ModuleSerialNumRow = 6, 
            ModuleUserStringRow = 7;

        /// <summary>
        /// Writes every calibration run under the given scanner nodes into one workbook, with one
        /// sheet per run per node, each named after the scanner. All nodes must refer to the same
        /// scanner, and that check runs over the whole sequence before the directory is created.
        /// Exceptions raised while writing the workbook are shown in an error window and not
        /// rethrown. Exceptions from the check, from creating the directory or from finding the
        /// first sensor still reach the caller.
        /// </summary>
        public static void CreateScannerReport(IEnumerable<ScannerCalTreeViewModel> scannerCals, string directory, string prefix)
        {
            // Holds the scanner of the first node; each later node's scanner is compared with it
            // using the != operator. With an empty sequence it stays null, but the first-sensor
            // lookup then also finds nothing and the method returns before scanner is read.
            Scanner scanner = null;

            foreach (ScannerCalTreeViewModel scannerCal in scannerCals)
            {
                if (scanner == null)
                    scanner = scannerCal.Scanner;
                else if (scanner != scannerCal.Scanner)
                    throw new ArgumentException("All scanners must be the same", "scannerCals");
            }

            // Creates the directory if it does not exist.
            Directory.CreateDirectory(directory);

            // Can't just take the first scannerSensor with data, because scanners with no selected
            // datas are left behind with empty checked lists. So take the first first sensor with datas.
            ScannerSensorCalTreeViewModel first = scannerCals
                .SelectMany(sc => sc.Children)
                .SelectMany(c => c.Children)
                .Cast<ScannerSensorCalTreeViewModel>()
                .Where(sc => sc.Datas.Count > 0)
                .FirstOrDefault();

            // Nothing is written when no sensor under any node has data, although the directory
            // has already been created by then.
            if (first == null)
                return;

            // The scanner's user string names the file and the sheets only when the FileUserString
            // option is on and the string is not blank; otherwise the serial number is used.
            string scannerString = (UserOptions.FileUserString && !string.IsNullOrWhiteSpace(scanner.UserString)) ? scanner.UserString : scanner.SerialNumber;

            // The time stamp in the file name comes from the first data item of the first sensor
            // found with data, so other runs placed in the same workbook may carry different test
            // dates.
            DateTime testDate = first.Datas.First().TestDate;
            // Format slot 4 is the separator, placed between the four parts. With prefix "Cal",
            // separator "_" and serial "S100", the base name is Cal_S100_yyyy-MM-dd_HH-mm-ss with
            // the test date filled in, before cleaning and the extension.
            string basename = string.Format("{0}{4}{1}{4}{2}{4}{3}", prefix, scannerString, testDate.ToString("yyyy-MM-dd"), testDate.ToString("HH-mm-ss"), UserOptions.FileWordSeparator);
            // CleanFileName is applied to the base name only, so the directory part passes through
            // unchanged.
            string newfile = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(basename)), Extension);

            // From here on, a failure shows a message instead of propagating, and whatever file
            // has already been created at newfile is left in place.
            try
            {
                // Save all the reports to the new file.
                CalReport.CreateFileFromTemplate(CalTemplateFile, newfile);
                // The package opens the file just produced from the template. Changes stay in
                // memory until Save at the end of the using block.
                using (ExcelPackage excelPackage = new ExcelPackage(new FileInfo(newfile)))
                {
                    ExcelWorkbook workbook = excelPackage.Workbook;

                    // The first sheet serves as the template. Each run's sheet is copied from it,
                    // so it is captured before any copies exist, and it is deleted only after
                    // every copy has been made.
                    ExcelWorksheet templateSheet = workbook.Worksheets.First();

                    // For each run, create a new board worksheet and format it accordingly
                    foreach (ScannerCalTreeViewModel scannerCal in scannerCals)
                    {
                        // Groups the node's sensor data by calibration run. Items whose Cal values
                        // compare equal as dictionary keys land in one list, and each list later
                        // becomes one sheet.
                        Dictionary<DeviceCalibrationViewModel, IList<CalibrationData>> calRuns = new Dictionary<DeviceCalibrationViewModel, IList<CalibrationData>>();
                        // Walks the module nodes and then their sensor nodes. Cast throws
                        // InvalidCastException if a child has another type, and the surrounding
                        // try catches it.
                        foreach (ScannerSensorCalTreeViewModel scannerSensorCal in scannerCal.Children.Cast<ModuleCalTreeViewModel>().SelectMany(mc => mc.Children).Cast<ScannerSensorCalTreeViewModel>())
                        {
                            foreach (CalibrationData data in scannerSensorCal.Datas)
                            {
                                // The list is created when a run's first item is seen, so every
                                // list in calRuns holds at least one item.
                                if (!calRuns.ContainsKey(data.Cal))
                                    calRuns.Add(data.Cal, new List<CalibrationData>());
                                // Items keep the order in which the sensor nodes were walked until
                                // the sort below.
                                calRuns[data.Cal].Add(data);
                            }
                        }

                        foreach (KeyValuePair<DeviceCalibrationViewModel, IList<CalibrationData>> kvp in calRuns)
                        {
                            DeviceCalibrationViewModel calRun = kvp.Key;
                            // Rows are ordered by channel number. The OrderBy query is deferred,
                            // so it is evaluated again each time the sheet writer enumerates
                            // calDatas.
                            IEnumerable<CalibrationData> calDatas = kvp.Value.OrderBy(d => (d.Device as ScannerSensor).ChannelNumber);

                            // Sheet names must be unique within a workbook, so a name clash adds a
                            // counter. For scanner S100 the sheets become "S100", then "S100 (2)",
                            // then "S100 (3)".
                            string worksheetName = scannerString;

                            int j = 1;
                            // The indexer returns null when no sheet has that name, which ends the
                            // loop.
                            while (workbook.Worksheets[worksheetName] != null)
                                worksheetName = string.Format("{0} ({1})", scannerString, ++j);

                            // The template sheet itself stays untouched, so later runs can copy it
                            // again.
                            ExcelWorksheet sheet = workbook.Worksheets.Copy(templateSheet.Name, worksheetName);
                           
                            // The sheet writer calls calDatas.First(), which needs at least one
                            // item.
                            if (calDatas.Count() > 0)
                                CreateScannerReport(sheet, scannerCal.Scanner, calRun, calDatas);
                        }
                    }

                    // Delete sheet since there is no need to save a blank sheet
                    workbook.Worksheets.Delete(templateSheet);

                    // Writes the package back to newfile. Without this step the copies and their
                    // data would exist only in memory.
                    excelPackage.Save();
                }
            }
            catch (Exception ex)
            {
                // Only ex.Message reaches the user. The caller cannot tell that the report failed.
                WindowController.Show(new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error));
            }
        }

        /// <summary>
        /// Follows the same flow as the scanner report, but writes one sheet per module per run,
        /// named after the module, with rows ordered by sensor number. All nodes must still belong
        /// to the same scanner, and the file is named after that scanner.
        /// </summary>
        public static void CreateScannerByModuleReport(IEnumerable<ScannerCalTreeViewModel> scannerCals, string directory, string prefix)
        {
            // As in the scanner report, the sameness check covers the whole sequence before the
            // directory is created.
            Scanner scanner = null;

            foreach (ScannerCalTreeViewModel scannerCal in scannerCals)
            {
                if (scanner == null)
                    scanner = scannerCal.Scanner;
                else if (scanner != scannerCal.Scanner)
                    throw new ArgumentException("All scanners must be the same", "scannerCals");
            }

            // Creates the directory if it does not exist.
            Directory.CreateDirectory(directory);

            // Can't just take the first scannerSensor with data, because scanners with no selected
            // datas are left behind with empty checked lists. So take the first first sensor with datas.
            ScannerSensorCalTreeViewModel first = scannerCals
                .SelectMany(sc => sc.Children)
                .SelectMany(c => c.Children)
                .Cast<ScannerSensorCalTreeViewModel>()
                .Where(sc => sc.Datas.Count > 0)
                .FirstOrDefault();

            // Returns without a file when no sensor has data. Modules without data are also
            // skipped later, because they add no runs.
            if (first == null)
                return;

            // The file name uses the scanner, chosen as in the scanner report, while the sheet
            // names below use each module.
            string scannerString = (UserOptions.FileUserString && !string.IsNullOrWhiteSpace(scanner.UserString)) ? scanner.UserString : scanner.SerialNumber;

            // The time stamp comes from the first sensor with data across all modules, not from
            // each sheet's own run.
            DateTime testDate = first.Datas.First().TestDate;
            string basename = string.Format("{0}{4}{1}{4}{2}{4}{3}", prefix, scannerString, testDate.ToString("yyyy-MM-dd"), testDate.ToString("HH-mm-ss"), UserOptions.FileWordSeparator);
            string newfile = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(basename)), Extension);

            try
            {
                // Save all the reports to the new file.
                CalReport.CreateFileFromTemplate(CalTemplateFile, newfile);
                using (ExcelPackage excelPackage = new ExcelPackage(new FileInfo(newfile)))
                {
                    ExcelWorkbook workbook = excelPackage.Workbook;

                    ExcelWorksheet templateSheet = workbook.Worksheets.First();

                    // For each run, create a new board worksheet and format it accordingly
                    foreach (ModuleCalTreeViewModel moduleCal in scannerCals.SelectMany(sc => sc.Children).Cast<ModuleCalTreeViewModel>())
                    {
                        // Grouping restarts for each module, and modules come from every scanner
                        // node in input order. A run that covers several modules therefore yields
                        // a separate sheet for each module.
                        Dictionary<DeviceCalibrationViewModel, IList<CalibrationData>> calRuns = new Dictionary<DeviceCalibrationViewModel, IList<CalibrationData>>();
                        foreach (ScannerSensorCalTreeViewModel scannerSensorCal in moduleCal.Children.Cast<ScannerSensorCalTreeViewModel>())
                        {
                            foreach (CalibrationData data in scannerSensorCal.Datas)
                            {
                                if (!calRuns.ContainsKey(data.Cal))
                                    calRuns.Add(data.Cal, new List<CalibrationData>());
                                calRuns[data.Cal].Add(data);
                            }
                        }

                        // The sheet name uses the module user string whenever HasUserString is
                        // true, without reading UserOptions.FileUserString as the file name
                        // choices do.
                        string moduleString = (moduleCal.Module.HasUserString) ? moduleCal.Module.UserString : moduleCal.Module.SerialNumber;

                        foreach (KeyValuePair<DeviceCalibrationViewModel, IList<CalibrationData>> kvp in calRuns)
                        {
                            DeviceCalibrationViewModel calRun = kvp.Key;
                            // Within a module, rows follow sensor number rather than channel
                            // number.
                            IEnumerable<CalibrationData> calDatas = kvp.Value.OrderBy(d => (d.Device as ScannerSensor).SensorNumber);

                            string worksheetName = moduleString;

                            // The counter suffix works as in the scanner report, so two modules
                            // with the same name give "M1" and "M1 (2)".
                            int j = 1;
                            while (workbook.Worksheets[worksheetName] != null)
                                worksheetName = string.Format("{0} ({1})", moduleString, ++j);

                            ExcelWorksheet sheet = workbook.Worksheets.Copy(templateSheet.Name, worksheetName);

                            // No empty check is needed here, because each list in calRuns holds at
                            // least one item, which the writer's First call relies on.
                            CreateModuleReport(sheet, moduleCal.Module, calRun, calDatas);
                        }
                    }

                    // Delete sheet since there is no need to save a blank sheet
                    workbook.Worksheets.Delete(templateSheet);

                    // The template sheet has already been deleted, so the saved file holds only
                    // the module sheets.
                    excelPackage.Save();
                }
            }
            catch (Exception ex)
            {
                // The error is shown once, and the whole workbook is abandoned from that point.
                WindowController.Show(new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error));
            }
        }

        /// <summary>
        /// Writes one file per calibration run of a single module node, filling the template's
        /// first sheet in place and renaming it after the module. Each run has its own try block,
        /// so a failing run shows a message and the loop continues with the next run.
        /// </summary>
        public static void CreateModuleReport(ModuleCalTreeViewModel moduleCal, string directory, string prefix)
        {
            // Creates the directory if it does not exist.
            Directory.CreateDirectory(directory);

            // Same grouping by run as above, but here each key ends up in its own file.
            Dictionary<DeviceCalibrationViewModel, IList<CalibrationData>> calRuns = new Dictionary<DeviceCalibrationViewModel, IList<CalibrationData>>();
            foreach (ScannerSensorCalTreeViewModel scannerSensorCal in moduleCal.Children.Cast<ScannerSensorCalTreeViewModel>())
            {
                foreach (CalibrationData data in scannerSensorCal.Datas)
                {
                    if (!calRuns.ContainsKey(data.Cal))
                        calRuns.Add(data.Cal, new List<CalibrationData>());
                    calRuns[data.Cal].Add(data);
                }
            }

            foreach (KeyValuePair<DeviceCalibrationViewModel, IList<CalibrationData>> kvp in calRuns)
            {
                DeviceCalibrationViewModel calRun = kvp.Key;
                // Rows are ordered by sensor number. The query is deferred and is evaluated again
                // by each later enumeration.
                IEnumerable<CalibrationData> calDatas = kvp.Value.OrderBy(d => (d.Device as ScannerSensor).SensorNumber);

                // Evaluated once per run, though it depends only on the module. It applies the
                // same rule as the scanner name: the user string if the option is on and the
                // string is not blank, else the serial number.
                string moduleString = (UserOptions.FileUserString && !string.IsNullOrWhiteSpace(moduleCal.Module.UserString)) ? moduleCal.Module.UserString : moduleCal.Module.SerialNumber;

                // Each file takes the test date of its own run's first item, so runs taken at
                // different times get different file names.
                DateTime testDate = calDatas.First().TestDate;
                string basename = string.Format("{0}{4}{1}{4}{2}{4}{3}", prefix, moduleString, testDate.ToString("yyyy-MM-dd"), testDate.ToString("HH-mm-ss"), UserOptions.FileWordSeparator);
                string newfile = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(basename)), Extension);

                try
                {
                    // Save all the reports to the new file.
                    CalReport.CreateFileFromTemplate(CalTemplateFile, newfile);
                    using (ExcelPackage excelPackage = new ExcelPackage(new FileInfo(newfile)))
                    {
                        // The template sheet is filled directly rather than copied, so nothing
                        // needs deleting before Save.
                        ExcelWorksheet sheet = excelPackage.Workbook.Worksheets.First();

                        // The sheet is renamed without a uniqueness counter, since each run gets
                        // its own workbook.
                        sheet.Name = moduleString;

                        // Calls the private module writer, which needs calDatas to be non-empty.
                        // The grouping above guarantees that.
                        CreateModuleReport(sheet, moduleCal.Module, calRun, calDatas);

                        excelPackage.Save();
                    }
                }
                catch (Exception ex)
                {
                    // After the message, the foreach goes on to the next run.
                    WindowController.Show(new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error));
                }
            }
        }

        /// <summary>
        /// Fills one sheet for one module and one run. Column positions derive from the run's
        /// pressure count and UserOptions.CalShowError. The pass/fail verdict is gathered while the
        /// data rows are written and printed below them.
        /// </summary>
        private static void CreateModuleReport(ExcelWorksheet sheet, ScannerModule module, DeviceCalibrationViewModel calRun,
            IEnumerable<CalibrationData> calDatas)
        {
            // Reset again to FirstDataRow before the data loop. After the loop it keeps counting
            // down the sheet for the summary and pressure source rows.
            int rowNum = FirstDataRow;
            int colNum = FirstDataCol;
            // Starts true. Any counted failure clears it, and nothing sets it back.
            bool pass = true;

            // beforeErrorCol follows the result columns. With 3 pressures and errors shown, the
            // results are in columns 3–5, errors 6–8, Offset 9, Gain 10, As Left results 11–13, As
            // Left errors 14–16, As Left Offset 17 and As Left Gain 18.
            int beforeStartCol = colNum;
            int beforeErrorCol = colNum + calRun.Pressures.Count;

            // With CalShowError off, the error columns are skipped. For 3 pressures, Offset is 6,
            // Gain 7, As Left results 8–10, As Left Offset 11 and Gain 12. afterErrorCol then
            // equals afterCoefOffsetCol but is only used when errors are shown.
            int coefOffsetCol = colNum + calRun.Pressures.Count;
            if (UserOptions.CalShowError) coefOffsetCol += calRun.Pressures.Count;
            int coefGainCol = coefOffsetCol + 1;

            int afterStartCol = coefGainCol + 1;
            int afterErrorCol = afterStartCol + calRun.Pressures.Count;
            int afterCoefOffsetCol = afterStartCol + calRun.Pressures.Count;
            if (UserOptions.CalShowError) afterCoefOffsetCol += calRun.Pressures.Count;
            int afterCoefGainCol = afterCoefOffsetCol + 1;

            CalType calType;
            // Two or more pressures make a Full calibration and one makes a Zero calibration. None
            // means no pressure columns and no pass/fail section, with Offset and Gain in columns
            // 3 and 4.
            if (calRun.Pressures.Count > 1) calType = CalType.Full;
            else if (calRun.Pressures.Count == 1) calType = CalType.Zero;
            else calType = CalType.None;

            // A Full calibration puts its main date in row 9, leaving row 8 for the prior cal date
            // and row 10 for the due date. Other types use row 8 and clear rows 9 and 10.
            int calTestDateRow = (calType == CalType.Full) ? FirstDateRow + 1 : FirstDateRow;

            // The test date and the As Left decision both come from the first item, which is the
            // lowest sensor number. The method needs calDatas to be non-empty.
            CalibrationData data = calDatas.First();
            ScannerModule device = module;

            DateTime testDate = data.TestDate;
            // Unlike the test date, these dates come from the module, not from the run data.
            DateTime? calDate = device.CalDate;
            DateTime? priorCalDate = device.PriorCalDate;
            DateTime? calDueDate = device.CalDueDate;

            // DATA ONLY BEFORE
            // ALL AFTER BLANK

            bool singleBlock = (data.ValuesAfter.Count > 0 ? data.ValuesAfter.First().Value == null : data.OffsetAfter.Value == null) ? true : false;

            // Set scanner sheet labels
            sheet.Cells[ScannerSerialNumRow, HeadersCol].Value = module.Scanner.SerialNumber;
            // A blank user string clears both column 1, where the header labels sit, and the value
            // in column 4, so the row shows neither.
            if (string.IsNullOrWhiteSpace(module.Scanner.UserString))
            {
                sheet.Cells[ScannerUserStringRow, ToleranceHeaderCol].Value = "";
                sheet.Cells[ScannerUserStringRow, HeadersCol].Value = "";
            }
            else
            {
                // When the string is present, only the value is written, and column 1 keeps
                // whatever it already holds.
                sheet.Cells[ScannerUserStringRow, HeadersCol].Value = module.Scanner.UserString;
            }

            // Set module sheet labels
            sheet.Cells[ModuleSerialNumRow, HeadersCol].Value = module.SerialNumber;
            // The same rule applies to the module user string row.
            if (string.IsNullOrWhiteSpace(module.UserString))
            {
                sheet.Cells[ModuleUserStringRow, ToleranceHeaderCol].Value = "";
                sheet.Cells[ModuleUserStringRow, HeadersCol].Value = "";
            }
            else
            {
                sheet.Cells[ModuleUserStringRow, HeadersCol].Value = module.UserString;
            }

            // Set sheet dates
            if (calType == CalType.Full)
            {
                // CalDateChanged picks what is shown. Either the module's cal date appears
                // labelled "Cal Date:" with its due date in row 10, or the run's test date appears
                // labelled "Test Date:" with row 10 cleared, label included. A null cal or due
                // date is written as an empty string.
                if (module.CalDateChanged)
                {
                    sheet.Cells[calTestDateRow, HeadersCol].Value = (calDate == null) ? "" : calDate.Value.ToShortDateString();
                    sheet.Cells[calTestDateRow, ToleranceHeaderCol].Value = "Cal Date:";

                    sheet.Cells[NextDateRow, HeadersCol].Value = (calDueDate == null) ? "" : calDueDate.Value.ToShortDateString();
                }
                else
                {
                    sheet.Cells[calTestDateRow, HeadersCol].Value = testDate.ToShortDateString();
                    sheet.Cells[calTestDateRow, ToleranceHeaderCol].Value = "Test Date:";

                    sheet.Cells[NextDateRow, HeadersCol].Value = "";
                    sheet.Cells[NextDateRow, ToleranceHeaderCol].Value = "";
                }

                // Every full calibration shows the prior cal date in row 8, left blank when it is
                // null.
                sheet.Cells[PriorDateRow, HeadersCol].Value = (priorCalDate == null) ? "" : priorCalDate.Value.ToShortDateString();
            }
            else
            {
                // For Zero and None runs, the single date goes in row 8 labelled "Date:", using
                // the prior-date row. Rows 9 and 10 are then cleared in both columns so only one
                // date shows.
                sheet.Cells[calTestDateRow, ToleranceHeaderCol].Value = "Date:";
                sheet.Cells[calTestDateRow, HeadersCol].Value = testDate.ToShortDateString();

                sheet.Cells[calTestDateRow + 1, ToleranceHeaderCol].Value = "";
                sheet.Cells[calTestDateRow + 2, ToleranceHeaderCol].Value = "";

                sheet.Cells[calTestDateRow + 1, HeadersCol].Value = "";
                sheet.Cells[calTestDateRow + 2, HeadersCol].Value = "";
            }

            // Set sheet titles
            // As found title
            CalReport.SetMultiTitleCellStyle(sheet.Cells[HeadersRow - 2, beforeStartCol, HeadersRow - 2, coefGainCol]);
            // The As Found title spans from the first result column through the Gain column. For
            // example, 3 pressures with errors shown span columns 3 to 10 in row 12.
            sheet.Cells[HeadersRow - 2, beforeStartCol].Value = "As Found";

            // Reverify title
            if (!singleBlock)
            {
                // singleBlock is true when the first item's first after value is null, or, if it
                // has no after values, when its after offset is null. The whole sheet then omits
                // every As Left title, heading, value and border.
                CalReport.SetMultiTitleCellStyle(sheet.Cells[HeadersRow - 2, afterStartCol, HeadersRow - 2, afterCoefGainCol]);
                sheet.Cells[HeadersRow - 2, afterStartCol].Value = "As Left";
            }

            // Set column headers
            if (calType != CalType.None)
            {
                // Result and Error getting merged
                CalReport.SetMultiTitleCellStyle(sheet.Cells[HeadersRow - 1, beforeStartCol, HeadersRow - 1, beforeErrorCol - 1], true);
                // The merge ends at beforeErrorCol - 1, the last result column. This block is
                // skipped for None because with zero pressures that end would lie before the
                // start.
                sheet.Cells[HeadersRow - 1, beforeStartCol].Value = "Result";

                if (UserOptions.CalShowError)
                {
                    // The heading spans one column per pressure right after the results, columns 6
                    // to 8 for three pressures.
                    CalReport.SetMultiTitleCellStyle(sheet.Cells[HeadersRow - 1, beforeErrorCol, HeadersRow - 1, beforeErrorCol + calRun.Pressures.Count - 1], true);
                    sheet.Cells[HeadersRow - 1, beforeErrorCol].Value = "% Error";
                }

                // Result and Error getting merged
                if (!singleBlock)
                {
                    // The As Left Result heading spans the same count of columns, starting after
                    // the As Found Gain column.
                    CalReport.SetMultiTitleCellStyle(sheet.Cells[HeadersRow - 1, afterStartCol, HeadersRow - 1, afterErrorCol - 1], true);
                    sheet.Cells[HeadersRow - 1, afterStartCol].Value = "Result";

                    if (UserOptions.CalShowError)
                    {
                        // The As Left error heading ends one column before the As Left Offset
                        // column. With errors shown, that column equals afterErrorCol plus the
                        // pressure count minus one.
                        CalReport.SetMultiTitleCellStyle(sheet.Cells[HeadersRow - 1, afterErrorCol, HeadersRow - 1, afterCoefOffsetCol - 1], true);
                        sheet.Cells[HeadersRow - 1, afterErrorCol].Value = "% Error";
                    }
                }

                // Row 14 gets the pressure value above each result column and, when shown, each
                // error column. The same pressures label the As Left columns.
                for (int i = 0; i < calRun.Pressures.Count; i++)
                {
                    CalReport.SetTitleStyle(sheet.Cells[HeadersRow, beforeStartCol + i]);
                    sheet.Cells[HeadersRow, beforeStartCol + i].Value = calRun.Pressures[i].ToString();
                    if (UserOptions.CalShowError)
                    {
                        CalReport.SetTitleStyle(sheet.Cells[HeadersRow, beforeErrorCol + i]);
                        sheet.Cells[HeadersRow, beforeErrorCol + i].Value = string.Format("{0}", calRun.Pressures[i].ToString());
                    }

                    if (!singleBlock)
                    {
                        CalReport.SetTitleStyle(sheet.Cells[HeadersRow, afterStartCol + i]);
                        sheet.Cells[HeadersRow, afterStartCol + i].Value = calRun.Pressures[i].ToString();
                        if (UserOptions.CalShowError)
                        {
                            CalReport.SetTitleStyle(sheet.Cells[HeadersRow, afterErrorCol + i]);
                            sheet.Cells[HeadersRow, afterErrorCol + i].Value = string.Format("{0}", calRun.Pressures[i].ToString());
                        }
                    }
                }
            }

            // Coefficient headings are written for every calibration type, including None, where
            // they are the only data columns.
            CalReport.SetTitleStyle(sheet.Cells[HeadersRow, coefOffsetCol]);
            CalReport.SetTitleStyle(sheet.Cells[HeadersRow, coefGainCol]);
            sheet.Cells[HeadersRow, coefOffsetCol].Value = "Offset";
            sheet.Cells[HeadersRow, coefGainCol].Value = "Gain";
            CalReport.SetMultiTitleCellStyle(sheet.Cells[HeadersRow - 1, coefOffsetCol, HeadersRow - 1, coefGainCol]);
            sheet.Cells[HeadersRow - 1, coefOffsetCol].Value = "Coef";

            if (!singleBlock)
            {
                // The As Left coefficient headings mirror the As Found ones, in columns after the
                // As Left results and errors.
                CalReport.SetTitleStyle(sheet.Cells[HeadersRow, afterCoefOffsetCol]);
                CalReport.SetTitleStyle(sheet.Cells[HeadersRow, afterCoefGainCol]);
                sheet.Cells[HeadersRow, afterCoefOffsetCol].Value = "Offset";
                sheet.Cells[HeadersRow, afterCoefGainCol].Value = "Gain";
                CalReport.SetMultiTitleCellStyle(sheet.Cells[HeadersRow - 1, afterCoefOffsetCol, HeadersRow - 1, afterCoefGainCol]);
                sheet.Cells[HeadersRow - 1, afterCoefOffsetCol].Value = "Coef";
            }

            // Set data
            rowNum = FirstDataRow;
            // Writes one row per item, starting at row 15, in calDatas order.
            foreach (CalibrationData calData in calDatas)
            {
                // The item's device is cast with as, so it must be a ScannerSensor for the channel
                // and sensor numbers to be read.
                ScannerSensor scannerSensor = calData.Device as ScannerSensor;

                sheet.Cells[rowNum, ChannelCol].Value = scannerSensor.ChannelNumber;
                sheet.Cells[rowNum, SensorCol].Value = scannerSensor.SensorNumber;

                if (calType != CalType.None)
                {
                    // ValuesBefore and ValuesAfter are indexed by pressure position, so each must
                    // have at least Pressures.Count entries.
                    for (int i = 0; i < calRun.Pressures.Count; i++)
                    {
                        sheet.Cells[rowNum, beforeStartCol + i].Value = calData.ValuesBefore[i].Value;
                        // The value's Fail flag goes to SetNumberCellStyle together with the cell,
                        // so failing points can be styled differently.
                        CalReport.SetNumberCellStyle(sheet.Cells[rowNum, beforeStartCol + i], calData.ValuesBefore[i].Fail);

                        if (UserOptions.CalShowError)
                        {
                            // Error is held as a fraction and shown as a percent: 0.0025 becomes
                            // 0.25.
                            sheet.Cells[rowNum, beforeErrorCol + i].Value = calData.ValuesBefore[i].Error * 100;
                            CalReport.SetNumberCellStyle(sheet.Cells[rowNum, beforeErrorCol + i], calData.ValuesBefore[i].Fail);
                        }

                        // Without an As Left block, As Found failures decide the verdict. With
                        // one, only As Left failures count, and As Found failures leave pass
                        // unchanged.
                        if (singleBlock && calData.ValuesBefore[i].Fail)
                            pass = false;

                        if (!singleBlock)
                        {
                            sheet.Cells[rowNum, afterStartCol + i].Value = calData.ValuesAfter[i].Value;
                            CalReport.SetNumberCellStyle(sheet.Cells[rowNum, afterStartCol + i], calData.ValuesAfter[i].Fail);

                            if (UserOptions.CalShowError)
                            {
                                sheet.Cells[rowNum, afterErrorCol + i].Value = calData.ValuesAfter[i].Error * 100;
                                CalReport.SetNumberCellStyle(sheet.Cells[rowNum, afterErrorCol + i], calData.ValuesAfter[i].Fail);
                            }

                            // Any failing As Left point on any row fails the whole sheet.
                            if (calData.ValuesAfter[i].Fail)
                                pass = false;
                        }


                    }
                }

                // The As Found coefficients are styled without a fail flag and never affect pass.
                sheet.Cells[rowNum, coefOffsetCol].Value = calData.OffsetBefore.Value;
                sheet.Cells[rowNum, coefGainCol].Value = calData.GainBefore.Value;
                CalReport.SetNumberCellStyle(sheet.Cells[rowNum, coefOffsetCol]);
                CalReport.SetNumberCellStyle(sheet.Cells[rowNum, coefGainCol]);

                if (!singleBlock)
                {
                    // The As Left offset and gain cells carry their Fail flags, and either flag
                    // fails the sheet.
                    sheet.Cells[rowNum, afterCoefOffsetCol].Value = calData.OffsetAfter.Value;
                    sheet.Cells[rowNum, afterCoefGainCol].Value = calData.GainAfter.Value;
                    CalReport.SetNumberCellStyle(sheet.Cells[rowNum, afterCoefGainCol], calData.GainAfter.Fail);

                    if (calData.GainAfter.Fail)
                        pass = false;

                    CalReport.SetNumberCellStyle(sheet.Cells[rowNum, afterCoefOffsetCol], calData.OffsetAfter.Fail);

                    if (calData.OffsetAfter.Fail)
                        pass = false;
                }

                rowNum++;
            }

            // Set borders
            int lastRow = FirstDataRow + calDatas.Count() - 1;
            // lastRow is FirstDataRow + n - 1, so 8 sensors end at row 22. Borders run from header
            // row 14 down to it: a thin left edge on Offset and a thick right edge on Gain.
            sheet.Cells[HeadersRow, coefOffsetCol, lastRow, coefOffsetCol].Style.Border.Left.Style = ExcelBorderStyle.Thin;
            sheet.Cells[HeadersRow, coefGainCol, lastRow, coefGainCol].Style.Border.Right.Style = ExcelBorderStyle.Thick;

            // A thick edge after the sensor column sets the identity columns apart from the data.
            // The first error column gets a thin left edge only when errors are shown.
            sheet.Cells[HeadersRow, SensorCol, lastRow, SensorCol].Style.Border.Right.Style = ExcelBorderStyle.Thick;
            if (UserOptions.CalShowError) sheet.Cells[HeadersRow, beforeErrorCol, lastRow, beforeErrorCol].Style.Border.Left.Style = ExcelBorderStyle.Thin;

            if (!singleBlock)
            {
                // With an As Left block, a thick left edge on the first result column and edges
                // around the As Left coefficients separate the two blocks.
                sheet.Cells[HeadersRow, beforeStartCol, lastRow, beforeStartCol].Style.Border.Left.Style = ExcelBorderStyle.Thick;
                sheet.Cells[HeadersRow, afterCoefOffsetCol, lastRow, afterCoefOffsetCol].Style.Border.Left.Style = ExcelBorderStyle.Thin;
                sheet.Cells[HeadersRow, afterCoefGainCol, lastRow, afterCoefGainCol].Style.Border.Right.Style = ExcelBorderStyle.Thick;
                if (UserOptions.CalShowError) sheet.Cells[HeadersRow, afterErrorCol, lastRow, afterErrorCol].Style.Border.Left.Style = ExcelBorderStyle.Thin;
            }

            // After the loop rowNum is lastRow + 1, so this step leaves one blank row. With 8
            // sensors the criteria heading lands in row 24, the tolerances in 25–27 and the result
            // in 28.
            rowNum++;
            // The summary appears only when CalFlagFailed is set and the run had pressure points.
            // pass may already be false even when the summary is skipped.
            if (UserOptions.CalFlagFailed && calType != CalType.None)
            {
                // PASS / FAIL
                CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ToleranceHeaderCol, rowNum, ToleranceUnitCol], true, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[rowNum, ToleranceHeaderCol].Value = "Pass/Fail Criteria";

                rowNum++;
                CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ToleranceHeaderCol, rowNum, ToleranceValueCol - 1], false, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[rowNum, ToleranceHeaderCol].Value = "Output Tolerance:";
                // Tolerances are held as fractions and shown times 100, so 0.001 appears as 0.1
                // %FS.
                sheet.Cells[rowNum, ToleranceValueCol].Value = UserOptions.CalFailTolerance * 100; // Report is in percent
                sheet.Cells[rowNum, ToleranceUnitCol].Value = "%FS";

                rowNum++;
                CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ToleranceHeaderCol, rowNum, ToleranceValueCol - 1], false, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[rowNum, ToleranceHeaderCol].Value = "Offset Tolerance:";
                sheet.Cells[rowNum, ToleranceValueCol].Value = UserOptions.CalOffsetFailTolerance * 100; // Report is in percent
                sheet.Cells[rowNum, ToleranceUnitCol].Value = "%FS";

                rowNum++;
                CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ToleranceHeaderCol, rowNum, ToleranceValueCol - 1], false, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[rowNum, ToleranceHeaderCol].Value = "Gain Tolerance:";
                sheet.Cells[rowNum, ToleranceValueCol].Value = UserOptions.CalGainFailTolerance * 100; // Report is in percent
                // Gain tolerance is given in plain percent, not percent of full scale.
                sheet.Cells[rowNum, ToleranceUnitCol].Value = "%";

                rowNum++;
                // Result
                CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ToleranceHeaderCol, rowNum, ToleranceValueCol - 1], true, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[rowNum, ToleranceHeaderCol].Value = "Test Result:";

                // Set Pass/Fail value in color coded cell
                CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ToleranceValueCol, rowNum, ToleranceUnitCol], true, ExcelHorizontalAlignment.CenterContinuous);
                // Only FAIL gets the solid red fill. PASS keeps whatever style SetMultiCellStyle
                // applied to the two cells.
                if (pass)
                {
                    sheet.Cells[rowNum, ToleranceValueCol].Value = "PASS";
                }
                else
                {
                    sheet.Cells[rowNum, ToleranceValueCol].Value = "FAIL";
                    sheet.Cells[rowNum, ToleranceValueCol, rowNum, ToleranceUnitCol].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    sheet.Cells[rowNum, ToleranceValueCol, rowNum, ToleranceUnitCol].Style.Fill.BackgroundColor.SetColor(Color.Red);
                }

                rowNum++;
            }

            // Pressure source rows are written only when the run carries a PSource, and they start
            // after one blank row.
            PressureSourceInfo psource = calRun.PSource;

            if (psource != null)
            {
                rowNum++;
                // The heading is written only if at least one of the three fields will follow, so
                // an empty PSource leaves just the blank row.
                if (!string.IsNullOrWhiteSpace(psource.SerialNumber) ||
                    !string.IsNullOrWhiteSpace(psource.TrackingNumber) ||
                    psource.CalDue != null)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ControllerHeaderCol, rowNum, ControllerValColEnd], true, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rowNum, ControllerHeaderCol].Value = "Pressure Controller";

                    rowNum++;
                }

                if (!string.IsNullOrWhiteSpace(psource.SerialNumber))
                {
                    // Each present field takes the next row, with the label in columns 1–3 and the
                    // value in 4–5, so absent fields leave no gaps.
                    CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ControllerHeaderCol, rowNum, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rowNum, ControllerHeaderCol].Value = "Serial Number:";

                    CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ControllerValCol, rowNum, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rowNum, ControllerValCol].Value = psource.SerialNumber;

                    rowNum++;
                }

                if (!string.IsNullOrWhiteSpace(psource.TrackingNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ControllerHeaderCol, rowNum, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rowNum, ControllerHeaderCol].Value = "Tracking Number:";

                    CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ControllerValCol, rowNum, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rowNum, ControllerValCol].Value = psource.TrackingNumber;

                    rowNum++;
                }

                if (psource.CalDue != null)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ControllerHeaderCol, rowNum, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rowNum, ControllerHeaderCol].Value = "Calibration Due:";

                    CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ControllerValCol, rowNum, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    // The due date is stored as short-date text, not as a date value.
                    sheet.Cells[rowNum, ControllerValCol].Value = psource.CalDue.Value.ToShortDateString();

                    rowNum++;
                }
            }
        }

        /// <summary>
        /// The scanner-level counterpart uses the same layout, verdict and summary rules. It
        /// differs in three ways: the module header rows are cleared, rows can span several modules
        /// in calDatas order, and the dates come from the module of the first item.
        /// </summary>
        private static void CreateScannerReport(ExcelWorksheet sheet, Scanner scanner, DeviceCalibrationViewModel calRun,
            IEnumerable<CalibrationData> calDatas)
        {
            int rowNum = FirstDataRow;
            int colNum = FirstDataCol;
            bool pass = true;

            int beforeStartCol = colNum;
            // The column arithmetic matches the module writer. For example, 2 pressures with
            // errors hidden give results 3–4, Offset 5, Gain 6, As Left results 7–8, Offset 9 and
            // Gain 10.
            int beforeErrorCol = colNum + calRun.Pressures.Count;

            int coefOffsetCol = colNum + calRun.Pressures.Count;
            if (UserOptions.CalShowError) coefOffsetCol += calRun.Pressures.Count;
            int coefGainCol = coefOffsetCol + 1;

            int afterStartCol = coefGainCol + 1;
            int afterErrorCol = afterStartCol + calRun.Pressures.Count;
            int afterCoefOffsetCol = afterStartCol + calRun.Pressures.Count;
            if (UserOptions.CalShowError) afterCoefOffsetCol += calRun.Pressures.Count;
            int afterCoefGainCol = afterCoefOffsetCol + 1;

            CalType calType;
            // The same pressure-count rule sets the calibration type and the date layout.
            if (calRun.Pressures.Count > 1) calType = CalType.Full;
            else if (calRun.Pressures.Count == 1) calType = CalType.Zero;
            else calType = CalType.None;

            int calTestDateRow = (calType == CalType.Full) ? FirstDateRow + 1 : FirstDateRow;

            CalibrationData data = calDatas.First();
            // The cal dates and CalDateChanged come from the module of the first item. The caller
            // orders by channel, so this is the module of the lowest channel number, and a sheet
            // spanning several modules shows only that module's dates.
            ScannerModule device = ((data.Device as ScannerSensor).ScannerModule);

            DateTime testDate = data.TestDate;
            DateTime? calDate = device.CalDate;
            DateTime? priorCalDate = device.PriorCalDate;
            DateTime? calDueDate = device.CalDueDate;

            // DATA ONLY BEFORE
            // ALL AFTER BLANK

            bool singleBlock = (data.ValuesAfter.Count > 0 ? data.ValuesAfter.First().Value == null : data.OffsetAfter.Value == null) ? true : false;

            // Set scanner sheet labels
            sheet.Cells[ScannerSerialNumRow, HeadersCol].Value = scanner.SerialNumber;
            // The same blank-user-string rule as the module writer applies to the scanner row.
            if (string.IsNullOrWhiteSpace(scanner.UserString))
            {
                sheet.Cells[ScannerUserStringRow, ToleranceHeaderCol].Value = "";
                sheet.Cells[ScannerUserStringRow, HeadersCol].Value = "";
            }
            else
            {
                sheet.Cells[ScannerUserStringRow, HeadersCol].Value = scanner.UserString;
            }

            // Set module sheet labels
            sheet.Cells[ModuleSerialNumRow, ToleranceHeaderCol].Value = "";
            // Both module rows are blanked, labels included, because the sheet covers the whole
            // scanner.
            sheet.Cells[ModuleSerialNumRow, HeadersCol].Value = "";
            sheet.Cells[ModuleUserStringRow, ToleranceHeaderCol].Value = "";
            sheet.Cells[ModuleUserStringRow, HeadersCol].Value = "";

            // Set sheet dates
            if (calType == CalType.Full)
            {
                // The Cal Date versus Test Date choice follows the first item's module, as in the
                // module writer.
                if (device.CalDateChanged)
                {
                    sheet.Cells[calTestDateRow, HeadersCol].Value = (calDate == null) ? "" : calDate.Value.ToShortDateString();
                    sheet.Cells[calTestDateRow, ToleranceHeaderCol].Value = "Cal Date:";

                    sheet.Cells[NextDateRow, HeadersCol].Value = (calDueDate == null) ? "" : calDueDate.Value.ToShortDateString();
                }
                else
                {
                    sheet.Cells[calTestDateRow, HeadersCol].Value = testDate.ToShortDateString();
                    sheet.Cells[calTestDateRow, ToleranceHeaderCol].Value = "Test Date:";

                    sheet.Cells[NextDateRow, HeadersCol].Value = "";
                    sheet.Cells[NextDateRow, ToleranceHeaderCol].Value = "";
                }

                sheet.Cells[PriorDateRow, HeadersCol].Value = (priorCalDate == null) ? "" : priorCalDate.Value.ToShortDateString();
            }
            else
            {
                // Here the single date is labelled "Test Date:", where the module writer uses
                // "Date:".
                sheet.Cells[calTestDateRow, ToleranceHeaderCol].Value = "Test Date:";
                sheet.Cells[calTestDateRow, HeadersCol].Value = testDate.ToShortDateString();

                sheet.Cells[calTestDateRow + 1, ToleranceHeaderCol].Value = "";
                sheet.Cells[calTestDateRow + 2, ToleranceHeaderCol].Value = "";

                sheet.Cells[calTestDateRow + 1, HeadersCol].Value = "";
                sheet.Cells[calTestDateRow + 2, HeadersCol].Value = "";
            }

            // Set sheet titles
            // As found title
            CalReport.SetMultiTitleCellStyle(sheet.Cells[HeadersRow - 2, beforeStartCol, HeadersRow - 2, coefGainCol]);
            // The As Found title spans from column 3 through the As Found Gain column.
            sheet.Cells[HeadersRow - 2, beforeStartCol].Value = "As Found";

            // Reverify title
            if (!singleBlock)
            {
                // The As Left title appears only when the first item has after values, as decided
                // by singleBlock.
                CalReport.SetMultiTitleCellStyle(sheet.Cells[HeadersRow - 2, afterStartCol, HeadersRow - 2, afterCoefGainCol]);
                sheet.Cells[HeadersRow - 2, afterStartCol].Value = "As Left";
            }

            // Set column headers
            if (calType != CalType.None)
            {
                // Result and Error getting merged
                CalReport.SetMultiTitleCellStyle(sheet.Cells[HeadersRow - 1, beforeStartCol, HeadersRow - 1, beforeErrorCol - 1], true);
                // Skipped for None, where the result range would end before it starts.
                sheet.Cells[HeadersRow - 1, beforeStartCol].Value = "Result";

                if (UserOptions.CalShowError)
                {
                    CalReport.SetMultiTitleCellStyle(sheet.Cells[HeadersRow - 1, beforeErrorCol, HeadersRow - 1, beforeErrorCol + calRun.Pressures.Count - 1], true);
                    sheet.Cells[HeadersRow - 1, beforeErrorCol].Value = "% Error";
                }

                // Result and Error getting merged
                if (!singleBlock)
                {
                    CalReport.SetMultiTitleCellStyle(sheet.Cells[HeadersRow - 1, afterStartCol, HeadersRow - 1, afterErrorCol - 1], true);
                    sheet.Cells[HeadersRow - 1, afterStartCol].Value = "Result";

                    if (UserOptions.CalShowError)
                    {
                        // The As Left error heading ends just before the As Left Offset column.
                        CalReport.SetMultiTitleCellStyle(sheet.Cells[HeadersRow - 1, afterErrorCol, HeadersRow - 1, afterCoefOffsetCol - 1], true);
                        sheet.Cells[HeadersRow - 1, afterErrorCol].Value = "% Error";
                    }
                }

                // Pressure values label each result and error column in both blocks.
                for (int i = 0; i < calRun.Pressures.Count; i++)
                {
                    CalReport.SetTitleStyle(sheet.Cells[HeadersRow, beforeStartCol + i]);
                    sheet.Cells[HeadersRow, beforeStartCol + i].Value = calRun.Pressures[i].ToString();
                    if (UserOptions.CalShowError)
                    {
                        CalReport.SetTitleStyle(sheet.Cells[HeadersRow, beforeErrorCol + i]);
                        sheet.Cells[HeadersRow, beforeErrorCol + i].Value = string.Format("{0}", calRun.Pressures[i].ToString());
                    }

                    if (!singleBlock)
                    {
                        CalReport.SetTitleStyle(sheet.Cells[HeadersRow, afterStartCol + i]);
                        sheet.Cells[HeadersRow, afterStartCol + i].Value = calRun.Pressures[i].ToString();
                        if (UserOptions.CalShowError)
                        {
                            CalReport.SetTitleStyle(sheet.Cells[HeadersRow, afterErrorCol + i]);
                            sheet.Cells[HeadersRow, afterErrorCol + i].Value = string.Format("{0}", calRun.Pressures[i].ToString());
                        }
                    }
                }
            }

            // Written for every calibration type, including None, where Offset and Gain sit in
            // columns 3 and 4.
            CalReport.SetTitleStyle(sheet.Cells[HeadersRow, coefOffsetCol]);
            CalReport.SetTitleStyle(sheet.Cells[HeadersRow, coefGainCol]);
            sheet.Cells[HeadersRow, coefOffsetCol].Value = "Offset";
            sheet.Cells[HeadersRow, coefGainCol].Value = "Gain";
            CalReport.SetMultiTitleCellStyle(sheet.Cells[HeadersRow - 1, coefOffsetCol, HeadersRow - 1, coefGainCol]);
            sheet.Cells[HeadersRow - 1, coefOffsetCol].Value = "Coef";

            if (!singleBlock)
            {
                CalReport.SetTitleStyle(sheet.Cells[HeadersRow, afterCoefOffsetCol]);
                CalReport.SetTitleStyle(sheet.Cells[HeadersRow, afterCoefGainCol]);
                sheet.Cells[HeadersRow, afterCoefOffsetCol].Value = "Offset";
                sheet.Cells[HeadersRow, afterCoefGainCol].Value = "Gain";
                CalReport.SetMultiTitleCellStyle(sheet.Cells[HeadersRow - 1, afterCoefOffsetCol, HeadersRow - 1, afterCoefGainCol]);
                sheet.Cells[HeadersRow - 1, afterCoefOffsetCol].Value = "Coef";
            }

            // Set data
            rowNum = FirstDataRow;
            // One row per item from row 15. With the caller's channel ordering, rows from
            // different modules interleave by channel.
            foreach (CalibrationData calData in calDatas)
            {
                ScannerSensor scannerSensor = calData.Device as ScannerSensor;

                // Both numbers come from the device, cast with as to ScannerSensor.
                sheet.Cells[rowNum, ChannelCol].Value = scannerSensor.ChannelNumber;
                sheet.Cells[rowNum, SensorCol].Value = scannerSensor.SensorNumber;

                if (calType != CalType.None)
                {
                    // Each item's value lists must cover every pressure index.
                    for (int i = 0; i < calRun.Pressures.Count; i++)
                    {
                        sheet.Cells[rowNum, beforeStartCol + i].Value = calData.ValuesBefore[i].Value;
                        CalReport.SetNumberCellStyle(sheet.Cells[rowNum, beforeStartCol + i], calData.ValuesBefore[i].Fail);

                        if (UserOptions.CalShowError)
                        {
                            // The fraction is shown as a percent: 0.0125 becomes 1.25.
                            sheet.Cells[rowNum, beforeErrorCol + i].Value = calData.ValuesBefore[i].Error * 100;
                            CalReport.SetNumberCellStyle(sheet.Cells[rowNum, beforeErrorCol + i], calData.ValuesBefore[i].Fail);
                        }

                        // As Found failures count only when there is no As Left block.
                        if (singleBlock && calData.ValuesBefore[i].Fail)
                            pass = false;

                        if (!singleBlock)
                        {
                            sheet.Cells[rowNum, afterStartCol + i].Value = calData.ValuesAfter[i].Value;
                            CalReport.SetNumberCellStyle(sheet.Cells[rowNum, afterStartCol + i], calData.ValuesAfter[i].Fail);

                            if (UserOptions.CalShowError)
                            {
                                sheet.Cells[rowNum, afterErrorCol + i].Value = calData.ValuesAfter[i].Error * 100;
                                CalReport.SetNumberCellStyle(sheet.Cells[rowNum, afterErrorCol + i], calData.ValuesAfter[i].Fail);
                            }

                            // With an As Left block, any failing As Left point fails the sheet.
                            if (calData.ValuesAfter[i].Fail)
                                pass = false;
                        }


                    }
                }

                // As Found coefficients never change the verdict.
                sheet.Cells[rowNum, coefOffsetCol].Value = calData.OffsetBefore.Value;
                sheet.Cells[rowNum, coefGainCol].Value = calData.GainBefore.Value;
                CalReport.SetNumberCellStyle(sheet.Cells[rowNum, coefOffsetCol]);
                CalReport.SetNumberCellStyle(sheet.Cells[rowNum, coefGainCol]);

                if (!singleBlock)
                {
                    sheet.Cells[rowNum, afterCoefOffsetCol].Value = calData.OffsetAfter.Value;
                    sheet.Cells[rowNum, afterCoefGainCol].Value = calData.GainAfter.Value;
                    // The As Left gain and offset Fail flags both style their cells and clear
                    // pass.
                    CalReport.SetNumberCellStyle(sheet.Cells[rowNum, afterCoefGainCol], calData.GainAfter.Fail);

                    if (calData.GainAfter.Fail)
                        pass = false;

                    CalReport.SetNumberCellStyle(sheet.Cells[rowNum, afterCoefOffsetCol], calData.OffsetAfter.Fail);

                    if (calData.OffsetAfter.Fail)
                        pass = false;
                }

                rowNum++;
            }

            // Set borders
            int lastRow = FirstDataRow + calDatas.Count() - 1;
            // Borders span from row 14 to lastRow, so 5 sensors end at row 19.
            sheet.Cells[HeadersRow, coefOffsetCol, lastRow, coefOffsetCol].Style.Border.Left.Style = ExcelBorderStyle.Thin;
            sheet.Cells[HeadersRow, coefGainCol, lastRow, coefGainCol].Style.Border.Right.Style = ExcelBorderStyle.Thick;
            // A thick edge closes the channel and sensor columns.
            sheet.Cells[HeadersRow, SensorCol, lastRow, SensorCol].Style.Border.Right.Style = ExcelBorderStyle.Thick;
            if (UserOptions.CalShowError) sheet.Cells[HeadersRow, beforeErrorCol, lastRow, beforeErrorCol].Style.Border.Left.Style = ExcelBorderStyle.Thin;

            if (!singleBlock)
            {
                // Extra edges mark the As Left block only when it exists.
                sheet.Cells[HeadersRow, beforeStartCol, lastRow, beforeStartCol].Style.Border.Left.Style = ExcelBorderStyle.Thick;
                sheet.Cells[HeadersRow, afterCoefOffsetCol, lastRow, afterCoefOffsetCol].Style.Border.Left.Style = ExcelBorderStyle.Thin;
                sheet.Cells[HeadersRow, afterCoefGainCol, lastRow, afterCoefGainCol].Style.Border.Right.Style = ExcelBorderStyle.Thick;
                if (UserOptions.CalShowError) sheet.Cells[HeadersRow, afterErrorCol, lastRow, afterErrorCol].Style.Border.Left.Style = ExcelBorderStyle.Thin;
            }

            // Leaves one blank row between the data and the summary.
            rowNum++;
            // Skipped for None runs and when CalFlagFailed is off, even if pass is false.
            if (UserOptions.CalFlagFailed && calType != CalType.None)
            {
                // PASS / FAIL
                CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ToleranceHeaderCol, rowNum, ToleranceUnitCol], true, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[rowNum, ToleranceHeaderCol].Value = "Pass/Fail Criteria";

                rowNum++;
                CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ToleranceHeaderCol, rowNum, ToleranceValueCol - 1], false, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[rowNum, ToleranceHeaderCol].Value = "Output Tolerance:";
                // The output tolerance is shown as a percent of full scale.
                sheet.Cells[rowNum, ToleranceValueCol].Value = UserOptions.CalFailTolerance * 100; // Report is in percent
                sheet.Cells[rowNum, ToleranceUnitCol].Value = "%FS";

                rowNum++;
                CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ToleranceHeaderCol, rowNum, ToleranceValueCol - 1], false, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[rowNum, ToleranceHeaderCol].Value = "Offset Tolerance:";
                sheet.Cells[rowNum, ToleranceValueCol].Value = UserOptions.CalOffsetFailTolerance * 100; // Report is in percent
                sheet.Cells[rowNum, ToleranceUnitCol].Value = "%FS";

                rowNum++;
                CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ToleranceHeaderCol, rowNum, ToleranceValueCol - 1], false, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[rowNum, ToleranceHeaderCol].Value = "Gain Tolerance:";
                // The gain tolerance is shown in plain percent.
                sheet.Cells[rowNum, ToleranceValueCol].Value = UserOptions.CalGainFailTolerance * 100; // Report is in percent
                sheet.Cells[rowNum, ToleranceUnitCol].Value = "%";

                rowNum++;
                // Result
                CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ToleranceHeaderCol, rowNum, ToleranceValueCol - 1], true, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[rowNum, ToleranceHeaderCol].Value = "Test Result:";

                // Set Pass/Fail value in color coded cell
                CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ToleranceValueCol, rowNum, ToleranceUnitCol], true, ExcelHorizontalAlignment.CenterContinuous);
                // PASS or FAIL reflects only the failures counted above. FAIL also gets a red fill
                // across the value and unit cells.
                if (pass)
                {
                    sheet.Cells[rowNum, ToleranceValueCol].Value = "PASS";
                }
                else
                {
                    sheet.Cells[rowNum, ToleranceValueCol].Value = "FAIL";
                    sheet.Cells[rowNum, ToleranceValueCol, rowNum, ToleranceUnitCol].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    sheet.Cells[rowNum, ToleranceValueCol, rowNum, ToleranceUnitCol].Style.Fill.BackgroundColor.SetColor(Color.Red);
                }

                rowNum++;
            }

            // The pressure source section is optional and follows the summary, or the data when no
            // summary is shown.
            PressureSourceInfo psource = calRun.PSource;

            if (psource != null)
            {
                rowNum++;
                // The heading is written only when some field follows.
                if (!string.IsNullOrWhiteSpace(psource.SerialNumber) ||
                    !string.IsNullOrWhiteSpace(psource.TrackingNumber) ||
                    psource.CalDue != null)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ControllerHeaderCol, rowNum, ControllerValColEnd], true, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rowNum, ControllerHeaderCol].Value = "Pressure Controller";

                    rowNum++;
                }

                if (!string.IsNullOrWhiteSpace(psource.SerialNumber))
                {
                    // ControllerValColEnd - 2 is column 3, so the label spans columns 1 to 3 and
                    // the value spans 4 to 5.
                    CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ControllerHeaderCol, rowNum, ControllerValColEnd - 2], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rowNum, ControllerHeaderCol].Value = "Serial Number:";

                    CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ControllerValCol, rowNum, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rowNum, ControllerValCol].Value = psource.SerialNumber;

                    rowNum++;
                }

                if (!string.IsNullOrWhiteSpace(psource.TrackingNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ControllerHeaderCol, rowNum, ControllerValColEnd - 2], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rowNum, ControllerHeaderCol].Value = "Tracking Number:";

                    CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ControllerValCol, rowNum, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rowNum, ControllerValCol].Value = psource.TrackingNumber;

                    rowNum++;
                }

                if (psource.CalDue != null)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ControllerHeaderCol, rowNum, ControllerValColEnd - 2], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rowNum, ControllerHeaderCol].Value = "Calibration Due:";

                    CalReport.SetMultiCellStyle(sheet.Cells[rowNum, ControllerValCol, rowNum, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    // The due date is written as short-date text, after any serial and tracking
                    // rows that are present.
                    sheet.Cells[rowNum, ControllerValCol].Value = psource.CalDue.Value.ToShortDateString();

                    rowNum++;
                }
            }
        }
    }
}
