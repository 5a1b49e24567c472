using Ixbelio.DevicesAsync;
using System;
using System.IO;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Writes one device's stream to CSV files, a new set of files every UserOptions.StreamMaxSamples.
    /// </summary>
    public abstract class CsvWriter : StreamOutputWriter, IDisposable
    {
        protected const string CsvSeparator = ",";
        protected StreamWriter _pWriter;
        protected StreamWriter _tWriter;
        private readonly string _directory;

        protected CsvWriter(DeviceViewModel deviceUT, string directory, bool temperature, object channels)
        {
            _deviceUT = deviceUT;
            _directory = directory;
            _temperature = temperature;
            _channels = channels;
            // Captured once, so every file of this writer carries this start time, including later
            // numbered files.
            _start = DateTime.Now;
        }

        /// <summary>
        /// Gets the path of a file: serial number (or user string), start date and time, suffix, file number.
        /// </summary>
        protected string GetFileName(string suffix)
        {
            var device = _deviceUT.Device;
            var sep = UserOptions.FileWordSeparator;
            // The user string names the file only when the option is on and the device has one.
            // Otherwise the serial number is used.
            var name = (UserOptions.FileUserString && device.HasUserString ? device.UserString : device.SerialNumber)
                + sep + _start.ToString("yyyy-MM-dd") + sep + _start.ToString("HH-mm-ss");
            if (suffix.Length > 0)
                name += sep + suffix;
            // The first file has no number. Later files get _numFiles appended after the suffix.
            if (_numFiles > 0)
                name += sep + _numFiles.ToString();
            // Characters invalid in file names are removed, so "A/B" becomes "AB". The directory
            // part is not filtered.
            return Path.Combine(_directory, string.Concat(name.Split(Path.GetInvalidFileNameChars())) + ".csv");
        }

        public abstract void CreateWriters();

        public virtual void CloseWriters()
        {
            _pWriter?.Close();
            _tWriter?.Close();
        }

        public abstract void WritePacket(DevicePacket packet);

        public void Dispose()
        {
            CloseWriters();
        }
    }
}
