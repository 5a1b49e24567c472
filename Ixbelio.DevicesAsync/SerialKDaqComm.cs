/*
 * Binds a KDaq comm object to a serial line stream. The device is identified either by a byte
 * address or by a serial number, and the stream's port name and baud rate are exposed.
 */
namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// A KDAQ Comm host via UART or USB-Serial.
    /// </summary>
    public class SerialKDaqComm : KDaqComm, ISerialStreamerDeviceComm
    {
        public SerialKDaqComm(Ixbelio.CommAsync.SerialLineStream stream, byte address)
        {
            Stream = stream;
            Address = address;
        }
        public SerialKDaqComm(string serialNum, Ixbelio.CommAsync.SerialLineStream stream)
        {
            Stream = stream;
            SerialNum = serialNum;
        }
        public string PortName
        {
            get
            {
                return SerialStream.PortName;
            }
        }
        public int BaudRate
        {
            get
            {
                return SerialStream.BaudRate;
            }
            set
            {
                SerialStream.BaudRate = value;
            }
        }

        private Ixbelio.CommAsync.SerialLineStream SerialStream
        {
            // The as-cast yields null if Stream holds some other stream type; PortName and
            // BaudRate then throw NullReferenceException.
            get { return Stream as Ixbelio.CommAsync.SerialLineStream; }
        }
    }
}
