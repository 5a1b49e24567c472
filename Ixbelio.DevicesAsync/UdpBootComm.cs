/*
 * Boot loader connection over UDP that also records the remote IP and port for callers needing an
 * endpoint.
 */
using System;
using System.Net;
using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    public class UdpBootComm : BootComm, IEthernetDeviceComm
    {
        public UdpBootComm(IPLineStream stream, byte address, DeviceType deviceType, DeviceType programType, IPAddress ip, int port) : base(deviceType, programType)
        {
            Stream = stream;
            Address = address;
            this.IPAddress = ip;
            this.Port = port;
        }
        public UdpBootComm(IPLineStream stream, byte address, DeviceType deviceType, DeviceType programType) : base(deviceType, programType)
        {
            Stream = stream;
            Address = address;
            // RemoteIP and RemotePort are read once here, and the properties keep those values
            // even if the stream's values change later.
            this.IPAddress = stream.RemoteIP;
            this.Port = stream.RemotePort;
        }

        /// <summary>
        /// Builds a new IPEndPoint on each access.
        /// </summary>
        public IPEndPoint EndPoint { get { return new IPEndPoint(IPAddress, Port); } }
        public IPAddress IPAddress { get; private set; }
        public Int32 Port { get; private set; }
    }
}
