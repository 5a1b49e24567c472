/*
 * Streams DAQ packets into CSV files, one file per sensor group: pressure, an optional temperature
 * file for the pressure channels, voltage, and RTD. The constructor splits the selected channels
 * by sensor class. CreateWriters then opens a file and writes a header for each group that has
 * channels. WritePacket appends one line per sample to each open file and keeps a running sample
 * count. When the count reaches the configured maximum, it closes every file and opens a fresh
 * set, which also clears the device's start-time anchor so timestamps restart from the next
 * sample.
 */
using Ixbelio.DevicesAsync;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixbelio.Daq
{
    public sealed class DaqCsvWriter : CsvWriter
    {
        /// <summary>
        /// Groups are fixed at construction; an empty list means that group's file is never opened
        /// and its writer stays null.
        /// </summary>
        private List<DaqSensorViewModel> _pressureChannels;
        private List<DaqSensorViewModel> _rtdChannels;
        private List<DaqSensorViewModel> _vChannels;
        private StreamWriter _vWriter;
        private StreamWriter _rtdWriter;

        private DaqViewModel DaqUT => _deviceUT as DaqViewModel;
        private Daq Daq => DaqUT.Daq;


        public DaqCsvWriter(DaqViewModel daqUT, string directory, bool temperature, object channels)
            : base(daqUT, directory, temperature, channels)
        {
            // The base constructor keeps the channels as object; here they must be a
            // DaqSensorViewModel array or the cast throws InvalidCastException.
            var streamChannels = (DaqSensorViewModel[])_channels;
            _pressureChannels = streamChannels.Where(c => c.Channel.Class == SensorClass.Pressure).ToList();
            _rtdChannels = streamChannels.Where(c => c.Channel.Class == SensorClass.Temperature).ToList();
            _vChannels = streamChannels.Where(c => c.Channel.Class == SensorClass.Voltage).ToList();
            CreateWriters();
        }
        

        public override void CreateWriters()
        {
            // Clearing the flag makes the first sample written to the new files set a new anchor
            // for the system-time and running-time columns.
            _deviceUT.StartTimeSet = false;
            if (_pressureChannels.Count > 0)
            {
                _pWriter = new StreamWriter(GetFileName(""));
                WriteHeader(_pWriter, Daq.PressureUnit.ToString(), _pressureChannels);
                if (_temperature)
                {
                    // The temperature file reuses the pressure channel list, so its columns line
                    // up with the pressure file but carry the temperature unit.
                    _tWriter = new StreamWriter(GetFileName("Temp"));
                    WriteHeader(_tWriter, Daq.TemperatureUnit.ToString(), _pressureChannels);
                }
            }
            if (_vChannels.Count > 0)
            {
                _vWriter = new StreamWriter(GetFileName("V"));
                WriteHeader(_vWriter, "V", _vChannels);
            }
            if (_rtdChannels.Count > 0)
            {
                _rtdWriter = new StreamWriter(GetFileName("RTD"));
                WriteHeader(_rtdWriter, Daq.TemperatureUnit.ToString(), _rtdChannels);
            }
        }

        /// <summary>
        /// Closes the V and RTD files after the base close step; each is null when its group had no
        /// channels, hence the checks.
        /// </summary>
        public override void CloseWriters()
        {
            base.CloseWriters();
            if (_vWriter != null)
                _vWriter.Close();
            if (_rtdWriter != null)
                _rtdWriter.Close();
        }

        public override void WritePacket(DevicePacket packet)
        {
            // Every group reads the same Values array for a sample; WriteSample picks each group's
            // columns out of it by channel number.
            var daqPacket = packet as DaqPacket;
            if (_pressureChannels.Count > 0)
            {
                if (_temperature)
                { 
                    // Temperature gets only one line per packet, stamped with the first sample's
                    // time.
                    WriteSample(_tWriter, _pressureChannels, daqPacket.TemperatureValues, daqPacket.Seconds[0], daqPacket.Nanoseconds[0]);
                }
                for (int i = 0; i < daqPacket.NumberSamples; ++i)
                {
                    WriteSample(_pWriter, _pressureChannels, daqPacket.Values[i], daqPacket.Seconds[i], daqPacket.Nanoseconds[i]);
                }
            }
            if (_vChannels.Count > 0)
            {
                for (int i = 0; i < daqPacket.NumberSamples; ++i)
                {
                    WriteSample(_vWriter, _vChannels, daqPacket.Values[i], daqPacket.Seconds[i], daqPacket.Nanoseconds[i]);
                }
            }
            if (_rtdChannels.Count > 0)
            {
                for (int i = 0; i < daqPacket.NumberSamples; ++i)
                {
                    WriteSample(_rtdWriter, _rtdChannels, daqPacket.Values[i], daqPacket.Seconds[i], daqPacket.Nanoseconds[i]);
                }
            }

            // Counts samples, not lines: with a limit of 1000, twenty packets of 50 samples reach
            // it, and _numFiles goes up before the files are closed and reopened.
            _numSamples += (uint)daqPacket.NumberSamples;
            if (_numSamples >= UserOptions.StreamMaxSamples)
            {
                ++_numFiles;
                _numSamples = 0;
                CloseWriters();
                CreateWriters();
            }
        }


        /// <summary>
        /// Column order matches WriteSample: the comment symbol prefixed to the first label, the
        /// optional system-time and running-time columns, raw seconds and nanoseconds, then one
        /// "name [unit]" column per channel. Every field ends in a separator, with one extra
        /// separator before the line end.
        /// </summary>
        private static void WriteHeader(StreamWriter writer, string unit, IList<DaqSensorViewModel> channels)
        {
            writer.Write(UserOptions.StreamCommentSymbol);
            if (UserOptions.StreamSysTime)
            {
                writer.Write("System Date");
                writer.Write(CsvSeparator);
                writer.Write("System Time");
                writer.Write(CsvSeparator);
                writer.Write("System Time [ns]");
                writer.Write(CsvSeparator);
            }
            if (UserOptions.StreamRunningTime)
            {
                writer.Write("Running Time [s]");
                writer.Write(CsvSeparator);
            }
            writer.Write("Time [s]");
            writer.Write(CsvSeparator);
            writer.Write("Time [ns]");
            writer.Write(CsvSeparator);
            for (int i = 0; i < channels.Count; ++i)
            {
                writer.Write($"{DaqSciChartViewModel.GetChannelName(channels[i])} [{unit}]");
                writer.Write(CsvSeparator);
            }
            writer.Write(CsvSeparator);
            writer.WriteLine();
        }

        private void WriteSample(StreamWriter writer, List<DaqSensorViewModel> channels, double[] values, int seconds, int nanoseconds)
        {
            // Writing to a writer that is already closed throws ObjectDisposedException, which is
            // caught so that sample is dropped without error.
            try
            { 
                if (UserOptions.StreamSysTime)
                {
                    if (!DaqUT.StartTimeSet)
                    {
                        DateTime now = DateTime.Now;
                        // Rounds the host clock to the nearest whole second: 12:00:00.6 becomes
                        // 12:00:01 and 12:00:00.4 becomes 12:00:00.
                        DaqUT.HostSystemTime = new DateTime((now.Ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
                        DaqUT.StartTime_s = seconds;
                        DaqUT.StartTimeSet = true;
                    }
                    // Device seconds elapsed since the anchor sample are added to the rounded host
                    // start; start 1000 and current 1005 give host start plus 5 s.
                    int time_s = seconds - DaqUT.StartTime_s;
                    DateTime timestamp = DaqUT.HostSystemTime + new TimeSpan(0, 0, time_s);
                    writer.Write(timestamp.Date.ToString("yyyy/MM/dd"));
                    writer.Write(CsvSeparator);
                    writer.Write(timestamp.TimeOfDay);
                    writer.Write(CsvSeparator);
                    writer.Write(nanoseconds.ToString());
                    writer.Write(CsvSeparator);
                }
                if (UserOptions.StreamRunningTime)
                {
                    // Same anchoring as the system-time branch; whichever runs first sets the
                    // shared start, so both columns measure from the same sample.
                    if (!DaqUT.StartTimeSet)
                    {
                        DateTime now = DateTime.Now;
                        DaqUT.HostSystemTime = new DateTime((now.Ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
                        DaqUT.StartTime_s = seconds;
                        DaqUT.StartTimeSet = true;
                    }
                    // Example: seconds 1005, start 1000, nanoseconds 250000000 gives 5.25.
                    double runningTime_s = seconds - DaqUT.StartTime_s + nanoseconds / 1e9;
                    writer.Write(runningTime_s);
                    writer.Write(CsvSeparator);
                }
                writer.Write(seconds.ToString());
                writer.Write(CsvSeparator);
                writer.Write(nanoseconds.ToString());
                writer.Write(CsvSeparator);
                foreach (DaqSensorViewModel channel in channels)
                {
                    // Looked up by hardware channel number, not list position: a channel numbered
                    // 7 reads values[7].
                    int iChannel = channel.Channel.ChannelNumber;
                    double value = values[iChannel];
                    writer.Write(value);
                    writer.Write(CsvSeparator);
                }
                writer.Write(CsvSeparator);
                writer.WriteLine();
            }
            catch (ObjectDisposedException)
            {
            }
            if (_numSamples >= UserOptions.StreamMaxSamples)
            {
                _pWriter.Close();
                if (_temperature)
                    _tWriter.Close();
                CreateWriters();
            }
        }
    }
}
