/*
 * Base of the per-device xlsx writers: it keeps the device, temperature flag and channels;
 * subclasses add the sheets to the workbook and fill them.
 */
using Ixbelio.DevicesAsync;
using OfficeOpenXml;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Writes one device's stream to sheets of an xlsx workbook.
    /// </summary>
    public abstract class XlsxWriter : StreamOutputWriter
    {
        protected const string TempSuffix = " Temp";
        protected const string DateFormat = "yyyy/mm/dd";
        protected const string TimeFormat = "hh:mm:ss";
        protected ExcelWorksheet _pSheet;
        protected ExcelWorksheet _tSheet;
        /// <summary>
        /// _pRow and _tRow are the next row to write on the pressure and temperature sheet.
        /// </summary>
        protected int _pRow;
        protected int _tRow;

        protected XlsxWriter(DeviceViewModel deviceUT, ExcelWorkbook workbook, bool temperature, object channels)
        {
            _deviceUT = deviceUT;
            _temperature = temperature;
            _channels = channels;
        }

        public abstract void WritePacket(DevicePacket packet);
    }
}
