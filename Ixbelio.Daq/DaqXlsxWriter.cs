/*
 * Writes DAQ packets into worksheets of an EPPlus workbook, one sheet per sensor group named from
 * the device serial number: pressure, an optional temperature sheet for the pressure channels,
 * voltage, and RTD. The constructor splits the channels by sensor class and adds the sheets with a
 * header in row 1. Each group keeps its own next-row counter starting at 2. WritePacket fills one
 * row per sample in each group's sheet through WriteSample, which formats the time cells and
 * leaves non-finite values blank. No new sheets are started here, so rows keep growing for as long
 * as packets arrive.
 */
using Ixbelio.DevicesAsync;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixbelio.Daq
{
    public class DaqXlsxWriter : XlsxWriter
    {
        private List<DaqSensorViewModel> _pressureChannels;
        private List<DaqSensorViewModel> _rtdChannels;
        private List<DaqSensorViewModel> _vChannels;
        protected ExcelWorksheet _vSheet;
        protected ExcelWorksheet _rtdSheet;
        /// <summary>
        /// Next row to fill in the V and RTD sheets, since row 1 holds the header.
        /// </summary>
        private int _vRow;
        private int _rtdRow;

        private DaqViewModel DaqUT => _deviceUT as DaqViewModel;
        private Daq Daq => DaqUT.Daq;


        public DaqXlsxWriter(DaqViewModel daqUT, ExcelWorkbook workbook, bool temperature, object channels) :
            base(daqUT, workbook, temperature, channels)
        {
            // Channels must arrive as a DaqSensorViewModel array, otherwise the cast throws.
            var streamChannels = (DaqSensorViewModel[])_channels;
            _pressureChannels = streamChannels.Where(c => c.Channel.Class == SensorClass.Pressure).ToList();
            _rtdChannels = streamChannels.Where(c => c.Channel.Class == SensorClass.Temperature).ToList();
            _vChannels = streamChannels.Where(c => c.Channel.Class == SensorClass.Voltage).ToList();
            CreateSheets(workbook);
        }
        

        private void CreateSheets(ExcelWorkbook wb)
        {
            // Reset so the first row written takes a new anchor for the time columns from the
            // current host clock.
            _deviceUT.StartTimeSet = false;
            if (_pressureChannels.Count > 0)
            {
                // Each sheet name is the serial number plus a suffix. EPPlus rejects a name that
                // already exists in the workbook.
                _pSheet = wb.Worksheets.Add(Daq.SerialNumber);
                WriteHeader(_pSheet, Daq.PressureUnit.ToString(), _pressureChannels);
                _pRow = 2;
                if (_temperature)
                {
                    _tSheet = wb.Worksheets.Add(Daq.SerialNumber + TempSuffix);
                    WriteHeader(_tSheet, Daq.TemperatureUnit.ToString(), _pressureChannels);
                }
                _tRow = 2;
            }
            if (_vChannels.Count > 0)
            {
                _vSheet = wb.Worksheets.Add(Daq.SerialNumber + " V");
                WriteHeader(_vSheet, "V", _vChannels);
                _vRow = 2;
            }
            if (_rtdChannels.Count > 0)
            {
                _rtdSheet = wb.Worksheets.Add(Daq.SerialNumber + " RTD");
                WriteHeader(_rtdSheet, Daq.TemperatureUnit.ToString(), _rtdChannels);
                _rtdRow = 2;
            }
        }

        /// <summary>
        /// Labels go in row 1 in the column order WriteSample fills: the optional system-time
        /// columns, optional running time, seconds, nanoseconds, then one "name [unit]" column per
        /// channel.
        /// </summary>
        private void WriteHeader(ExcelWorksheet sheet, string unit, IList<DaqSensorViewModel> channels)
        {
            int row = 1;
            int col = 1;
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
            for (int i = 0; i < channels.Count; ++i)
            {
                sheet.Cells[row, col++].Value = $"{DaqSciChartViewModel.GetChannelName(channels[i])} [{unit}]";
            }
        }

        public override void WritePacket(DevicePacket packet)
        {
            var daqPacket = packet as DaqPacket;
            // An ObjectDisposedException stops the rest of the packet; rows already written stay
            // as they are.
            try
            {
                if (_pressureChannels.Count > 0)
                {
                    if (_temperature)
                        WriteSample(_tSheet, _tRow++, _pressureChannels, daqPacket.TemperatureValues, daqPacket.Seconds[0], daqPacket.Nanoseconds[0]);
                    for (int i = 0; i < daqPacket.NumberSamples; ++i)
                        WriteSample(_pSheet, _pRow++, _pressureChannels, daqPacket.Values[i], daqPacket.Seconds[i], daqPacket.Nanoseconds[i]);
                }
                if (_vChannels.Count > 0)
                {
                    for (int i = 0; i < daqPacket.NumberSamples; ++i)
                        WriteSample(_vSheet, _vRow++, _vChannels, daqPacket.Values[i], daqPacket.Seconds[i], daqPacket.Nanoseconds[i]);
                }
                if (_rtdChannels.Count > 0)
                {
                    for (int i = 0; i < daqPacket.NumberSamples; ++i)
                        WriteSample(_rtdSheet, _rtdRow++, _rtdChannels, daqPacket.Values[i], daqPacket.Seconds[i], daqPacket.Nanoseconds[i]);
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }


        private void WriteSample(ExcelWorksheet sheet, int row, List<DaqSensorViewModel> channels, double[] values, int seconds, int nanoseconds)
        {
            int col = 1;
            if (UserOptions.StreamSysTime)
            {
                if (!DaqUT.StartTimeSet)
                {
                    DateTime now = DateTime.Now;
                    // Rounds host time to the nearest second, so 08:15:30.7 becomes 08:15:31.
                    DaqUT.HostSystemTime = new DateTime((now.Ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
                    DaqUT.StartTime_s = seconds;
                    DaqUT.StartTimeSet = true;
                }
                int time_s = seconds - DaqUT.StartTime_s;
                // Device seconds elapsed since the anchor sample are added to the rounded host
                // start; start 1000 and current 1003 give host start plus 3 s.
                DateTime timestamp = DaqUT.HostSystemTime + new TimeSpan(0, 0, time_s);
                // The date and time-of-day cells get DateFormat and TimeFormat so Excel shows them
                // as a date and a time rather than raw numbers.
                sheet.Cells[row, col].Style.Numberformat.Format = DateFormat;
                sheet.Cells[row, col++].Value = timestamp.Date;
                sheet.Cells[row, col].Style.Numberformat.Format = TimeFormat;
                sheet.Cells[row, col++].Value = timestamp.TimeOfDay;
                sheet.Cells[row, col++].Value = nanoseconds;
            }
            if (UserOptions.StreamRunningTime)
            {
                // Shares the anchor with the system-time branch, so both columns count from the
                // same first sample.
                if (!DaqUT.StartTimeSet)
                {
                    DateTime now = DateTime.Now;
                    DaqUT.HostSystemTime = new DateTime((now.Ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
                    DaqUT.StartTime_s = seconds;
                    DaqUT.StartTimeSet = true;
                }
                // Example: seconds 1003, start 1000, nanoseconds 500000000 gives 3.5.
                double runningTime_s = seconds - DaqUT.StartTime_s + nanoseconds / 1e9;
                sheet.Cells[row, col++].Value = runningTime_s;
            }
            sheet.Cells[row, col++].Value = seconds;
            sheet.Cells[row, col++].Value = nanoseconds;
            foreach (DaqSensorViewModel channel in channels)
            {
                int iChannel = channel.Channel.ChannelNumber;
                double value = values[iChannel];
                // NaN and infinite readings leave the cell empty, but col still advances so later
                // channels stay under their headers.
                if (!double.IsNaN(value) && !double.IsInfinity(value))
                    sheet.Cells[row, col].Value = value;
                col++;
            }
            col++;
        }
    }
}
