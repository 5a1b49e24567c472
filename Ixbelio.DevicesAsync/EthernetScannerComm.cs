using Ixbelio.CommAsync;
using System.Net;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Device communication item for the scanner over an Ethernet line.
    /// </summary>
    public class EthernetScannerComm : ScannerComm, IEthernetDeviceComm
    {
        /// <summary>
        /// Creates a device communications item for the scanner.
        /// </summary>
        /// <param name="stream">A stream that supports line communications.</param>
        /// <param name="address">The device's bus address.</param>
        /// <param name="ip">The device's IP address.</param>
        /// <param name="port">The port's connection number.</param>
        public EthernetScannerComm(IPLineStream stream, byte address, IPAddress ip, int port)
        {
            base.Stream = stream;
            base.Address = address;
            // The ip and port are kept as given and need not match the stream's remote end.
            this.IPAddress = ip;
            this.Port = port;
        }
        /// <summary>
        /// Creates a device communications item for the scanner.
        /// </summary>
        /// <param name="stream">A stream that supports line communications.</param>
        /// <param name="address">The device's bus address.</param>
        public EthernetScannerComm(IPLineStream stream, byte address)
        {
            base.Stream = stream;
            base.Address = address;
            // The address and port are read once from the stream's remote end, so later changes on
            // the stream are not seen. A null stream throws here.
            this.IPAddress = stream.RemoteIP;
            this.Port = stream.RemotePort;
        }

        /// <summary>
        /// Creates a device communications item for the scanner.
        /// </summary>
        /// <param name="serialNum">The ID of the device.</param>
        /// <param name="stream">A stream that supports line communications.</param>
        /// <param name="ip">The IP address of the device.</param>
        /// <param name="port">The port number of the device.</param>
        public EthernetScannerComm(string serialNum, IPLineStream stream, IPAddress ip, int port)
        {
            base.Stream = stream;
            base.SerialNum = serialNum;
            this.IPAddress = ip;
            this.Port = port;
        }


        /// <summary>
        /// Creates a device communications item for the scanner.
        /// </summary>
        /// <param name="serialNum">The ID of the device.</param>
        /// <param name="stream">A stream that supports line communications.</param>
        public EthernetScannerComm(string serialNum, IPLineStream stream)
        {
            base.Stream = stream;
            base.SerialNum = serialNum;
            // This takes the same one-time copy of the stream's remote end as the bus-address
            // form, and the stream must not be null.
            this.IPAddress = stream.RemoteIP;
            this.Port = stream.RemotePort;
        }

        /// <summary>
        /// Gets the IP end point.
        /// </summary>
        public IPEndPoint EndPoint
        {
            get
            {
                // A new end point is built on every read, so callers never share one. A null
                // IPAddress or a Port outside 0 to 65535 throws here, since no constructor checks
                // them.
                return new IPEndPoint(this.IPAddress, this.Port);
            }
        }

        /// <summary>
        /// Gets the IP address.
        /// </summary>
        public IPAddress IPAddress { get; private set; }

        /// <summary>
        /// Gets the port number.
        /// </summary>
        public int Port { get; private set; }

    }
}
