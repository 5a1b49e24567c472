/*
 * Binds a transducer connection to an IP line stream and a device address, and records the remote
 * IP address and port, which EndPoint combines into a new IPEndPoint on each read.
 */
using System.Net;
using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
	public class EthernetTransducerComm : TransducerComm, IEthernetDeviceComm
	{
		public EthernetTransducerComm(IPLineStream stream, byte address, IPAddress ip, int port)
		{
			Stream = stream;
			Address = address;
			IPAddress = ip;
			Port = port;
		}

		public EthernetTransducerComm(IPLineStream stream, byte address)
		{
			Stream = stream;
			Address = address;
			// The endpoint is taken from the stream itself and is read only once, here.
			IPAddress = stream.RemoteIP;
			Port = stream.RemotePort;
		}

		public IPEndPoint EndPoint
		{
			get
			{
				return new IPEndPoint(IPAddress, Port);
			}
		}

		public IPAddress IPAddress { get; private set; }
		public int Port { get; private set; }
	}
}
