/*
 * Writes a transducer's stream to an xlsx workbook: the constructor adds a pressure sheet and,
 * with temperature on, a temperature sheet, each headed in row 1; WritePacket appends a pressure
 * row per sample and at most one temperature row per packet. The first row written fixes a time
 * baseline on the transducer's view model, shared by later rows of both sheets.
 */
using Ixbelio.DevicesAsync;
using OfficeOpenXml;
using System;

namespace Ixbelio.Daq
{
    public class TransducerXlsxWriter : XlsxWriter
    {
        private TransducerViewModel TransUT => _deviceUT as TransducerViewModel;

        public TransducerXlsxWriter(TransducerViewModel transUT, ExcelWorkbook workbook, bool temperature, object channels = null)
            : base(transUT, workbook, temperature, channels)
        {
            var trans = transUT.Transducer;
            _pSheet = workbook.Worksheets.Add(trans.SerialNumber);
            WriteHeader(_pSheet, $"Pressure [{trans.PressureUnit}]");
            // Row 1 holds the header, so _pRow is the next row to fill.
            _pRow = 2;
            if (_temperature)
            {
                _tSheet = workbook.Worksheets.Add(trans.SerialNumber + TempSuffix);
                WriteHeader(_tSheet, $"Temperature [{trans.TemperatureUnit}]");
                _tRow = 2;
            }
        }

        public override void WritePacket(DevicePacket packet)
        {
            var transPack = packet as TransducerPacket;
            for (int i = 0; i < transPack.NumSamples; i++)
                WriteRow(_pSheet, _pRow++, transPack.Seconds[i], transPack.Nanoseconds[i], transPack.Values[i]);
            // The temperature row takes the time of the packet's first sample.
            if (_temperature && transPack.Temperature.HasValue)
                WriteRow(_tSheet, _tRow++, transPack.Seconds[0], transPack.Nanoseconds[0], transPack.Temperature.Value);
        }

        /// <summary>
        /// Columns: three system-time columns, then running time, each only if its option is on,
        /// then device seconds, nanoseconds and the value; WriteRow must write them in this order,
        /// and it reads the options again, so header and rows line up only while the options stay
        /// unchanged.
        /// </summary>
        private static void WriteHeader(ExcelWorksheet sheet, string measurement)
        {
            int col = 1;
            if (UserOptions.StreamSysTime)
            {
                sheet.Cells[1, col++].Value = "System Date";
                sheet.Cells[1, col++].Value = "System Time";
                sheet.Cells[1, col++].Value = "System Time [ns]";
            }
            if (UserOptions.StreamRunningTime)
                sheet.Cells[1, col++].Value = "Running Time [s]";
            sheet.Cells[1, col++].Value = "Time [s]";
            sheet.Cells[1, col++].Value = "Time [ns]";
            sheet.Cells[1, col].Value = measurement;
        }

        private void WriteRow(ExcelWorksheet sheet, int row, int seconds, int nanoseconds, double value)
        {
            int col = 1;
            if ((UserOptions.StreamSysTime || UserOptions.StreamRunningTime) && !TransUT.StartTimeSet)
            {
                DateTime now = DateTime.Now;
                // Host clock rounded to the nearest second by adding half a second of ticks before
                // truncating: 12:00:00.6 becomes 12:00:01.
                TransUT.HostSystemTime = new DateTime((now.Ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
                TransUT.StartTime_s = seconds;
                TransUT.StartTimeSet = true;
            }
            if (UserOptions.StreamSysTime)
            {
                DateTime timestamp = TransUT.HostSystemTime + new TimeSpan(0, 0, seconds - TransUT.StartTime_s);
                sheet.Cells[row, col].Style.Numberformat.Format = DateFormat;
                sheet.Cells[row, col++].Value = timestamp.Date;
                sheet.Cells[row, col].Style.Numberformat.Format = TimeFormat;
                sheet.Cells[row, col++].Value = timestamp.TimeOfDay;
                sheet.Cells[row, col++].Value = nanoseconds;
            }
            if (UserOptions.StreamRunningTime)
                sheet.Cells[row, col++].Value = seconds - TransUT.StartTime_s + nanoseconds / 1e9;
            sheet.Cells[row, col++].Value = seconds;
            sheet.Cells[row, col++].Value = nanoseconds;
            sheet.Cells[row, col].Value = value;
        }
    }
}
