/*
 * Serial-port scanner connection holding a SerialLineStream plus either a device address or a
 * serial number. Port name and baud rate are read from the stream, and baud rate can also be
 * written to it.
 */
using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
	public class SerialScannerComm : ScannerComm, ISerialStreamerDeviceComm 
	{
		public SerialScannerComm(SerialLineStream stream, byte address)
		{
			Stream = stream;
			Address = address;
		}

		public SerialScannerComm(string serialNum, SerialLineStream stream)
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

		private SerialLineStream SerialStream
		{
			get
			{
				// This is null when Stream is not a SerialLineStream, in which case PortName and
				// BaudRate throw.
				return Stream as SerialLineStream;
			}
		}
	}
}
