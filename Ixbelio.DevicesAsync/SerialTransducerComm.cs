using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
	/// <summary>
	/// This instance of transducer comm describes the inner stream device 
	/// serial communications.
	/// This can either be used to configure a single transducer of a 
	/// multi-drop network (via FUP) or to configure an inner stream of
	/// a transducer with embedded scanner.
	/// 
	/// To program a single transducer of a multi-drop network, the inner stream
	/// device is assigned the Serial Communications port of the connected Serial 
	/// "Slave" transducer and the address of the target transducer.  
	/// 
	/// <example>
	/// COM1 <-> T Node T Node T Node T Node T Node <-> T Node
	/// </example>
	/// To program a transducer with inner scanner configuration, the inner stream 
	/// device simply uses the Serial Communication port of the tranducer with 
	/// and address of 0 (unitary device).
	/// </summary>
	public class SerialTransducerComm : TransducerComm, ISerialStreamerDeviceComm
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="stream">Inner Stream Serial Communications stream</param>
		/// <param name="address">Address of FUP transducer.  Set to 0 if communicating directly with the embedded scanner of a D10 device.</param>
		public SerialTransducerComm(SerialLineStream stream, byte address)
		{
			Stream = stream;
			Address = address;
		}

		/// <summary>
		/// This is read from the stream each time, so it follows the stream's current port.
		/// </summary>
		public string PortName
		{
			get
			{
				return SerialStream.PortName;
			}
		}

		/// <summary>
		/// This is read-only here; the rate can only be changed on the SerialLineStream itself.
		/// </summary>
		public int BaudRate
		{
			get
			{
				return SerialStream.BaudRate;
			}
		}

		/// <summary>
		/// Convenience shortcut of INcomingStream typecast to a SerialLineStream.  This
		/// is used by PortName and BaudRate.
		/// </summary>
		private SerialLineStream SerialStream
		{
			get
			{
				// The as cast yields null for any other stream type, so PortName and BaudRate
				// throw NullReferenceException rather than InvalidCastException.
				return Stream as SerialLineStream;
			}
		}
	}
}
