/*
 * Builds an Excel calibration report for a single DAQ from a set of calibration tree view models.
 * The public CreateDaqReport checks that every entry refers to the same DAQ. It names the output
 * file from the prefix, the DAQ identifier and the first test date found, and copies a template
 * workbook to that path. For each run it groups sensor data by calibration and clones the template
 * sheet once per group, then the private overload fills that sheet. The private overload derives
 * column positions from the pressure count and the error-column option, then writes header info,
 * per-channel values, borders, an optional pass/fail block and pressure controller details; the
 * template sheet is deleted before saving.
 */
using Ixbelio.Measurement;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Ixbelio.Framework;
using Ixbelio.WpfControls;

namespace Ixbelio.Daq
{
    public static class DaqCalReport
    {
        #region Methods

        /// <summary>
        /// Workbook name handed to CalReport.CreateFileFromTemplate, which produces the file that
        /// is then opened and edited.
        /// </summary>
        const string CalTemplateFile = "DAQ Cal Template.xlsx";
        const string Extension = ".xlsx";
        /// <summary>
        /// Row and column numbers below are 1-based EPPlus cell indices that must match the
        /// template's fixed layout: DAQ info in rows 4-5, dates in rows 6-8, group titles in rows
        /// 10-11, column headers in row 12 and channel data from row 13.
        /// </summary>
        const int DaqSerialNumRow = 4;
        const int DaqUserStringRow = 5;
        const int FirstDateRow = 6;
        /// <summary>
        /// PriorDateRow shares row 6 with FirstDateRow; a full calibration puts the cal or test
        /// date on row 7 and the next date on row 8, while other types reuse row 6 for the test
        /// date.
        /// </summary>
        const int PriorDateRow = 6;
        const int NextDateRow = 8;
        const int HeadersCol = 4;
        const int HeadersRow = 12;
        const int FirstDataRow = 13;
        const int ChannelCol = 1;
        const int SensorUserCol = 2;
        const int SensorSerialCol = 3;
        const int FirstDataCol = 4;

        /// <summary>
        /// Tolerance rows use columns 1-3 for the label, 4 for the value and 5 for the unit.
        /// </summary>
        const int ToleranceHeaderCol = 1;
        const int ToleranceValueCol = 4;
        const int ToleranceUnitCol = 5;

        /// <summary>
        /// Controller rows put the label in columns 1-3 and the value across columns 4-5.
        /// </summary>
        const int ControllerHeaderCol = 1;
        const int ControllerValCol = 4;
        const int ControllerValColEnd = 5;

        public static void CreateDaqReport(IEnumerable<DaqCalTreeViewModel> daqCals, string directory, string prefix)
        {
            // Ensures all entries share one DAQ by comparing each entry's Daq with the first using
            // !=; when daqCals is empty, daq stays null, but the method returns at the firstCalRun
            // check before daq is read.
            Daq daq = null;
            foreach (var sc in daqCals)
            {
                if (daq == null)
                {
                    daq = sc.Daq;
                }
                else
                {
                    if (daq != sc.Daq)
                        throw new ArgumentException("All DAQs must be the same", "sensorCals");
                }
            }

            // The directory is created even when there turns out to be no data to write.
            Directory.CreateDirectory(directory);

            // Cast throws if any child is not a DaqSensorCalTreeViewModel; the first sensor
            // calibration holding data supplies the test date that stamps the file name.
            var firstCalRun = daqCals.SelectMany(sc => sc.Children).Cast<DaqSensorCalTreeViewModel>().Where(sc => sc.Datas.Count > 0).FirstOrDefault();

            if (firstCalRun == null)
                return;

            // The DAQ user string replaces the serial number in the file and sheet names only when
            // that option is on and the string is not blank.
            var serialNum = UserOptions.FileUserString && !string.IsNullOrWhiteSpace(daq.UserString) ? daq.UserString : daq.SerialNumber;
            var date = firstCalRun.Datas.First().TestDate;

            // Produces prefix, serial, date as yyyy-MM-dd and time as HH-mm-ss joined by the
            // configured separator, for example Cal_SN1_yyyy-MM-dd_HH-mm-ss when the separator is
            // an underscore.
            string fileName = string.Format("{0}{4}{1}{4}{2}{4}{3}", prefix, serialNum, date.ToString("yyyy-MM-dd"), date.ToString("HH-mm-ss"), UserOptions.FileWordSeparator);
            // ChangeExtension sets the extension to .xlsx, replacing any text after the last dot
            // of the cleaned name.
            string fullName = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(fileName)), Extension);

