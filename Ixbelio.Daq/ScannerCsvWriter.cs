/*
 * Streams scanner packets into CSV text: a pressure file plus an optional temperature file, with
 * each packet's own flag choosing which one it goes to. Each packet becomes one line that holds
 * every sample in turn. Each sample forms its own block of time columns and readings, followed by
 * an empty field. The header repeats one such block per slot of the channel map. Only pressure
 * packets count toward the per-file limit, and reaching it closes both files and opens new ones.
 */
using Ixbelio.DevicesAsync;
using System;
using System.IO;

namespace Ixbelio.Daq
{
    public class ScannerCsvWriter : CsvWriter
    {
        private ScannerViewModel ScannerUT => _deviceUT as ScannerViewModel;
        private Scanner Scanner => ScannerUT.Scanner;


        public ScannerCsvWriter(ScannerViewModel scannerUT, string directory, bool temperature, object channels)
            : base(scannerUT, directory, temperature, channels)
        {
            CreateWriters();
        }


        /// <summary>
        /// Channels must be an int[,] map: the header takes the slot count from dimension 1 and the
        /// first MaxA2Ds entries of dimension 0 in each slot.
        /// </summary>
        public override void CreateWriters()
        {
            _pWriter = new StreamWriter(GetFileName(""));
            WriteHeader(_pWriter, Scanner.PressureUnit.ToString(), _channels as int[,], Scanner.MaxA2Ds);
            if (_temperature)
            {
                _tWriter = new StreamWriter(GetFileName("Temp"));
                WriteHeader(_tWriter, Scanner.TemperatureUnit.ToString(), _channels as int[,], Scanner.MaxA2Ds);
            }
        }

        public override void WritePacket(DevicePacket packet)
        {
            ScannerPacket scannerPacket = packet as ScannerPacket;

            StreamWriter writer;
            if (scannerPacket.TemperaturePacket)
                writer = _tWriter;
            else
                writer = _pWriter;

            // Writing to a file already closed throws ObjectDisposedException, which is caught so
            // the packet is dropped; it still counts toward the limit below.
            try
            {
                for (int iSample = 0; iSample < scannerPacket.NumberSamples; ++iSample)
                {
                    var sample = scannerPacket.Samples[iSample];
                    if (UserOptions.StreamSysTime)
                    {
                        if (!ScannerUT.StartTimeSet)
                        {
                            DateTime now = DateTime.Now;
                            // Rounds the host clock to the nearest whole second; 09:00:02.5
                            // becomes 09:00:03 because a half second rounds up.
                            ScannerUT.HostSystemTime = new DateTime((now.Ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
                            ScannerUT.StartTime_s = sample.PtpTime_s;
                            ScannerUT.StartTimeSet = true;
                        }
                        // PTP seconds elapsed since the anchor sample, added to the rounded host
                        // start; nanoseconds go in a separate column.
                        int time_s = sample.PtpTime_s - ScannerUT.StartTime_s;
                        DateTime timestamp = ScannerUT.HostSystemTime + new TimeSpan(0, 0, time_s);
                        writer.Write(timestamp.Date.ToString("yyyy/MM/dd"));
                        writer.Write(CsvSeparator);
                        writer.Write(timestamp.TimeOfDay);
                        writer.Write(CsvSeparator);
                        writer.Write(sample.PtpTime_ns.ToString());
                        writer.Write(CsvSeparator);
                    }
                    if (UserOptions.StreamRunningTime)
                    {
                        // Anchored the same way as the system-time columns, so both share one
                        // start.
                        if (!ScannerUT.StartTimeSet)
                        {
                            DateTime now = DateTime.Now;
                            ScannerUT.HostSystemTime = new DateTime((now.Ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
                            ScannerUT.StartTime_s = sample.PtpTime_s;
                            ScannerUT.StartTimeSet = true;
                        }
                        // Example: PTP 2010 s, start 2000 s, 125000000 ns gives 10.125.
                        double runningTime_s = sample.PtpTime_s - ScannerUT.StartTime_s + sample.PtpTime_ns / 1e9;
                        writer.Write(runningTime_s);
                        writer.Write(CsvSeparator);
                    }
                    writer.Write(sample.PtpTime_s.ToString());
                    writer.Write(CsvSeparator);
                    writer.Write(sample.PtpTime_ns.ToString());
                    writer.Write(CsvSeparator);
                    for (int i = 0; i < sample.Readings.Length; ++i)
                    {
                        writer.Write(sample.Readings[i]);
                        writer.Write(CsvSeparator);
                    }
                    // The extra separator leaves an empty field between sample blocks, as the
                    // header does between slot blocks.
                    writer.Write(CsvSeparator);
                }
                // One line per packet, ended only after all its samples are written.
                writer.WriteLine();
            }
            catch (ObjectDisposedException)
            {
            }

            // Counts pressure lines, one per packet: with a limit of 500, the 500th pressure
            // packet closes both files, raises _numFiles and opens a new pair, however many
            // temperature lines were written.
            if (!scannerPacket.TemperaturePacket)
            {
                ++_numSamples;
                if (_numSamples >= UserOptions.StreamMaxSamples)
                {
                    ++_numFiles;
                    _numSamples = 0;
                    CloseWriters();
                    CreateWriters();
                }
            }
        }


        private static void WriteHeader(StreamWriter writer, string unit, int[,] channels, int numA2Ds)
        {
            // Each slot adds one header block; with 2 slots and 16 A2Ds the line has two blocks,
            // each with its time labels, 16 "Ch n [unit]" labels and a trailing empty field.
            int numSlots = channels.GetLength(1);
            writer.Write(UserOptions.StreamCommentSymbol);
            for (int iSlot = 0; iSlot < numSlots; ++iSlot)
            {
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
                for (int i = 0; i < numA2Ds; ++i)
                {
                    writer.Write(string.Format("Ch {0} [{1}]", channels[i, iSlot].ToString(), unit));
                    writer.Write(CsvSeparator);
                }
                writer.Write(CsvSeparator);
            }
            writer.WriteLine();
        }
    }
}
