/*
 * Fills Excel calibration reports for DAQ sensors, using EPPlus on workbooks created from an .xlsx
 * template. CreateSensorReport writes one file per calibration of a single sensor. CreateDaqReport
 * writes one file for a whole DAQ, with one sheet per sensor calibration copied from the
 * template's first sheet, and then deletes that first sheet. Both build the file name from prefix,
 * device name and test date and time, create the file through CalReport, and pass each worksheet
 * to CreateDaqSensorReport. That method derives a column layout from the pressure count and user
 * options, then writes headers, data, borders, pass/fail criteria and pressure-controller details.
 * Exceptions raised while writing a file are shown in an error window instead of propagating.
 */
using Ixbelio.Framework;
using Ixbelio.Measurement;
using Ixbelio.WpfControls;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Fixed 1-based EPPlus row and column positions of the template sheet, plus the report
    /// builders that fill them; rows 13 and 14 (group titles) are hard-coded in
    /// CreateDaqSensorReport.
    /// </summary>
    public static class DaqSensorCalReport
    {
        /// <summary>
        /// Template workbook name handed to CalReport.CreateFileFromTemplate before each report
        /// file is opened with ExcelPackage.
        /// </summary>
        private const string CalTemplateFile = "DAQ Sensor Cal Template.xlsx";
        /// <summary>
        /// Path.ChangeExtension puts this extension on the cleaned file name, replacing any text
        /// after its last dot.
        /// </summary>
        private const string Extension = ".xlsx";

        /// <summary>
        /// Header block rows: labels sit in column 1 and values in HeadersCol; a row's label cell
        /// is blanked when its value is left empty.
        /// </summary>
        private const int DaqSerialNumRow = 5;
        private const int DaqUserStringRow = 6;
        private const int SensorSerialNumRow = 7;
        private const int SensorUserStringRow = 8;
        private const int FirstDateRow = 9;
        /// <summary>
        /// Shares row 9 with the test date of a non-Full calibration; a Full calibration uses row
        /// 10 for its test or cal date and NextDateRow for the due date.
        /// </summary>
        private const int PriorDateRow = 9;
        private const int NextDateRow = 11;

        /// <summary>
        /// Value column of the header block (rows 5 to 11), not a column of HeadersRow.
        /// </summary>
        private const int HeadersCol = 4;
        /// <summary>
        /// Row of per-column headings (pressures, Offset, Gain) under the group titles in rows 13
        /// and 14.
        /// </summary>
        private const int HeadersRow = 15;

        /// <summary>
        /// Only this one data row is written; the pass/fail and controller blocks follow it after a
        /// blank row.
        /// </summary>
        private const int FirstDataRow = 16;
        private const int FirstDataCol = 1;

        /// <summary>
        /// Tolerance labels are merged across columns 1 to 3, with the value in column 4 and the
        /// unit in column 5.
        /// </summary>
        private const int ToleranceHeaderCol = 1;
        private const int ToleranceValueCol = 4;
        private const int ToleranceUnitCol = 5;

        /// <summary>
        /// Controller labels are merged across columns 1 to 3, and values are merged across
        /// ControllerValCol to ControllerValColEnd.
        /// </summary>
        private const int ControllerHeaderCol = 1;
        private const int ControllerValCol = 4;
        private const int ControllerValColEnd = 5;

        /// <summary>
        /// Writes one workbook per entry of sensorCal.Datas into directory, each holding a single
        /// sheet named after the sensor's serial number.
        /// </summary>
        public static void CreateSensorReport(DaqSensorCalTreeViewModel sensorCal, string directory, string prefix)
        {
            // Creates the directory and any missing parents; nothing happens if it already exists.
            Directory.CreateDirectory(directory);

            // Create report for each calibration
            foreach (var calData in sensorCal.Datas)
            {
                // Create file name
                var sensorName = UserOptions.FileUserString && !string.IsNullOrWhiteSpace(sensorCal.Sensor.UserString) ? sensorCal.Sensor.UserString : sensorCal.Sensor.SerialNumber;
                var dateTime = calData.TestDate;
                // Joins prefix, name, date and time with the configured separator, e.g. prefix
                // "Cal", sensor "SN1" and separator "_" give "Cal_SN1_yyyy-MM-dd_HH-mm-ss"; two
                // calibrations of one sensor within the same second get the same name.
                var fileName = string.Format("{0}{4}{1}{4}{2}{4}{3}", prefix, sensorName, dateTime.ToString("yyyy-MM-dd"), dateTime.ToString("HH-mm-ss"), UserOptions.FileWordSeparator);
                // Only the file name part is cleaned, so the directory path is used unchanged.
                var filePath = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(fileName)), Extension);

                // Create file
                try
                {
                    // The file has to exist before ExcelPackage opens it, so it is created from
                    // the template first.
                    CalReport.CreateFileFromTemplate(CalTemplateFile, filePath);

                    using (var excel = new ExcelPackage(new FileInfo(filePath)))
                    {
                        var sheet = excel.Workbook.Worksheets.First();
                        // The sheet is always named by serial number, even when the file name uses
                        // the user string.
                        sheet.Name = sensorCal.Sensor.SerialNumber;
                        // Fills the sheet in memory; nothing reaches disk until Save.
                        CreateDaqSensorReport(sheet, sensorCal.Sensor, calData);
                        excel.Save();
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one calibration is reported and the loop goes on to the next
                    // one.
                    WindowController.Show(new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error, false), true);
                }
            }
        }

        /// <summary>
        /// Writes one workbook for a DAQ, with one sheet per calibration of each child sensor,
        /// ordered by channel number.
        /// </summary>
        public static void CreateDaqReport(IEnumerable<DaqCalTreeViewModel> daqCals, string directory, string prefix)
        {
            // Make sure all the DAQ's equal
            Daq daq = null;
            // Every entry must refer to the same Daq (compared with !=); otherwise an
            // ArgumentException is thrown before anything is written, outside the try block below.
            foreach (DaqCalTreeViewModel dcal in daqCals)
            {
                if (daq == null) daq = dcal.Daq;
                else if (daq != dcal.Daq) throw new ArgumentException("All DAQs must be the same", "sensorCals");
            }

            // Create directory
            Directory.CreateDirectory(directory);

            // Get the first sensor cal, assume they are all the same caltype and have the same viewmodels
            var sensorCals = daqCals.SelectMany(sc => sc.Children).Cast<DaqSensorCalTreeViewModel>();
            // Children are cast to DaqSensorCalTreeViewModel, so a child of any other type throws
            // here; the first sensor with data supplies the date used in the file name.
            var firstSensorCal = sensorCals.Where(sc => sc.Datas.Count > 0).FirstOrDefault();
            // Returns without writing a workbook when no sensor has calibration data, including
            // when daqCals is empty; the directory has already been created by then. If a sensor
            // is found, daq is non-null because some entry was visited.
            if (firstSensorCal == null) return;

            // Create file name
            var daqName = UserOptions.FileUserString && !string.IsNullOrWhiteSpace(daq.UserString) ? daq.UserString : daq.SerialNumber;
            // The file time comes from the first sensor with data in child order, not from the
            // channel-ordered sheet order used below.
            var dateTime = firstSensorCal.Datas.First().TestDate;
            var fileName = string.Format("{0}{4}{1}{4}{2}{4}{3}", prefix, daqName, dateTime.ToString("yyyy-MM-dd"), dateTime.ToString("HH-mm-ss"), UserOptions.FileWordSeparator);
            var filePath = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(fileName)), Extension);

            // Create file
            try
            {
                CalReport.CreateFileFromTemplate(CalTemplateFile, filePath);

                using (var excel = new ExcelPackage(new FileInfo(filePath)))
                {
                    var workbook = excel.Workbook;
                    // The template sheet is only a source for copies; it is deleted after all
                    // sensor sheets have been made from it.
                    var firstSheet = workbook.Worksheets.First();

                    // Sheets appear in channel-number order, and within a sensor in the order of
                    // its Datas.
                    foreach (var sensorCal in sensorCals.OrderBy(sc => sc.Sensor.ChannelNumber))
                    {
                        var sensor = sensorCal.Sensor;
                        foreach (var caldata in sensorCal.Datas)
                        {
                            // Create sheet name
                            var sensorName = UserOptions.FileUserString && !string.IsNullOrWhiteSpace(sensor.UserString) ? sensor.UserString : sensor.SerialNumber;
                            var sheetName = sensorName;
                            // Picks a unique sheet name: if "SN1" exists, "SN1 (2)" is tried, then
                            // "SN1 (3)" and so on; the counter starts at 1 but i + 1 makes the
                            // first suffix 2.
                            for (int i = 1; workbook.Worksheets[sheetName] != null; i++)
                                sheetName = string.Format("{0} ({1})", sensorName, i + 1);

                            // Copy first sheet to point at correct location
                            var sheet = workbook.Worksheets.Copy(firstSheet.Name, sheetName);
                            // Each copy is filled independently, so one sensor's layout never
                            // affects another's sheet.
                            CreateDaqSensorReport(sheet, sensor, caldata);
                        }
                    }

                    // Remove first sheet
                    workbook.Worksheets.Delete(firstSheet);

                    // The whole workbook is saved once, after every sheet is filled and the
                    // template sheet is removed.
                    excel.Save();
                }
            }
            catch (Exception ex)
            {
                // Shown to the user in a message window; the exception is not rethrown.
                WindowController.Show(new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error, false), true);
            }
        }

        /// <summary>
        /// Lays out and fills one sheet. Group titles go in rows 13 and 14, headings in row 15 and
        /// values in row 16, followed by optional tolerance and controller blocks. Columns are
        /// derived from the pressure count, so the template only supplies the header block and
        /// styling.
        /// </summary>
        private static void CreateDaqSensorReport(ExcelWorksheet sheet, DaqSensor daqSensor, CalibrationData calData)
        {
            // Starts as a pass and is cleared by any counted failure; it only appears on the sheet
            // when the tolerance block is written.
            bool passed = true;
            var pressures = calData.Cal.Pressures;
            var testdate = calData.TestDate;
            var caldate = daqSensor.CalDate;
            var priorcaldate = daqSensor.PriorCalDate;
            var nextcaldate = daqSensor.CalDueDate;
            // The As Left section is written when the first after-value is present; with no
            // after-values, it depends on whether OffsetAfter has a value.
            bool doAfter = calData.ValuesAfter.Count != 0 ? (calData.ValuesAfter.First().Value != null) : (calData.OffsetAfter.Value != null);

            // Get caltype
            CalType caltype;
            // Several pressures give a Full calibration and one pressure a Zero calibration; with
            // none, only offset and gain are written.
            if (pressures.Count() > 1) caltype = CalType.Full;
            else if (pressures.Count() == 1) caltype = CalType.Zero;
            else caltype = CalType.None;

            // Get row for caltype, Z=9, F=10
            int testdaterow = caltype == CalType.Full ? 10 : 9;

            // Calculate columns
            // Before Test Data, offset before/gain before, after test data, offset after/gain after
            int beforeResultStartCol = FirstDataCol;
            // Example with 3 pressures and CalShowError on: results 1 to 3, errors 4 to 6, offset
            // 7, gain 8, after results 9 to 11, after errors 12 to 14, after offset 15, after gain
            // 16. With CalShowError off: offset 4, gain 5, after results 6 to 8, after offset 9,
            // gain 10.
            int beforeErrorStartCol = beforeResultStartCol + pressures.Count();
            int beforeOffsetCol = beforeResultStartCol + pressures.Count();
            // Error columns sit between the results and the offset only when CalShowError is on;
            // otherwise beforeErrorStartCol equals beforeOffsetCol and is never written.
            if (UserOptions.CalShowError) beforeOffsetCol += pressures.Count();    // Add the error column too
            int beforeGainCol = beforeOffsetCol + 1;
            int afterResultStartCol = beforeGainCol + 1;
            int afterErrorStartCol = afterResultStartCol + pressures.Count();
            int afterOffsetCol = afterResultStartCol + pressures.Count();
            if (UserOptions.CalShowError) afterOffsetCol += pressures.Count();    // Add the error column too
            int afterGainCol = afterOffsetCol + 1;

            // Calibration Data
            sheet.Cells[DaqSerialNumRow, HeadersCol].Value = daqSensor.Daq.SerialNumber;
            // An empty user string also blanks the template's label in column 1, so no label is
            // shown without a value.
            if (string.IsNullOrWhiteSpace(daqSensor.Daq.UserString))
            {
                sheet.Cells[DaqUserStringRow, 1].Value = "";
                sheet.Cells[DaqUserStringRow, HeadersCol].Value = "";
            }
            else
                sheet.Cells[DaqUserStringRow, HeadersCol].Value = daqSensor.Daq.UserString;
            sheet.Cells[SensorSerialNumRow, HeadersCol].Value = daqSensor.SerialNumber;
            if (string.IsNullOrWhiteSpace(daqSensor.UserString))
            {
                sheet.Cells[SensorUserStringRow, 1].Value = "";
                sheet.Cells[SensorUserStringRow, HeadersCol].Value = "";
            }
            else
                sheet.Cells[SensorUserStringRow, HeadersCol].Value = daqSensor.UserString;

            // Set top two cells depending on caltype
            if (caltype == CalType.Full)
            {
                // When the cal date was changed, row 10 shows the cal date and row 11 the next due
                // date; otherwise row 10 shows the test date and row 11 is cleared, label
                // included.
                if (daqSensor.CalDateChanged)
                {
                    sheet.Cells[testdaterow, HeadersCol].Value = caldate.HasValue ? caldate.Value.ToShortDateString() : "";
                    sheet.Cells[testdaterow, 1].Value = "Cal Date:";

                    sheet.Cells[NextDateRow, HeadersCol].Value = nextcaldate.HasValue ? nextcaldate.Value.ToShortDateString() : "";
                }
                else
                {
                    sheet.Cells[testdaterow, HeadersCol].Value = testdate.ToShortDateString();
                    sheet.Cells[testdaterow, 1].Value = "Test Date:";

                    sheet.Cells[NextDateRow, HeadersCol].Value = "";
                    sheet.Cells[NextDateRow, 1].Value = "";
                }

                // The prior cal date goes in row 9 for every Full calibration, or an empty string
                // when there is none.
                sheet.Cells[PriorDateRow, HeadersCol].Value = priorcaldate.HasValue ? priorcaldate.Value.ToShortDateString() : "";
            }
            else
            {
                // Zero and None calibrations put the test date in row 9, where a Full calibration
                // shows the prior date.
                sheet.Cells[testdaterow, 1].Value = "Test Date:";
                sheet.Cells[testdaterow, HeadersCol].Value = testdate.ToShortDateString();

                // Clears rows 10 and 11 (labels and values) so the template's Full-only date rows
                // do not show.
                sheet.Cells[testdaterow + 1, 1].Value = "";
                sheet.Cells[testdaterow + 2, 1].Value = "";
                sheet.Cells[testdaterow + 1, HeadersCol].Value = "";
                sheet.Cells[testdaterow + 2, HeadersCol].Value = "";
            }

            // Create merged cells, title cells, and input data cells
            CalReport.SetMultiTitleCellStyle(sheet.Cells[13, beforeResultStartCol, 13, beforeGainCol], false); // As found
            sheet.Cells[13, beforeResultStartCol].Value = "As Found";
            if (doAfter)
            {
                // The As Left title is only written when after-values exist, so a sheet without
                // them ends at the before gain column.
                CalReport.SetMultiTitleCellStyle(sheet.Cells[13, afterResultStartCol, 13, afterGainCol], false); // As left
                sheet.Cells[13, afterResultStartCol].Value = "As Left";
            }

            if (caltype != CalType.None)
            {
                // The span ends at beforeErrorStartCol - 1, which is the last result column
                // whether or not error columns exist.
                CalReport.SetMultiTitleCellStyle(sheet.Cells[14, beforeResultStartCol, 14, beforeErrorStartCol - 1], true);
                sheet.Cells[14, beforeResultStartCol].Value = "Result";
                if (UserOptions.CalShowError)
                {
                    CalReport.SetMultiTitleCellStyle(sheet.Cells[14, beforeErrorStartCol, 14, beforeOffsetCol - 1], true);
                    sheet.Cells[14, beforeErrorStartCol].Value = "% Error";
                }
                if (doAfter)
                {
                    CalReport.SetMultiTitleCellStyle(sheet.Cells[14, afterResultStartCol, 14, afterErrorStartCol - 1], true);
                    sheet.Cells[14, afterResultStartCol].Value = "Result";
                    if (UserOptions.CalShowError)
                    {
                        CalReport.SetMultiTitleCellStyle(sheet.Cells[14, afterErrorStartCol, 14, afterOffsetCol - 1], true);
                        sheet.Cells[14, afterErrorStartCol].Value = "% Error";
                    }
                }

                // Each pressure heads its result column, and also its error column when those are
                // shown.
                for (int i = 0; i < pressures.Count(); i++)
                {
                    CalReport.SetTitleStyle(sheet.Cells[HeadersRow, beforeResultStartCol + i]);
                    sheet.Cells[HeadersRow, beforeResultStartCol + i].Value = pressures[i].ToString();

                    if (UserOptions.CalShowError)
                    {
                        CalReport.SetTitleStyle(sheet.Cells[HeadersRow, beforeErrorStartCol + i]);
                        sheet.Cells[HeadersRow, beforeErrorStartCol + i].Value = string.Format("{0}", pressures[i].ToString());
                    }

                    if (doAfter)
                    {
                        CalReport.SetTitleStyle(sheet.Cells[HeadersRow, afterResultStartCol + i]);
                        sheet.Cells[HeadersRow, afterResultStartCol + i].Value = pressures[i].ToString();

                        if (UserOptions.CalShowError)
                        {
                            CalReport.SetTitleStyle(sheet.Cells[HeadersRow, afterErrorStartCol + i]);
                            sheet.Cells[HeadersRow, afterErrorStartCol + i].Value = string.Format("{0}", pressures[i].ToString());
                        }
                    }
                }
            }

            // Offset and gain headings and the Coef title are written for every calibration type,
            // including one with no pressures.
            CalReport.SetTitleStyle(sheet.Cells[HeadersRow, beforeOffsetCol]);
            CalReport.SetTitleStyle(sheet.Cells[HeadersRow, beforeGainCol]);
            sheet.Cells[HeadersRow, beforeOffsetCol].Value = "Offset";
            sheet.Cells[HeadersRow, beforeGainCol].Value = "Gain";
            CalReport.SetMultiTitleCellStyle(sheet.Cells[14, beforeOffsetCol, 14, beforeGainCol], false);
            sheet.Cells[14, beforeOffsetCol].Value = "Coef";
            if (doAfter)
            {
                CalReport.SetTitleStyle(sheet.Cells[HeadersRow, afterOffsetCol]);
                CalReport.SetTitleStyle(sheet.Cells[HeadersRow, afterGainCol]);
                sheet.Cells[HeadersRow, afterOffsetCol].Value = "Offset";
                sheet.Cells[HeadersRow, afterGainCol].Value = "Gain";
                CalReport.SetMultiTitleCellStyle(sheet.Cells[14, afterOffsetCol, 14, afterGainCol], false);
                sheet.Cells[14, afterOffsetCol].Value = "Coef";
            }

            // Single data row; rw then advances past the data for the blocks below.
            int rw = FirstDataRow;

            // Now write the data
            if (caltype != CalType.None)
                for (int i = 0; i < pressures.Count(); i++)
                {
                    // ValuesBefore must have at least as many entries as pressures, since it is
                    // indexed by pressure position; failing values get the failed number style.
                    sheet.Cells[rw, beforeResultStartCol + i].Value = calData.ValuesBefore[i].Value;
                    CalReport.SetNumberCellStyle(sheet.Cells[rw, beforeResultStartCol + i], calData.ValuesBefore[i].Fail);
                    if (UserOptions.CalShowError)
                    {
                        // The stored error is a fraction shown as a percent, e.g. 0.0025 becomes
                        // 0.25; a null error leaves the cell empty.
                        sheet.Cells[rw, beforeErrorStartCol + i].Value = calData.ValuesBefore[i].Error != null ? calData.ValuesBefore[i].Error * 100 : null;
                        CalReport.SetNumberCellStyle(sheet.Cells[rw, beforeErrorStartCol + i], calData.ValuesBefore[i].Fail);
                    }
                    // Before-values count toward the result only when there are no after-values;
                    // once an As Left section exists, only after-values decide it.
                    if (!doAfter && calData.ValuesBefore[i].Fail) passed = false;

                    if (doAfter)
                    {
                        // When doAfter is true, ValuesAfter is indexed the same way and needs at
                        // least one entry per pressure.
                        sheet.Cells[rw, afterResultStartCol + i].Value = calData.ValuesAfter[i].Value;
                        CalReport.SetNumberCellStyle(sheet.Cells[rw, afterResultStartCol + i], calData.ValuesAfter[i].Fail);
                        if (UserOptions.CalShowError)
                        {
                            sheet.Cells[rw, afterErrorStartCol + i].Value = calData.ValuesAfter[i].Error != null ? calData.ValuesAfter[i].Error * 100 : null;
                            CalReport.SetNumberCellStyle(sheet.Cells[rw, afterErrorStartCol + i], calData.ValuesAfter[i].Fail);
                        }
                        if (calData.ValuesAfter[i].Fail) passed = false;
                    }
                }

            // Before offset and gain always get the normal style and never change the result.
            sheet.Cells[rw, beforeOffsetCol].Value = calData.OffsetBefore.Value;
            sheet.Cells[rw, beforeGainCol].Value = calData.GainBefore.Value;
            CalReport.SetNumberCellStyle(sheet.Cells[rw, beforeOffsetCol], false);
            CalReport.SetNumberCellStyle(sheet.Cells[rw, beforeGainCol], false);
            if (doAfter)
            {
                sheet.Cells[rw, afterOffsetCol].Value = calData.OffsetAfter.Value;
                sheet.Cells[rw, afterGainCol].Value = calData.GainAfter.Value;
                // After gain and offset failures are both styled as failed and clear passed.
                CalReport.SetNumberCellStyle(sheet.Cells[rw, afterGainCol], calData.GainAfter.Fail);
                if (calData.GainAfter.Fail) passed = false;
                CalReport.SetNumberCellStyle(sheet.Cells[rw, afterOffsetCol], calData.OffsetAfter.Fail);
                if (calData.OffsetAfter.Fail) passed = false;
            }
            rw++;

            // Make the borders look good
            int botrow = FirstDataRow;
            // Borders cover only the heading and data rows (15 to 16), since botrow is fixed at
            // FirstDataRow.
            sheet.Cells[HeadersRow, beforeOffsetCol, botrow, beforeOffsetCol].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            sheet.Cells[HeadersRow, beforeGainCol, botrow, beforeGainCol].Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thick;
            if (UserOptions.CalShowError) sheet.Cells[HeadersRow, beforeErrorStartCol, botrow, beforeErrorStartCol].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            if (doAfter)
            {
                // With an As Left section, a thick left border is drawn on the first result
                // column.
                sheet.Cells[HeadersRow, beforeResultStartCol, botrow, beforeResultStartCol].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thick;
                sheet.Cells[HeadersRow, afterOffsetCol, botrow, afterOffsetCol].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                sheet.Cells[HeadersRow, afterGainCol, botrow, afterGainCol].Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thick;
                if (UserOptions.CalShowError) sheet.Cells[HeadersRow, afterErrorStartCol, botrow, afterErrorStartCol].Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            }

            // Set the test result
            rw++;
            // The pass/fail block is written only when the option is on and pressures exist: a
            // title row, three tolerance rows, then the result row (rows 18 to 22); rw ends at 23.
            if (UserOptions.CalFlagFailed && caltype != CalType.None)
            {
                CalReport.SetMultiCellStyle(sheet.Cells[rw, ToleranceHeaderCol, rw, ToleranceUnitCol], true, OfficeOpenXml.Style.ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[rw++, ToleranceHeaderCol].Value = "Pass/Fail Criteria";
                CalReport.SetMultiCellStyle(sheet.Cells[rw, ToleranceHeaderCol, rw, 3], false, OfficeOpenXml.Style.ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[rw, ToleranceHeaderCol].Value = "Output Tolerance:";
                // Tolerances are stored as fractions and shown as percent, e.g. 0.001 becomes 0.1
                // %FS.
                sheet.Cells[rw, ToleranceValueCol].Value = UserOptions.CalFailTolerance * 100;
                sheet.Cells[rw++, ToleranceUnitCol].Value = "%FS";
                CalReport.SetMultiCellStyle(sheet.Cells[rw, ToleranceHeaderCol, rw, 3], false, OfficeOpenXml.Style.ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[rw, ToleranceHeaderCol].Value = "Offset Tolerance:";
                sheet.Cells[rw, ToleranceValueCol].Value = UserOptions.CalOffsetFailTolerance * 100;
                sheet.Cells[rw++, ToleranceUnitCol].Value = "%FS";
                CalReport.SetMultiCellStyle(sheet.Cells[rw, ToleranceHeaderCol, rw, 3], false, OfficeOpenXml.Style.ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[rw, ToleranceHeaderCol].Value = "Gain Tolerance:";
                sheet.Cells[rw, ToleranceValueCol].Value = UserOptions.CalGainFailTolerance * 100;
                sheet.Cells[rw++, ToleranceUnitCol].Value = "%";
                CalReport.SetMultiCellStyle(sheet.Cells[rw, ToleranceHeaderCol, rw, 3], true, OfficeOpenXml.Style.ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[rw, ToleranceHeaderCol].Value = "Test Result:";
                CalReport.SetMultiCellStyle(sheet.Cells[rw, ToleranceValueCol, rw, ToleranceUnitCol], true, OfficeOpenXml.Style.ExcelHorizontalAlignment.CenterContinuous);
                // PASS keeps the template fill; FAIL gets a solid red fill across the value and
                // unit columns.
                if (passed)
                {
                    sheet.Cells[rw, ToleranceValueCol].Value = "PASS";
                }
                else
                {
                    sheet.Cells[rw, ToleranceValueCol].Value = "FAIL";
                    sheet.Cells[rw, ToleranceValueCol, rw, ToleranceUnitCol].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    sheet.Cells[rw, ToleranceValueCol, rw, ToleranceUnitCol].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.Red);
                }
                rw++;
            }

            // Add pressure controller info
            var psource = calData.Cal.PSource;
            // Without a pressure source, the sheet ends after the tolerance block or the data row.
            if (psource != null)
            {
                // Leaves one blank row before the controller block.
                rw++;
                // The "Pressure Controller" title is written only when at least one of the three
                // fields below will be written, so an empty source gives no title.
                bool printSource = !string.IsNullOrWhiteSpace(psource.SerialNumber) || !string.IsNullOrWhiteSpace(psource.TrackingNumber) || psource.CalDue.HasValue;
                if (printSource)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[rw, ControllerHeaderCol, rw, ControllerValColEnd], true, OfficeOpenXml.Style.ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rw++, ControllerHeaderCol].Value = "Pressure Controller";
                }
                // Each field takes its own row only when present, so the rows close up with no
                // gaps.
                if (!string.IsNullOrWhiteSpace(psource.SerialNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[rw, ControllerHeaderCol, rw, 3], false, OfficeOpenXml.Style.ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rw, ControllerHeaderCol].Value = "Serial Number:";
                    CalReport.SetMultiCellStyle(sheet.Cells[rw, ControllerValCol, rw, ControllerValColEnd], false, OfficeOpenXml.Style.ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rw++, ControllerValCol].Value = psource.SerialNumber;
                }
                if (!string.IsNullOrWhiteSpace(psource.TrackingNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[rw, ControllerHeaderCol, rw, 3], false, OfficeOpenXml.Style.ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rw, ControllerHeaderCol].Value = "Tracking Number:";
                    CalReport.SetMultiCellStyle(sheet.Cells[rw, ControllerValCol, rw, ControllerValColEnd], false, OfficeOpenXml.Style.ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rw++, ControllerValCol].Value = psource.TrackingNumber;
                }
                if (psource.CalDue.HasValue)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[rw, ControllerHeaderCol, rw, 3], false, OfficeOpenXml.Style.ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[rw, ControllerHeaderCol].Value = "Calibration Due:";
                    CalReport.SetMultiCellStyle(sheet.Cells[rw, ControllerValCol, rw, ControllerValColEnd], false, OfficeOpenXml.Style.ExcelHorizontalAlignment.CenterContinuous);
                    // The due date is written as text in the short date format of the current
                    // culture, like the header dates.
                    sheet.Cells[rw++, ControllerValCol].Value = psource.CalDue.Value.ToShortDateString();
                }
            }
        }
    }
}
