/*
 * Streams transducer packets to CSV files, with pressure samples in one file and, when temperature
 * logging is on, one temperature row per packet in a second file. Each WritePacket call appends
 * rows, optionally prefixed by wall-clock and running-time columns. The first timestamped sample
 * fixes a start reference stored on the view model. Once the sample count reaches the configured
 * maximum, the writers are closed and reopened so that output rolls over.
 */
using Ixbelio.DevicesAsync;
using System;
using System.IO;


namespace Ixbelio.Daq
{
    public class TransducerCsvWriter : CsvWriter
    {
        public TransducerCsvWriter(TransducerViewModel transUT, string directory, bool temperature, object channels = null) : 
            base(transUT, directory, temperature, channels)
        {
            // Opens the output files so that they exist before the first WritePacket call.
            CreateWriters();
        }

        public override void CreateWriters()
        {
            var transducer = _deviceUT.Device as Transducer;

            _pWriter = new StreamWriter(GetFileName(""));
            // Each header names the unit reported by the device.
            WriteHeader(_pWriter, $"Pressure [{transducer.PressureUnit.ToString()}]");

            if (_temperature)
            {
                _tWriter = new StreamWriter(GetFileName("Temp"));
                WriteHeader(_tWriter, $"Temperature [{transducer.TemperatureUnit.ToString()}]");
            }
        }

        public override void WritePacket(DevicePacket packet)
        {
            var transVM = _deviceUT as TransducerViewModel;
            var transPack = packet as TransducerPacket;

            #region Pressure Writing

            // Writing after the writers are disposed throws ObjectDisposedException, which is
            // swallowed and ends the loop, so the rest of that packet's samples are dropped.
            try
            {
                for (int i = 0; i < transPack.NumSamples; i++)
                {
                    if (UserOptions.StreamSysTime)
                    {
                        if (!transVM.StartTimeSet)
                        {
                            var now = DateTime.Now;
                            // Rounds host time to the nearest whole second: half a second of ticks
                            // is added before integer division truncates, so 12:00:00.6 becomes
                            // 12:00:01. It is set once and shared through the view model with
                            // later packets and temperature rows.
                            transVM.HostSystemTime = new DateTime((now.Ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
                            transVM.StartTime_s = transPack.Seconds[i];
                            transVM.StartTimeSet = true;
                        }

                        int delta_s = transPack.Seconds[i] - transVM.StartTime_s;
                        // Adds the whole-second distance from the first device second; the
                        // sub-second part goes in the separate nanosecond column.
                        var time = transVM.HostSystemTime + new TimeSpan(0, 0, delta_s);
                        _pWriter.Write($"{time.Date.ToString("yyyy/MM/dd")}{CsvSeparator}{time.TimeOfDay}{CsvSeparator}{transPack.Nanoseconds[i]}{CsvSeparator}");
                    }

                    if (UserOptions.StreamRunningTime)
                    {
                        if (!transVM.StartTimeSet)
                        {
                            var now = DateTime.Now;
                            transVM.HostSystemTime = new DateTime((now.Ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
                            transVM.StartTime_s = transPack.Seconds[i];
                            transVM.StartTimeSet = true;
                        }

                        // For example, start 100 and a sample at 103 s with 250000000 ns gives
                        // 3.25.
                        double delta_s = transPack.Seconds[i] - transVM.StartTime_s + transPack.Nanoseconds[i] / 1e9;
                        _pWriter.Write($"{delta_s}{CsvSeparator}");
                    }

                    _pWriter.WriteLine($"{transPack.Seconds[i].ToString()}{CsvSeparator}{transPack.Nanoseconds[i].ToString()}{CsvSeparator}{transPack.Values[i].ToString()}");
                }
            }
            catch (ObjectDisposedException)
            { }
            
            #endregion


            #region Temperature Writing

            // Temperature gets one row per packet, stamped with the first sample's time.
            if (transPack.Temperature.HasValue)
            {
                try
                {
                    if (UserOptions.StreamSysTime)
                    {
                        int delta_s = transPack.Seconds[0] - transVM.StartTime_s;
                        var time = transVM.HostSystemTime + new TimeSpan(0, 0, delta_s);
                        _tWriter.Write($"{time.Date.ToString("yyyy/MM/dd")}{CsvSeparator}{time.TimeOfDay}{CsvSeparator}{transPack.Nanoseconds[0]}{CsvSeparator}");
                    }

                    if (UserOptions.StreamRunningTime)
                    {
                        if (!transVM.StartTimeSet)
                        {
                            var now = DateTime.Now;
                            transVM.HostSystemTime = new DateTime((now.Ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
                            transVM.StartTime_s = transPack.Seconds[0];
                            transVM.StartTimeSet = true;
                        }

                        double delta_s = transPack.Seconds[0] - transVM.StartTime_s + transPack.Nanoseconds[0] / 1e9;
                        _tWriter.Write($"{delta_s}{CsvSeparator}");
                    }

                    _tWriter.WriteLine($"{transPack.Seconds[0].ToString()}{CsvSeparator}{transPack.Nanoseconds[0].ToString()}{CsvSeparator}{transPack.Temperature.Value.ToString()}");
                }
                catch (ObjectDisposedException)
                { }
            }

            #endregion


            // Only pressure samples count toward the limit; the counter resets and _numFiles is
            // incremented before the files are reopened.
            _numSamples += (uint)transPack.NumSamples;
            if (_numSamples >= UserOptions.StreamMaxSamples)
            {
                _numFiles++; _numSamples = 0;
                CloseWriters(); 
                CreateWriters();
            }
        }

        private void WriteHeader(StreamWriter writer, string measurement)
        {
            var first = true;

            if (UserOptions.StreamSysTime)
            {
                writer.Write($"{UserOptions.StreamCommentSymbol}System Date{CsvSeparator} System Time{CsvSeparator} System Time[ns]{CsvSeparator}");
                first = false;
            }
            if (UserOptions.StreamRunningTime)
            {
                // The comment symbol is written once, before whichever column comes first; with
                // both time options off it precedes Time[s].
                if (first) { writer.Write($"{UserOptions.StreamCommentSymbol}"); first = false; }
                writer.Write($"Running Time[s]{CsvSeparator}");
            }
            if (first) { writer.Write($"{UserOptions.StreamCommentSymbol}"); first = false; }

            writer.WriteLine($"Time[s]{CsvSeparator}Time[ns]{CsvSeparator}{measurement}");
        }
    }
}
