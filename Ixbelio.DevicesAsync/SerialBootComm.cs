/*
 * Boot loader connection on a serial line. Stream and Address go into the base, giving a "$" plus
 * hex prefix, and PortName and BaudRate are read from the serial stream on demand.
 */
using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    public class SerialBootComm : BootComm, ISerialDeviceComm
    {
        public SerialBootComm(SerialLineStream stream, byte address, DeviceType deviceType, DeviceType programType) : base(deviceType, programType)
        {
            Stream = stream;
            Address = address;
        }

        // Properties
        public string PortName { get { return SerialStream.PortName; } }
        public int BaudRate { get { return SerialStream.BaudRate; } }
        private SerialLineStream SerialStream { get { return (Stream as SerialLineStream); } }
    }
}
