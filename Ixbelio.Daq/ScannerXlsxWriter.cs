/*
 * Writes scanner packets into an EPPlus workbook. There is a pressure sheet named after the serial
 * number and, if requested, a temperature sheet with TempSuffix added. Each sheet gets a header in
 * row 1 that repeats one block per slot of the channel map. Each packet then fills the next row,
 * with its samples side by side in blocks separated by an empty column. The public WritePacket
 * picks the sheet by the packet's temperature flag and stores back the row counter that the
 * private overload returns.
 */
using Ixbelio.DevicesAsync;
using OfficeOpenXml;
using System;

namespace Ixbelio.Daq
{
    public class ScannerXlsxWriter : XlsxWriter
    {
        private ScannerViewModel ScannerUT => _deviceUT as ScannerViewModel;
        private Scanner Scanner => ScannerUT.Scanner;

        public ScannerXlsxWriter(ScannerViewModel scannerUT, ExcelWorkbook workbook, bool temperature, object channels) :
            base(scannerUT, workbook, temperature, channels)
        {
            CreateSheets(workbook);
        }

        private void CreateSheets(ExcelWorkbook wb)
        {
            _pSheet = wb.Worksheets.Add(Scanner.SerialNumber);
            WriteHeader(_pSheet, Scanner.PressureUnit.ToString(), _channels as int[,], Scanner.MaxA2Ds);
            // Row 1 holds the header, so data starts at row 2 in each sheet.
            _pRow = 2;
            if (_temperature)
            {
                _tSheet = wb.Worksheets.Add(Scanner.SerialNumber + TempSuffix);
                WriteHeader(_tSheet, Scanner.TemperatureUnit.ToString(), _channels as int[,], Scanner.MaxA2Ds);
                _tRow = 2;
            }
        }


        public override void WritePacket(DevicePacket packet)
        {
            ScannerPacket scannerPacket = packet as ScannerPacket;
            // The private overload returns the next free row, which is stored back into the
            // counter for the sheet just written.
            if (scannerPacket.TemperaturePacket)
                _tRow = WritePacket(_tSheet, scannerPacket, _tRow);
            else
                _pRow = WritePacket(_pSheet, scannerPacket, _pRow);
        }

        private int WritePacket(ExcelWorksheet sheet, ScannerPacket packet, int row)
        {
            try
            { 
                // col is not reset between samples, so each sample starts after the previous block
                // plus one blank column, in line with the header's per-slot blocks.
                int col = 1;
                for (int iSample = 0; iSample < packet.NumberSamples; ++iSample)
                {
                    var sample = packet.Samples[iSample];
                    if (UserOptions.StreamSysTime)
                    {
                        if (!ScannerUT.StartTimeSet)
                        {
                            DateTime now = DateTime.Now;
                            // Rounded to the nearest host second, e.g. 14:20:59.5 becomes
                            // 14:21:00.
                            ScannerUT.HostSystemTime = new DateTime((now.Ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
                            ScannerUT.StartTime_s = sample.PtpTime_s;
                            ScannerUT.StartTimeSet = true;
                        }
                        // PTP seconds elapsed since the anchor sample, added to the rounded host
                        // start.
                        int time_s = sample.PtpTime_s - ScannerUT.StartTime_s;
                        DateTime timestamp = ScannerUT.HostSystemTime + new TimeSpan(0, 0, time_s);
                        // The date and time-of-day cells get DateFormat and TimeFormat so Excel
                        // shows them as a date and a time.
                        sheet.Cells[row, col].Style.Numberformat.Format = DateFormat;
                        sheet.Cells[row, col++].Value = timestamp.Date;
                        sheet.Cells[row, col].Style.Numberformat.Format = TimeFormat;
                        sheet.Cells[row, col++].Value = timestamp.TimeOfDay;
                        sheet.Cells[row, col++].Value = sample.PtpTime_ns;
                    }
                    if (UserOptions.StreamRunningTime)
                    {
                        if (!ScannerUT.StartTimeSet)
                        {
                            DateTime now = DateTime.Now;
                            ScannerUT.HostSystemTime = new DateTime((now.Ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
                            ScannerUT.StartTime_s = sample.PtpTime_s;
                            ScannerUT.StartTimeSet = true;
                        }
                        // Example: PTP 2010 s, start 2000 s, 125000000 ns gives 10.125.
                        double runningTime_s = sample.PtpTime_s - ScannerUT.StartTime_s + sample.PtpTime_ns / 1e9;
                        sheet.Cells[row, col++].Value = runningTime_s;
                    }
                    sheet.Cells[row, col++].Value = sample.PtpTime_s;
                    sheet.Cells[row, col++].Value = sample.PtpTime_ns;
                    for (int i = 0; i < sample.Readings.Length; ++i)
                    {
                        // NaN is written as the text "NaN", so the reading shows in the sheet
                        // rather than as a number cell.
                        if (double.IsNaN(sample.Readings[i]))
                            sheet.Cells[row, col++].Value = "NaN";
                        else
                            sheet.Cells[row, col++].Value = sample.Readings[i];
                    }
                    col++;
                }
                // One row per packet, whatever its sample count.
                return row + 1;
            }
            catch (ObjectDisposedException)
            {
                // The row is not advanced here, so the next packet for this sheet writes into the
                // same row.
                return row;
            }
        }


        /// <summary>
        /// Header blocks use the same column order as the data: time labels, then "Ch n [unit]" for
        /// the first numA2Ds entries of each slot, then one blank column before the next slot.
        /// </summary>
        private void WriteHeader(ExcelWorksheet sheet, string unit, int[,] streamChannels, int numA2Ds)
        {
            int row = 1;
            int col = 1;
            int numSlots = streamChannels.GetLength(1);
            for (int iSlot = 0; iSlot < numSlots; ++iSlot)
            {
                if (UserOptions.StreamSysTime)
                {
                    sheet.Cells[row, col++].Value = "System Date";
                    sheet.Cells[row, col++].Value = "System Time";
                    sheet.Cells[row, col++].Value = "System Time [ns]";
                }
                if (UserOptions.StreamRunningTime)
                {
                    sheet.Cells[row, col++].Value = "Running Time [s]";
                }
                sheet.Cells[row, col++].Value = "Time [s]";
                sheet.Cells[row, col++].Value = "Time [ns]";
                for (int i = 0; i < numA2Ds; ++i)
                {
                    sheet.Cells[row, col++].Value = string.Format("Ch {0} [{1}]", streamChannels[i, iSlot].ToString(), unit);
                }
                col++;
            }
        }
    }
}
