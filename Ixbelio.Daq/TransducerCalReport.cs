/*
 * Writes transducer calibration results into Excel workbooks, one workbook per calibration run.
 * The public CreateReport builds a file name and copies the template workbook to that path through
 * CalReport. It then opens the copy with EPPlus, renames the first sheet and passes it to the
 * private overload. The overload fills the header dates, then the as-found block and the optional
 * as-left block of readings, percent errors and offset/gain coefficients, and finally the
 * pass/fail and pressure controller sections below the table. Every cell position comes from the
 * constants, which must match the template's layout.
 */
using System;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Ixbelio.Measurement;
using Ixbelio.Framework;
using Ixbelio.WpfControls;

namespace Ixbelio.Daq
{
    public static class TransducerCalReport
    {
        /// <summary>
        /// Workbook copied for every report; the row and column constants below index into its
        /// fixed layout.
        /// </summary>
        const string CalTemplateFile = "Transducer Cal Template.xlsx";
        const string Extension = ".xlsx";
        /// <summary>
        /// One-based worksheet rows, as EPPlus cell indexing uses. Rows 7 to 9 hold the dated
        /// lines, and their meaning shifts with the kind of calibration (see the date block in the
        /// private CreateReport).
        /// </summary>
        const int SerialNumRow = 5;
        const int UserStringRow = 6;
        const int FirstDateRow = 7;
        const int PriorDateRow = 7;
        const int NextDateRow = 9;

        /// <summary>
        /// HeadersCol is the value column of the header lines (serial, user string, dates), whose
        /// labels sit in column 1. HeadersRow holds the per-pressure titles just above the single
        /// data row 14.
        /// </summary>
        const int HeadersCol = 4;
        const int HeadersRow = 13;

        const int FirstDataRow = 14;
        const int FirstDataCol = 1;

        /// <summary>
        /// Pass/fail section layout: labels span columns 1 to 3, the value goes in column 4 and the
        /// unit in column 5.
        /// </summary>
        const int ToleranceHeaderCol = 1;
        const int ToleranceValueCol = 4;
        const int ToleranceUnitCol = 5;

        /// <summary>
        /// Pressure controller section layout: labels span columns 1 to 3, and values are styled
        /// across columns 4 to 6.
        /// </summary>
        const int ControllerHeaderCol = 1;
        const int ControllerValCol = 4;
        const int ControllerValColEnd = 6;

        /// <summary>
        /// Writes one workbook into directory for each entry in transCal.Datas. Each name joins
        /// prefix, the transducer id, the test date as yyyy-MM-dd and the time as HH-mm-ss with the
        /// configured separator, passes through CalReport.CleanFileName and gets the .xlsx
        /// extension. Two runs of one transducer in the same second therefore share a path.
        /// </summary>
        public static void CreateReport(TransducerCalTreeViewModel transCal, string directory, string prefix)
        {
            // Creates the whole directory path when it is missing; an existing directory is left
            // as it is.
            Directory.CreateDirectory(directory);

            foreach (var calData in transCal.Datas)
            {
                // The user string names the file and sheet only when the FileUserString option is
                // on and the string is not blank; otherwise the serial number is used.
                string transducerString = (UserOptions.FileUserString && (!string.IsNullOrWhiteSpace(transCal.Transducer.UserString))) ? transCal.Transducer.UserString : transCal.Transducer.SerialNumber;
                DateTime date = calData.TestDate;
                string fileName = $"{prefix}{UserOptions.FileWordSeparator}{transducerString}{UserOptions.FileWordSeparator}{date.ToString("yyyy-MM-dd")}{UserOptions.FileWordSeparator}{date.ToString("HH-mm-ss")}";
                string filePath = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(fileName)), Extension);