            try
            {
                // The template is first copied to the target path, so the package below opens a
                // file that already holds the template sheet.
                CalReport.CreateFileFromTemplate(CalTemplateFile, fullName);
                using (ExcelPackage package = new ExcelPackage(new FileInfo(fullName)))
                {
                    ExcelWorkbook wbook = package.Workbook;
                    // The template's first worksheet is the source for every report sheet; it must
                    // stay in the workbook until all copies are made.
                    ExcelWorksheet templateSheet = wbook.Worksheets.First();

                    foreach (var calRun in daqCals)
                    {
                        // Groups this run's sensor data by calibration across all of its sensors,
                        // so each calibration gets one sheet listing every channel it covers.
                        Dictionary<DeviceCalibrationViewModel, IList<CalibrationData>> calibrations = new Dictionary<DeviceCalibrationViewModel, IList<CalibrationData>>();

                        foreach (var sensorCal in calRun.Children.Cast<DaqSensorCalTreeViewModel>())
                        {
                            foreach (var data in sensorCal.Datas)
                            {
                                if (!calibrations.ContainsKey(data.Cal))
                                    calibrations.Add(data.Cal, new List<CalibrationData>());
                                calibrations[data.Cal].Add(data);
                            }
                        }

                        foreach (var entry in calibrations)
                        {
                            // Deferred query that sorts the group by channel number; it is
                            // re-sorted each time Count, First or the fill loop enumerates it.
                            var datas = entry.Value.OrderBy(d => ((d.Device) as DaqSensor).ChannelNumber);

                            // Picks an unused sheet name: the serial first, then "serial (2)",
                            // "serial (3)" and so on while the name is taken.
                            var sheetName = serialNum;
                            int sheetNumber = 1;
                            while (wbook.Worksheets[sheetName] != null)
                                sheetName = string.Format("{0} ({1})", serialNum, ++sheetNumber);

                            ExcelWorksheet reportSheet = wbook.Worksheets.Copy(templateSheet.Name, sheetName);

                            // A key is only added together with a data item, so each group holds
                            // at least one entry here.
                            if (datas.Count() > 0)
                                CreateDaqReport(reportSheet, calRun.Daq, datas.First().Cal, datas);
                        }
                    }

                    // Deleting the template after all copies leaves only the generated report
                    // sheets in the saved file.
                    wbook.Worksheets.Delete(templateSheet);
                    package.Save();
                }
            }
            catch (Exception ex)
            {
                // Any failure while writing or saving is shown to the user as an error message,
                // and the method then returns normally without rethrowing.
                WindowController.Show(
                    new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error, false)
                    , true
                    );
            }
        }

        /// <summary>
        /// Fills one copied sheet for one calibration; calRun.Pressures sets the number of test
        /// points, and the date info is taken from the first data entry's sensor. Each entry must
        /// hold at least one before value per pressure, and the same number of after values when an
        /// update was made.
        /// </summary>
        private static void CreateDaqReport(ExcelWorksheet sheet, Daq daq, DeviceCalibrationViewModel calRun, IEnumerable<CalibrationData> calDatas)
        {
            // Starts as passed; it becomes false only when a checked value's Fail flag is set.
            bool pass = true;
            IList<Pressure> pressures = calRun.Pressures;
            CalibrationData calData = calDatas.First();
            DaqSensor sensor = calData.Device as DaqSensor;
            DateTime testDate = calData.TestDate;

            DateTime? calDate = sensor.CalDate;
            DateTime? priorCalDate = sensor.PriorCalDate;
            DateTime? nextCalDate = sensor.CalDueDate;

            // Detects whether an As Left result exists: it reads the first after-value, or the
            // after-offset when there are no after-values, and a null value means the As Left
            // columns are left out.
            var noUpdate = (calData.ValuesAfter.Count == 0 ? calData.OffsetAfter.Value : calData.ValuesAfter.First().Value) == null;

            // The point count picks the layout: more than one pressure is Full, exactly one is
            // Zero, and none means only offset and gain are shown.
            CalType calType;
            if (pressures.Count() > 1)
            {
                calType = CalType.Full;
            }
            else if (pressures.Count() == 1)
            {
                calType = CalType.Zero;
            }
            else
            {
                calType = CalType.None;
            }

            // Full puts the cal date on row 7 below the prior date; the other types use row 6.
            int calRow = calType == CalType.Full ? NextDateRow - 1 : NextDateRow - 2;


            // With 3 pressures and errors shown, As Found results are columns 4-6, errors 7-9,
            // offset 10 and gain 11, and As Left results are 12-14, errors 15-17, offset 18 and
            // gain 19. Without errors the layout is results 4-6, offset 7, gain 8, then 9-11, 12
            // and 13. The error start column equals the offset column when errors are hidden.
            int beforeResultStartCol = FirstDataCol;
            int beforeErrorStartCol = beforeResultStartCol + pressures.Count();
            int beforeOffsetCol = beforeResultStartCol + pressures.Count();
            if (UserOptions.CalShowError) beforeOffsetCol += pressures.Count();
            int beforeGainCol = beforeOffsetCol + 1;

            int afterResultStartCol = beforeGainCol + 1;
            int afterErrorStartCol = afterResultStartCol + pressures.Count();
            int afterOffsetCol = afterResultStartCol + pressures.Count();
            if (UserOptions.CalShowError) afterOffsetCol += pressures.Count();
            int afterGainCol = afterOffsetCol + 1;

            // DAQ Info
            sheet.Cells[DaqSerialNumRow, HeadersCol].Value = daq.SerialNumber;
            // A blank user string clears both the template's label in column 1 and the value cell,
            // so the row shows nothing.
            if (string.IsNullOrWhiteSpace(daq.UserString))
            {
                sheet.Cells[DaqUserStringRow, 1].Value = "";
                sheet.Cells[DaqUserStringRow, HeadersCol].Value = "";
            }
            else
            {
                sheet.Cells[DaqUserStringRow, HeadersCol].Value = daq.UserString;
            }

            // Full calibrations show the prior date on row 6. If the sensor's cal date changed,
            // the cal date and next due date are written; otherwise only the test date is shown
            // and the next-date row is cleared.
            if (calType == CalType.Full)
            {
                if (sensor.CalDateChanged)
                {
                    sheet.Cells[calRow, HeadersCol].Value = calDate.HasValue ? calDate.Value.ToShortDateString() : "";
                    sheet.Cells[calRow, 1].Value = "Cal Date:";
                    sheet.Cells[NextDateRow, HeadersCol].Value = nextCalDate.HasValue ? nextCalDate.Value.ToShortDateString() : "";
                }
                else
                {
                    sheet.Cells[calRow, HeadersCol].Value = testDate.ToShortDateString();
                    sheet.Cells[calRow, 1].Value = "Test Date:";
                    sheet.Cells[NextDateRow, HeadersCol].Value = "";
                    sheet.Cells[NextDateRow, 1].Value = "";
                }
                sheet.Cells[PriorDateRow, HeadersCol].Value = priorCalDate.HasValue ? priorCalDate.Value.ToShortDateString() : "";
            }
            else
            {
                // For Zero and None the test date overwrites row 6, and the template's rows 7 and
                // 8 are blanked.
                sheet.Cells[calRow, 1].Value = "Test Date:";
                sheet.Cells[calRow, HeadersCol].Value = testDate.ToShortDateString();

                sheet.Cells[calRow + 1, 1].Value = "";
                sheet.Cells[calRow + 2, 1].Value = "";
                sheet.Cells[calRow + 1, HeadersCol].Value = "";
                sheet.Cells[calRow + 2, HeadersCol].Value = "";

            }

            // Row 10 (FirstDateRow + 4) carries the group titles that span each block from the
            // first result column to its gain column.
            CalReport.SetMultiTitleCellStyle(sheet.Cells[FirstDateRow + 4, beforeResultStartCol, FirstDateRow + 4, beforeGainCol], false);
            sheet.Cells[FirstDateRow + 4, beforeResultStartCol].Value = "As Found";
            if (!noUpdate)
            {
                CalReport.SetMultiTitleCellStyle(sheet.Cells[FirstDateRow + 4, afterResultStartCol, FirstDateRow + 4, afterGainCol], false);
                sheet.Cells[FirstDateRow + 4, afterResultStartCol].Value = "As Left";
            }

            // Result and % Error subtitles on row 11 and per-pressure headers on row 12 exist only
            // when there are pressure points.
            if (calType != CalType.None)
            {

                CalReport.SetMultiTitleCellStyle(sheet.Cells[FirstDateRow + 5, beforeResultStartCol, FirstDateRow + 5, beforeErrorStartCol - 1], true);
                sheet.Cells[FirstDateRow + 5, beforeResultStartCol].Value = "Result";
                if (UserOptions.CalShowError)
                {
                    CalReport.SetMultiTitleCellStyle(sheet.Cells[FirstDateRow + 5, beforeErrorStartCol, FirstDateRow + 5, beforeOffsetCol - 1], true);
                    sheet.Cells[FirstDateRow + 5, beforeErrorStartCol].Value = "% Error";
                }
                if (!noUpdate)
                {


                    CalReport.SetMultiTitleCellStyle(sheet.Cells[FirstDateRow + 5, afterResultStartCol, FirstDateRow + 5, afterErrorStartCol - 1], true);
                    sheet.Cells[FirstDateRow + 5, afterResultStartCol].Value = "Result";
                    if (UserOptions.CalShowError)
                    {
                        CalReport.SetMultiTitleCellStyle(sheet.Cells[FirstDateRow + 5, afterErrorStartCol, FirstDateRow + 5, afterOffsetCol - 1], true);
                        sheet.Cells[FirstDateRow + 5, afterErrorStartCol].Value = "% Error";
                    }
                }

                // Each pressure's text heads its result column, and its error column too when
                // errors are shown.
                for (int ci = 0; ci < pressures.Count(); ci++)
                {
                    CalReport.SetTitleStyle(sheet.Cells[HeadersRow, beforeResultStartCol + ci]);
                    sheet.Cells[HeadersRow, beforeResultStartCol + ci].Value = pressures[ci].ToString();
                    if (UserOptions.CalShowError)
                    {
                        CalReport.SetTitleStyle(sheet.Cells[HeadersRow, beforeErrorStartCol + ci]);
                        sheet.Cells[HeadersRow, beforeErrorStartCol + ci].Value = string.Format("{0}", pressures[ci].ToString());
                    }
                    if (!noUpdate)
                    {
                        CalReport.SetTitleStyle(sheet.Cells[HeadersRow, afterResultStartCol + ci]);
                        sheet.Cells[HeadersRow, afterResultStartCol + ci].Value = pressures[ci].ToString();
                        if (UserOptions.CalShowError)
                        {
                            CalReport.SetTitleStyle(sheet.Cells[HeadersRow, afterErrorStartCol + ci]);
                            sheet.Cells[HeadersRow, afterErrorStartCol + ci].Value = string.Format("{0}", pressures[ci].ToString());
                        }
                    }
                }
            }

            // Offset and Gain headers with a Coef subtitle are always written for As Found, even
            // when there are no pressure points.
            CalReport.SetTitleStyle(sheet.Cells[HeadersRow, beforeOffsetCol]);
            CalReport.SetTitleStyle(sheet.Cells[HeadersRow, beforeGainCol]);
            sheet.Cells[HeadersRow, beforeOffsetCol].Value = "Offset";
            sheet.Cells[HeadersRow, beforeGainCol].Value = "Gain";
            CalReport.SetMultiTitleCellStyle(sheet.Cells[FirstDateRow + 5, beforeOffsetCol, FirstDateRow + 5, beforeGainCol], false);
            sheet.Cells[FirstDateRow + 5, beforeOffsetCol].Value = "Coef";

            if (!noUpdate)
            {
                CalReport.SetTitleStyle(sheet.Cells[HeadersRow, afterOffsetCol]);
                CalReport.SetTitleStyle(sheet.Cells[HeadersRow, afterGainCol]);
                sheet.Cells[HeadersRow, afterOffsetCol].Value = "Offset";
                sheet.Cells[HeadersRow, afterGainCol].Value = "Gain";
                CalReport.SetMultiTitleCellStyle(sheet.Cells[FirstDateRow + 5, afterOffsetCol, FirstDateRow + 5, afterGainCol], false);
                sheet.Cells[FirstDateRow + 5, afterOffsetCol].Value = "Coef";
            }


            // Records whether any sensor has a user string, so the name column header can be
            // cleared when none do.
            bool hasChannelName = false;
            int dataRow = FirstDataRow;
            // Writes one row per channel from row 13, in the channel order of calDatas.
            foreach (var row in calDatas)
            {

                DaqSensor sens = row.Device as DaqSensor;

                sheet.Cells[dataRow, ChannelCol].Value = sens.ChannelNumber;
                if (sens.HasUserString)
                {
                    sheet.Cells[dataRow, SensorUserCol].Value = sens.UserString;
                    hasChannelName = true;
                }
                sheet.Cells[dataRow, SensorSerialCol].Value = sens.SerialNumber;
                if (calType != CalType.None)
                {

                    for (int ci = 0; ci < pressures.Count(); ci++)
                    {
                        // ValuesBefore is indexed by pressure position, so value ci lines up with
                        // the header of pressures[ci].
                        sheet.Cells[dataRow, beforeResultStartCol + ci].Value = row.ValuesBefore[ci].Value;
                        CalReport.SetNumberCellStyle(sheet.Cells[dataRow, beforeResultStartCol + ci], row.ValuesBefore[ci].Fail);
                        if (UserOptions.CalShowError)
                        {
                            // Error is stored as a fraction and shown as a percent, so 0.0025
                            // appears as 0.25.
                            sheet.Cells[dataRow, beforeErrorStartCol + ci].Value = row.ValuesBefore[ci].Error * 100;
                            CalReport.SetNumberCellStyle(sheet.Cells[dataRow, beforeErrorStartCol + ci], row.ValuesBefore[ci].Fail);
                        }
                        // As Found failures decide the result only when no update was made; after
                        // an update, only As Left results, offset and gain count.
                        if (noUpdate && row.ValuesBefore[ci].Fail)
                            pass = false;
                        if (!noUpdate)
                        {
                            sheet.Cells[dataRow, afterResultStartCol + ci].Value = row.ValuesAfter[ci].Value;
                            CalReport.SetNumberCellStyle(sheet.Cells[dataRow, afterResultStartCol + ci], row.ValuesAfter[ci].Fail);
                            if (UserOptions.CalShowError)
                            {
                                sheet.Cells[dataRow, afterErrorStartCol + ci].Value = row.ValuesAfter[ci].Error * 100;
                                CalReport.SetNumberCellStyle(sheet.Cells[dataRow, afterErrorStartCol + ci], row.ValuesAfter[ci].Fail);
                            }
                            if (row.ValuesAfter[ci].Fail)
                                pass = false;
                        }
                    }
                }


                // As Found offset and gain are always styled as not failed, so they never affect
                // the pass flag.
                sheet.Cells[dataRow, beforeOffsetCol].Value = row.OffsetBefore.Value;
                sheet.Cells[dataRow, beforeGainCol].Value = row.GainBefore.Value;
                CalReport.SetNumberCellStyle(sheet.Cells[dataRow, beforeOffsetCol], false);
                CalReport.SetNumberCellStyle(sheet.Cells[dataRow, beforeGainCol], false);

                if (!noUpdate)
                {
                    sheet.Cells[dataRow, afterOffsetCol].Value = row.OffsetAfter.Value;
                    sheet.Cells[dataRow, afterGainCol].Value = row.GainAfter.Value;
                    CalReport.SetNumberCellStyle(sheet.Cells[dataRow, afterGainCol], row.GainAfter.Fail);
                    if (row.GainAfter.Fail)
                        pass = false;
                    CalReport.SetNumberCellStyle(sheet.Cells[dataRow, afterOffsetCol], row.OffsetAfter.Fail);
                    if (row.OffsetAfter.Fail)
                        pass = false;
                }
                dataRow++;
            }
            // No sensor had a user string, so the column-2 header is cleared and the column shows
            // blank.
            if (!hasChannelName)
            {
                sheet.Cells[HeadersRow, SensorUserCol].Value = "";
            }

            // The last data row; with 8 channels it is 13 + 8 - 1 = 20. The borders below run from
            // the header row down to it and separate the column blocks.
            var bottomRow = FirstDataRow + calDatas.Count() - 1;
            sheet.Cells[HeadersRow, beforeOffsetCol, bottomRow, beforeOffsetCol].Style.Border.Left.Style = ExcelBorderStyle.Thin;
            sheet.Cells[HeadersRow, beforeGainCol, bottomRow, beforeGainCol].Style.Border.Right.Style = ExcelBorderStyle.Thick;
            sheet.Cells[HeadersRow, SensorSerialCol, bottomRow, SensorSerialCol].Style.Border.Right.Style = ExcelBorderStyle.Thick;
            if (UserOptions.CalShowError)
            {
                sheet.Cells[HeadersRow, beforeErrorStartCol, bottomRow, beforeErrorStartCol].Style.Border.Left.Style = ExcelBorderStyle.Thin;
            }
            if (!noUpdate)
            {
                // The thick left edge on the As Found results is added only when an As Left block
                // sits beside it.
                sheet.Cells[HeadersRow, beforeResultStartCol, bottomRow, beforeResultStartCol].Style.Border.Left.Style = ExcelBorderStyle.Thick;
                sheet.Cells[HeadersRow, afterOffsetCol, bottomRow, afterOffsetCol].Style.Border.Left.Style = ExcelBorderStyle.Thin;
                sheet.Cells[HeadersRow, afterGainCol, bottomRow, afterGainCol].Style.Border.Right.Style = ExcelBorderStyle.Thick;
                if (UserOptions.CalShowError)
                {
                    sheet.Cells[HeadersRow, afterErrorStartCol, bottomRow, afterErrorStartCol].Style.Border.Left.Style = ExcelBorderStyle.Thin;
                }
            }
            // Leaves one blank row between the data and the sections that follow.
            dataRow++;

            // The pass/fail block appears only when failure flagging is enabled and there are
            // pressure points. Tolerances are stored as fractions and shown times 100, so 0.001
            // displays as 0.1 %FS.
            if (UserOptions.CalFlagFailed && calType != CalType.None)
            {
                CalReport.SetMultiCellStyle(sheet.Cells[dataRow, ToleranceHeaderCol, dataRow, ToleranceUnitCol], true, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[dataRow, ToleranceHeaderCol].Value = "Pass/Fail Criteria";
                dataRow++;

                CalReport.SetMultiCellStyle(sheet.Cells[dataRow, ToleranceHeaderCol, dataRow, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[dataRow, ToleranceHeaderCol].Value = "Output Tolerance:";
                sheet.Cells[dataRow, ToleranceValueCol].Value = UserOptions.CalFailTolerance * 100;
                sheet.Cells[dataRow, ToleranceUnitCol].Value = "%FS";
                dataRow++;
                CalReport.SetMultiCellStyle(sheet.Cells[dataRow, ToleranceHeaderCol, dataRow, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[dataRow, ToleranceHeaderCol].Value = "Offset Tolerance:";
                sheet.Cells[dataRow, ToleranceValueCol].Value = UserOptions.CalOffsetFailTolerance * 100;
                sheet.Cells[dataRow, ToleranceUnitCol].Value = "%FS";
                dataRow++;
                CalReport.SetMultiCellStyle(sheet.Cells[dataRow, ToleranceHeaderCol, dataRow, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[dataRow, ToleranceHeaderCol].Value = "Gain Tolerance:";
                sheet.Cells[dataRow, ToleranceValueCol].Value = UserOptions.CalGainFailTolerance * 100;
                sheet.Cells[dataRow, ToleranceUnitCol].Value = "%";
                dataRow++;

                CalReport.SetMultiCellStyle(sheet.Cells[dataRow, ToleranceHeaderCol, dataRow, 3], true, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[dataRow, ToleranceHeaderCol].Value = "Test Result:";
                CalReport.SetMultiCellStyle(sheet.Cells[dataRow, ToleranceValueCol, dataRow, ToleranceUnitCol], true, ExcelHorizontalAlignment.CenterContinuous);
                // The result cell is filled solid red only on failure, and it reads PASS or FAIL
                // from the flag built up in the data loop.
                if (pass)
                {
                    sheet.Cells[dataRow, ToleranceValueCol].Value = "PASS";
                }
                else
                {
                    sheet.Cells[dataRow, ToleranceValueCol].Value = "FAIL";
                    sheet.Cells[dataRow, ToleranceValueCol, dataRow, ToleranceUnitCol].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    sheet.Cells[dataRow, ToleranceValueCol, dataRow, ToleranceUnitCol].Style.Fill.BackgroundColor.SetColor(Color.Red);
                }
                dataRow++;
            }
            // Controller details follow after one more blank row. The "Pressure Controller" header
            // is written only when at least one detail exists, and each present detail takes its
            // own row.
            var controller = calRun.PSource;
            if (controller != null)
            {
                dataRow++;
                if (!string.IsNullOrWhiteSpace(controller.SerialNumber) || !string.IsNullOrWhiteSpace(controller.TrackingNumber) || controller.CalDue.HasValue)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[dataRow, ControllerHeaderCol, dataRow, ControllerValColEnd], true, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[dataRow, ControllerHeaderCol].Value = "Pressure Controller";
                    dataRow++;
                }
                if (!string.IsNullOrWhiteSpace(controller.SerialNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[dataRow, ControllerHeaderCol, dataRow, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[dataRow, ControllerHeaderCol].Value = "Serial Number:";
                    CalReport.SetMultiCellStyle(sheet.Cells[dataRow, ControllerValCol, dataRow, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[dataRow, ControllerValCol].Value = controller.SerialNumber;
                    dataRow++;
                }
                if (!string.IsNullOrWhiteSpace(controller.TrackingNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[dataRow, ControllerHeaderCol, dataRow, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[dataRow, ControllerHeaderCol].Value = "Tracking Number:";
                    CalReport.SetMultiCellStyle(sheet.Cells[dataRow, ControllerValCol, dataRow, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[dataRow, ControllerValCol].Value = controller.TrackingNumber;
                    dataRow++;
                }
                if (controller.CalDue.HasValue)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[dataRow, ControllerHeaderCol, dataRow, 3], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[dataRow, ControllerHeaderCol].Value = "Calibration Due:";
                    CalReport.SetMultiCellStyle(sheet.Cells[dataRow, ControllerValCol, dataRow, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[dataRow, ControllerValCol].Value = controller.CalDue.Value.ToShortDateString();
                    dataRow++;
                }
            }
        }

        #endregion
    }
}
