using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Ixbelio.Daq
{
	/// <summary>
	/// Handles periodic writing of device data to a directory of CSV files,
	/// one for each device.
	/// </summary>
	public class CsvDirectoryOutput : StreamOutput
	{
		/// <summary>
		/// One writer per device view model. WritePacket looks devices up here.
		/// </summary>
		Dictionary<DeviceViewModel, CsvWriter> _writers = new Dictionary<DeviceViewModel, CsvWriter>();

		string _directory;

		/// <summary>
		/// Initializes a new instance of the <see cref="CsvDirectoryOutput"/> class.
		/// </summary>
		/// <param name="temperature">if set to <c>true</c> [temperature].</param>
		/// <param name="directory">The directory.</param>
		public CsvDirectoryOutput(bool temperature, string directory)
			: base(temperature)
		{
			_directory = directory;
			// Created up front so each writer can open its files in it.
			if (!Directory.Exists(directory))
				Directory.CreateDirectory(directory);
		}

		/// <summary>
		/// Adds a device checked for logging.
		/// </summary>
		/// <param name="deviceUT">The device.</param>
		/// <param name="channels">The channels to log.</param>
		public override void AddDevice(DeviceViewModel deviceUT, object channels)
		{
			if (_disposed)
				throw new ObjectDisposedException(ToString());

			deviceUT.StartTimeSet = false;
			CsvWriter writer = null;
			if (deviceUT is ScannerViewModel)
				writer = new ScannerCsvWriter((ScannerViewModel)deviceUT, _directory, _temperature, channels);
			else if (deviceUT is TransducerViewModel)
				writer = new TransducerCsvWriter((TransducerViewModel)deviceUT, _directory, _temperature, channels);
			else if (deviceUT is DaqViewModel)
				writer = new DaqCsvWriter((DaqViewModel)deviceUT, _directory, _temperature, channels);
			// Other view model types get no writer. Adding the same device twice throws from
			// Dictionary.Add.
			if (writer != null)
				_writers.Add(deviceUT, writer);
		}

        public override void  WritePacket(DeviceViewModel deviceUT, DevicePacket packet)
        {
            if (_disposed)
                throw new ObjectDisposedException(ToString());

            // Throws KeyNotFoundException for a device that was never added or got no writer.
            _writers[deviceUT].WritePacket(packet);
        }
 

		/// <summary>
		/// Releases the unmanaged resources used by the <see cref="CsvDirectoryOutput"/> and
		/// optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing">
		/// true to release both managed and unmanaged resources; false to release only unmanaged resources.
		/// </param>
		protected override void Dispose(bool disposing)
		{
			if (_disposed)
				return;
			base.Dispose(disposing);
			// Writers are closed after base disposal. The dictionary keeps its entries.
			foreach (var writer in _writers.Values.ToList())
				writer.Dispose();
		}
	}
}