                try
                {
                    // The template must be copied first, because the ExcelPackage below opens the
                    // file at filePath and writes into its first worksheet.
                    CalReport.CreateFileFromTemplate(CalTemplateFile, filePath);

                    using (var package = new ExcelPackage(new FileInfo(filePath)))
                    {
                        var sheet = package.Workbook.Worksheets.First();
                        // The sheet takes the same transducer id that the file name uses.
                        sheet.Name = transducerString;
                        CreateReport(sheet, transCal.Transducer.Sensor, calData);

                        package.Save();
                    }
                }
                catch (Exception err)
                {
                    // A failure on one run is shown as a warning, and the loop goes on with the
                    // next run, so one bad file does not stop the others.
                    var msg = new MessageViewModel(err.Message, "Error", MessageButtons.OK, MessageIcon.Warning, false);
                    WindowController.Show(msg, true);
                }
            }
        }

        /// <summary>
        /// Fills one worksheet for a single calibration run. It relies on ValuesBefore, and on
        /// ValuesAfter when as-left data exists, having at least one entry per calibration
        /// pressure, since both are indexed by pressure position.
        /// </summary>
        static void CreateReport(ExcelWorksheet sheet, TransducerSensor transducer, CalibrationData calData)
        {
            // Starts as pass and is cleared by any failing reading that counts. It is only written
            // out in the pass/fail section.
            bool testIsPass = true;
            var pressures = calData.Cal.Pressures;

            DateTime testDate = calData.TestDate;
            DateTime? calDate = transducer.CalDate;
            DateTime? priorCalDate = transducer.PriorCalDate;
            DateTime? dueCalDate = transducer.CalDueDate;

            // As-left data counts as present when the first after-reading has a value, or the
            // after-offset does when there are no after-readings. This one check decides whether
            // every As Left column is written.
            bool asLeftDataAvail = (calData.ValuesAfter.FirstOrDefault() ?? calData.OffsetAfter).Value != null;

            // Two or more pressures make a full calibration, exactly one makes a zero-only
            // calibration, and none leaves a coefficient-only report.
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

            // A full calibration uses row 8 for the cal or test date, so rows 7 and 9 can carry
            // the prior and due dates. Other kinds put the test date on row 7.
            int calTestDateRow = calType == CalType.Full ? 8 : FirstDateRow;
            // Columns, one per pressure: as-found readings, optional % error columns, then offset
            // and gain, then the same again for as-left. With 3 pressures and CalShowError on,
            // that gives data 1-3, error 4-6, offset 7, gain 8, as-left 9-11, 12-14, 15, 16. With
            // it off, colError equals colAdj, giving 1-3, 4, 5, then 6-8, 9, 10.
            int colData1, colError1, colAdj1, colAdj1End, colData2, colError2, colAdj2, colAdj2End;
            colData1 = FirstDataCol;
            colError1 = colData1 + pressures.Count();
            colAdj1 = colData1 + pressures.Count();
            if (UserOptions.CalShowError)
            {
                colAdj1 += pressures.Count();
            }
            colAdj1End = colAdj1 + 1;
            colData2 = colAdj1End + 1;
            colError2 = colData2 + pressures.Count();
            colAdj2 = colData2 + pressures.Count();
            if (UserOptions.CalShowError)
            {
                colAdj2 += pressures.Count();
            }
            colAdj2End = colAdj2 + 1;

            sheet.Cells[SerialNumRow, HeadersCol].Value = transducer.Transducer.SerialNumber;

            // With no user string, the template's label in column 1 is blanked along with the
            // value, so the whole line disappears.
            if (String.IsNullOrWhiteSpace(transducer.Transducer.UserString))
            {
                sheet.Cells[UserStringRow, 1].Value = string.Empty;
                sheet.Cells[UserStringRow, HeadersCol].Value = string.Empty;
            }
            else
            {
                sheet.Cells[UserStringRow, HeadersCol].Value = transducer.Transducer.UserString;
            }

            if (calType == CalType.Full)
            {
                // Full
                if (transducer.CalDateChanged)
                {
                    // After a cal date change, row 8 is relabelled as the cal date and row 9 gets
                    // the due date; calDate must then have a value. Otherwise row 8 shows the test
                    // date and row 9 is blanked completely.
                    sheet.Cells[calTestDateRow, HeadersCol].Value = calDate.Value.ToShortDateString();
                    sheet.Cells[calTestDateRow, 1].Value = "Cal Date:";
                    sheet.Cells[NextDateRow, HeadersCol].Value = dueCalDate.HasValue ? dueCalDate.Value.ToShortDateString() : string.Empty;
                }
                else
                {
                    sheet.Cells[calTestDateRow, HeadersCol].Value = testDate.ToShortDateString();
                    sheet.Cells[calTestDateRow, 1].Value = "Test Date:";
                    sheet.Cells[NextDateRow, HeadersCol].Value = string.Empty;
                    sheet.Cells[NextDateRow, 1].Value = string.Empty;
                }
                // In both branches, row 7 shows the prior cal date, or stays blank when none is
                // recorded.
                sheet.Cells[PriorDateRow, HeadersCol].Value = priorCalDate.HasValue ? priorCalDate.Value.ToShortDateString() : string.Empty;
            }
            else
            {
                // Zero-only and coefficient-only reports show just the test date on row 7, and
                // they blank the labels and values of rows 8 and 9.
                sheet.Cells[calTestDateRow, 1].Value = "Test Date:";
                sheet.Cells[calTestDateRow, HeadersCol].Value = testDate.ToShortDateString();

                sheet.Cells[calTestDateRow + 1, 1].Value = string.Empty;
                sheet.Cells[calTestDateRow + 2, 1].Value = string.Empty;
                sheet.Cells[calTestDateRow + 1, HeadersCol].Value = string.Empty;
                sheet.Cells[calTestDateRow + 2, HeadersCol].Value = string.Empty;
            }

            // Row 11 titles the two blocks: As Found spans the first block's readings through its
            // gain column, and As Left spans the same range of the second block.
            CalReport.SetMultiTitleCellStyle(sheet.Cells[FirstDataRow - 3, colData1, FirstDataRow - 3, colAdj1End], false);
            sheet.Cells[FirstDataRow - 3, colData1].Value = "As Found";
            if (asLeftDataAvail)
            {
                CalReport.SetMultiTitleCellStyle(sheet.Cells[FirstDataRow - 3, colData2, FirstDataRow - 3, colAdj2End], false);
                sheet.Cells[FirstDataRow - 3, colData2].Value = "As Left";
            }

            // The Result and % Error group titles on row 12, and the per-pressure titles on row
            // 13, are written only when calibration pressures exist.
            if (calType != CalType.None)
            {
                CalReport.SetMultiTitleCellStyle(sheet.Cells[FirstDataRow - 2, colData1, FirstDataRow - 2, colError1 - 1], true);
                sheet.Cells[FirstDataRow - 2, colData1].Value = "Result";

                if (UserOptions.CalShowError)
                {
                    CalReport.SetMultiTitleCellStyle(sheet.Cells[FirstDataRow - 2, colError1, FirstDataRow - 2, colAdj1 - 1], true);
                    sheet.Cells[FirstDataRow - 2, colError1].Value = "% Error";
                }

                if (asLeftDataAvail)
                {
                    CalReport.SetMultiTitleCellStyle(sheet.Cells[FirstDataRow - 2, colData2, FirstDataRow - 2, colError2 - 1], true);
                    sheet.Cells[FirstDataRow - 2, colData2].Value = "Result";
                    if (UserOptions.CalShowError)
                    {
                        CalReport.SetMultiTitleCellStyle(sheet.Cells[FirstDataRow - 2, colError2, FirstDataRow - 2, colAdj2 - 1], true);
                        sheet.Cells[FirstDataRow - 2, colError2].Value = "% Error";

                    }
                }

                //HeadersRow fill in title row
                for (int i = 0; i < pressures.Count; i++)
                {
                    // Each pressure's text titles its reading column and, when errors are shown,
                    // its % error column, in both blocks.
                    CalReport.SetTitleStyle(sheet.Cells[HeadersRow, colData1 + i]);
                    sheet.Cells[HeadersRow, colData1 + i].Value = pressures[i].ToString();
                    if (UserOptions.CalShowError)
                    {
                        CalReport.SetTitleStyle(sheet.Cells[HeadersRow, colError1 + i]);
                        sheet.Cells[HeadersRow, colError1 + i].Value = string.Format("{0}", pressures[i].ToString());
                    }

                    if (asLeftDataAvail)
                    {
                        CalReport.SetTitleStyle(sheet.Cells[HeadersRow, colData2 + i]);
                        sheet.Cells[HeadersRow, colData2 + i].Value = pressures[i].ToString();
                        if (UserOptions.CalShowError)
                        {
                            CalReport.SetTitleStyle(sheet.Cells[HeadersRow, colError2 + i]);
                            sheet.Cells[HeadersRow, colError2 + i].Value = string.Format("{0}", pressures[i].ToString());
                        }
                    }
                }
            }

            // The Offset, Gain and Coef titles are written even for a coefficient-only report,
            // because they do not depend on the pressures.
            CalReport.SetTitleStyle(sheet.Cells[HeadersRow, colAdj1]);
            CalReport.SetTitleStyle(sheet.Cells[HeadersRow, colAdj1End]);
            sheet.Cells[HeadersRow, colAdj1].Value = "Offset";
            sheet.Cells[HeadersRow, colAdj1End].Value = "Gain";

            CalReport.SetMultiTitleCellStyle(sheet.Cells[FirstDataRow - 2, colAdj1, FirstDataRow - 2, colAdj1End], false);
            sheet.Cells[FirstDataRow - 2, colAdj1].Value = "Coef";

            if (asLeftDataAvail)
            {
                CalReport.SetTitleStyle(sheet.Cells[HeadersRow, colAdj2]);
                CalReport.SetTitleStyle(sheet.Cells[HeadersRow, colAdj2End]);
                sheet.Cells[HeadersRow, colAdj2].Value = "Offset";
                sheet.Cells[HeadersRow, colAdj2End].Value = "Gain";

                CalReport.SetMultiTitleCellStyle(sheet.Cells[FirstDataRow - 2, colAdj2, FirstDataRow - 2, colAdj2End], false);
                sheet.Cells[FirstDataRow - 2, colAdj2].Value = "Coef";
            }

            //Block fill since data is horizontal and easier to view horizontally, Rows are left to right
            for (int i = 0; i < pressures.Count(); i++)
            {
                // Row 14 is the single data row, holding the readings from left to right.
                sheet.Cells[FirstDataRow, colData1 + i].Value = calData.ValuesBefore[i].Value;
                CalReport.SetNumberCellStyle(sheet.Cells[FirstDataRow, colData1 + i], calData.ValuesBefore[i].Fail);

                // As-found failures decide the result only when there is no as-left data. Once
                // as-left data exists, only the as-left readings and coefficients count.
                if (!asLeftDataAvail & calData.ValuesBefore[i].Fail)
                    testIsPass = false;
                if (UserOptions.CalShowError)
                {
                    // Errors are stored as fractions and shown as percent, so 0.0123 becomes 1.23;
                    // a missing error leaves the cell empty.
                    sheet.Cells[FirstDataRow, colError1 + i].Value = calData.ValuesBefore[i].Error.HasValue ? (calData.ValuesBefore[i].Error * 100) : (double?)null;
                    CalReport.SetNumberCellStyle(sheet.Cells[FirstDataRow, colError1 + i], calData.ValuesBefore[i].Fail);
                }

                if (asLeftDataAvail)
                {
                    sheet.Cells[FirstDataRow, colData2 + i].Value = calData.ValuesAfter[i].Value;
                    if (UserOptions.CalShowError)
                    {
                        sheet.Cells[FirstDataRow, colError2 + i].Value = calData.ValuesAfter[i].Error.HasValue ? (calData.ValuesAfter[i].Error * 100) : (double?)null;
                        CalReport.SetNumberCellStyle(sheet.Cells[FirstDataRow, colError2 + i], calData.ValuesAfter[i].Fail);
                    }
                    CalReport.SetNumberCellStyle(sheet.Cells[FirstDataRow, colData2 + i], calData.ValuesAfter[i].Fail);
                    if (calData.ValuesAfter[i].Fail)
                        testIsPass = false;
                }
            }

            //Cols
            sheet.Cells[FirstDataRow, colAdj1].Value = calData.OffsetBefore.Value;
            sheet.Cells[FirstDataRow, colAdj1End].Value = calData.GainBefore.Value;
            // As-found offset and gain are styled as never failing. Only their as-left
            // counterparts are flagged and can affect the result.
            CalReport.SetNumberCellStyle(sheet.Cells[FirstDataRow, colAdj1], false);
            CalReport.SetNumberCellStyle(sheet.Cells[FirstDataRow, colAdj1End], false);

            if (asLeftDataAvail)
            {
                sheet.Cells[FirstDataRow, colAdj2].Value = calData.OffsetAfter.Value;
                sheet.Cells[FirstDataRow, colAdj2End].Value = calData.GainAfter.Value;
                CalReport.SetNumberCellStyle(sheet.Cells[FirstDataRow, colAdj2], calData.OffsetAfter.Fail);
                if (calData.OffsetAfter.Fail)
                    testIsPass = false;
                CalReport.SetNumberCellStyle(sheet.Cells[FirstDataRow, colAdj2End], calData.GainAfter.Fail);
                if (calData.GainAfter.Fail)
                    testIsPass = false;
            }

            //col lines
            int lastRow = FirstDataRow - 1 + 1;
            // Borders run from title row 13 to data row 14. A thin line left of each Offset column
            // and a medium line right of each Gain column separate the coefficients from the
            // readings.
            sheet.Cells[HeadersRow, colAdj1, lastRow, colAdj1].Style.Border.Left.Style = ExcelBorderStyle.Thin;
            sheet.Cells[HeadersRow, colAdj1End, lastRow, colAdj1End].Style.Border.Right.Style = ExcelBorderStyle.Medium;
            // The medium left edge of the first block and the as-left coefficient lines are drawn
            // only when pressures and as-left data both exist.
            if (calType != CalType.None && asLeftDataAvail)
            {
                sheet.Cells[HeadersRow, colData1, lastRow, colData1].Style.Border.Left.Style = ExcelBorderStyle.Medium;
                sheet.Cells[HeadersRow, colAdj2, lastRow, colAdj2].Style.Border.Left.Style = ExcelBorderStyle.Thin;
                sheet.Cells[HeadersRow, colAdj2End, lastRow, colAdj2End].Style.Border.Right.Style = ExcelBorderStyle.Medium;
            }


            // Sections below the table start at row 16, which leaves row 15 blank. insertRow
            // advances once for each row written, so each later section stacks directly below
            // whatever came before.
            int insertRow = 15 + 1;
            #region Pass/Fail Criteria
            // Criteria appear only when failure flagging is on and pressures exist. Tolerances are
            // stored as fractions and printed as percent, so 0.005 prints as 0.5 %FS.
            if (UserOptions.CalFlagFailed && (calType != CalType.None))
            {
                CalReport.SetMultiCellStyle(sheet.Cells[insertRow, ToleranceHeaderCol, insertRow, ToleranceValueCol + 2], true, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[insertRow, ToleranceHeaderCol].Value = "Pass/Fail Criteria";
                insertRow++;

                CalReport.SetMultiCellStyle(sheet.Cells[insertRow, ToleranceHeaderCol, insertRow, ToleranceValueCol - 1], false, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[insertRow, ToleranceHeaderCol].Value = "Output Tolerance:";
                sheet.Cells[insertRow, ToleranceValueCol].Value = UserOptions.CalFailTolerance * 100;
                sheet.Cells[insertRow, ToleranceUnitCol].Value = "%FS";
                insertRow++;

                CalReport.SetMultiCellStyle(sheet.Cells[insertRow, ToleranceHeaderCol, insertRow, ToleranceValueCol - 1], false, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[insertRow, ToleranceHeaderCol].Value = "Offset Tolerance:";
                sheet.Cells[insertRow, ToleranceValueCol].Value = UserOptions.CalOffsetFailTolerance * 100;
                sheet.Cells[insertRow, ToleranceUnitCol].Value = "%FS";
                insertRow++;

                CalReport.SetMultiCellStyle(sheet.Cells[insertRow, ToleranceHeaderCol, insertRow, ToleranceValueCol - 1], false, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[insertRow, ToleranceHeaderCol].Value = "Gain Tolerance:";
                sheet.Cells[insertRow, ToleranceValueCol].Value = UserOptions.CalGainFailTolerance * 100;
                sheet.Cells[insertRow, ToleranceUnitCol].Value = "%";
                insertRow++;

                CalReport.SetMultiCellStyle(sheet.Cells[insertRow, ToleranceHeaderCol, insertRow, ToleranceValueCol - 1], true, ExcelHorizontalAlignment.CenterContinuous);
                sheet.Cells[insertRow, ToleranceHeaderCol].Value = "Test Result:";
                CalReport.SetMultiCellStyle(sheet.Cells[insertRow, ToleranceValueCol, insertRow, ToleranceValueCol + 1], true, ExcelHorizontalAlignment.CenterContinuous);
                // A FAIL result also fills both result cells red.
                if (testIsPass)
                {
                    sheet.Cells[insertRow, ToleranceValueCol].Value = "PASS";
                }
                else
                {
                    sheet.Cells[insertRow, ToleranceValueCol].Value = "FAIL";
                    sheet.Cells[insertRow, ToleranceValueCol, insertRow, ToleranceValueCol + 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    sheet.Cells[insertRow, ToleranceValueCol, insertRow, ToleranceValueCol + 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.Red);
                }
                insertRow++;
            }
            #endregion

            #region Pressure Controller
            // The controller section is skipped when the calibration has no pressure source. Its
            // first increment leaves a blank row above it.
            var controller = calData.Cal.PSource;
            if (controller != null)
            {
                insertRow++;
                // The section title appears only if at least one of the three detail lines below
                // will be written, so a controller with no details adds just the blank row.
                if (!string.IsNullOrWhiteSpace(controller.SerialNumber) || !string.IsNullOrWhiteSpace(controller.TrackingNumber) || controller.CalDue.HasValue)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[insertRow, ControllerHeaderCol, insertRow, ControllerValColEnd], true, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[insertRow, ControllerHeaderCol].Value = "Pressure Controller";
                    insertRow++;
                }

                // Each detail line is written only when it has a value and takes the next free
                // row, so absent entries leave no gaps.
                if (!string.IsNullOrWhiteSpace(controller.SerialNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[insertRow, ControllerHeaderCol, insertRow, ControllerValCol - 1], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[insertRow, ControllerHeaderCol].Value = "Serial Number:";
                    CalReport.SetMultiCellStyle(sheet.Cells[insertRow, ControllerValCol, insertRow, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[insertRow, ControllerValCol].Value = controller.SerialNumber;
                    insertRow++;
                }

                if (!string.IsNullOrWhiteSpace(controller.TrackingNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[insertRow, ControllerHeaderCol, insertRow, ControllerValCol - 1], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[insertRow, ControllerHeaderCol].Value = "Tracking Number:";
                    CalReport.SetMultiCellStyle(sheet.Cells[insertRow, ControllerValCol, insertRow, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[insertRow, ControllerValCol].Value = controller.TrackingNumber;
                    insertRow++;
                }

                if (controller.CalDue.HasValue)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[insertRow, ControllerHeaderCol, insertRow, ControllerValCol - 1], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[insertRow, ControllerHeaderCol].Value = "Calibration Due:";
                    CalReport.SetMultiCellStyle(sheet.Cells[insertRow, ControllerValCol, insertRow, ControllerValColEnd], false, ExcelHorizontalAlignment.CenterContinuous);
                    sheet.Cells[insertRow, ControllerValCol].Value = controller.CalDue.Value.ToShortDateString();
                    insertRow++;
                }
            }
            #endregion
        }

    }
}
