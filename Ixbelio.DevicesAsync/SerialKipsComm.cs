/*
 * Gives the Kips device the same serial binding: each constructor stores the stream plus either an
 * address or a serial number, and the port name and baud rate read or write the underlying
 * SerialLineStream.
 */
namespace Ixbelio.DevicesAsync
{
    public class SerialKipsComm : KipsComm, ISerialStreamerDeviceComm
    {
        public SerialKipsComm(Ixbelio.CommAsync.SerialLineStream stream, byte address)
            :base()
        {
            Stream = stream;
            Address = address;
        }
        public SerialKipsComm(string serialNum, Ixbelio.CommAsync.SerialLineStream stream)
            : base()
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
                // The value is written straight through to the stream. Like the getters, the
                // setter needs Stream to still be a SerialLineStream.
                SerialStream.BaudRate = value;
            }
        }

        private Ixbelio.CommAsync.SerialLineStream SerialStream
        {
            get { return Stream as Ixbelio.CommAsync.SerialLineStream; }
        }
    }
}
