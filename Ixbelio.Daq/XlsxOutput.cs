/*
 * Writes streamed packets into one Excel workbook through EPPlus. AddDevice picks a writer by the
 * device's runtime type; each writer shares the workbook, and WritePacket routes packets by
 * device. Dispose saves the package, then disposes it.
 */
using System.IO;
using Ixbelio.DevicesAsync;
using System.Collections.Generic;

using OfficeOpenXml;

namespace Ixbelio.Daq
{
    public class XlsxOutput : StreamOutput
    {
        private ExcelPackage _package;
        private ExcelWorkbook _workbook;
		private Dictionary<DeviceViewModel, XlsxWriter> _writers = new Dictionary<DeviceViewModel, XlsxWriter>();
		private int _numFiles;
		private string _filename;
		private string _extension;

	    public XlsxOutput(bool temperature, string filename) : base(temperature)
	    {
		    // For "data.xlsx", ChangeExtension gives "data.", trimmed to "data", and _extension
		    // becomes ".xlsx".
		    _filename = Path.ChangeExtension(filename, "").TrimEnd(new[] { '.' });
		    _extension = Path.GetExtension(filename);
		    _numFiles = 0;

		    _package = new ExcelPackage(new FileInfo(GetFileName()));
		    _workbook = _package.Workbook;
		    // GetFileName has already raised the count from 0 to 1, so the first file has no
		    // suffix; a second call would give "data (2).xlsx".
		    _numFiles = 1;
	    }

	    private string GetFileName()
	    {
			string name = _filename;
		    if (++_numFiles > 1)
			    name += string.Format(" ({0})", _numFiles);
		    return Path.ChangeExtension(name, _extension);
	    }

        public override void AddDevice(DeviceViewModel deviceUT, object channels)
        {
            if (_disposed) throw new System.ObjectDisposedException(ToString());

			deviceUT.StartTimeSet = false;

			XlsxWriter writer = null;
			if (deviceUT is ScannerViewModel)
				writer = new ScannerXlsxWriter((ScannerViewModel)deviceUT, _workbook, _temperature, channels);
			else if (deviceUT is TransducerViewModel)
				writer = new TransducerXlsxWriter((TransducerViewModel)deviceUT, _workbook, _temperature, channels);
			else if (deviceUT is DaqViewModel)
				writer = new DaqXlsxWriter((DaqViewModel)deviceUT, _workbook, _temperature, channels);
	        // Devices of other types get no writer, and WritePacket for them throws
	        // KeyNotFoundException; adding a device twice throws from Dictionary.Add.
	        if (writer != null) _writers.Add(deviceUT, writer);
        }

        public override void WritePacket(DeviceViewModel deviceUT, DevicePacket packet)
        {
            if (_disposed) throw new System.ObjectDisposedException(ToString());

			_writers[deviceUT].WritePacket(packet);
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed) return;

            base.Dispose(disposing);
            try
            {
                // The finally block disposes the package even when saving fails.
                _package.Save();
            }
            finally
            {
                _package.Dispose();
            }
        }
    }
}
