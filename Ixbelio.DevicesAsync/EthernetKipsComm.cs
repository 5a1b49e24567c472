/*
 * Wraps an IP line stream as a KIPS comm object and keeps the remote IP address and port for
 * EndPoint. Device constructors set Address, and boot constructors set SerialNum instead.
 */
using Ixbelio.CommAsync;
using System.Net;

namespace Ixbelio.DevicesAsync
{
    // Generic Ethernet KIPS comm class
    public class EthernetKipsComm : KipsComm, IEthernetDeviceComm
    {
        // Constructors
        #region Constructors
        // Device only
        public EthernetKipsComm(IPLineStream stream, byte address, IPAddress ip, int port)
        {
            Stream = stream;
            Address = address;
            IPAddress = ip;
            Port = port;
        }
        /// <summary>
        /// Reads IP and port from the stream's RemoteIP and RemotePort rather than taking them as
        /// arguments.
        /// </summary>
        public EthernetKipsComm(IPLineStream stream, byte address)
        {
            Stream = stream;
            Address = address;
            IPAddress = stream.RemoteIP;
            Port = stream.RemotePort;
        }
        // Boot Only
        public EthernetKipsComm(string serialNum, IPLineStream stream, IPAddress ip, int port)
        {
            Stream = stream;
            SerialNum = serialNum;
            IPAddress = ip;
            Port = port;
        }
        public EthernetKipsComm(string serialNum, IPLineStream stream)
        {
            Stream = stream;
            SerialNum = serialNum;
            IPAddress = stream.RemoteIP;
            Port = stream.RemotePort;
        }
        #endregion


        // Connection
        #region Connection
        public IPEndPoint EndPoint
        {
            // Creates a fresh IPEndPoint each time, from values that only the constructors assign.
            get { return new IPEndPoint(IPAddress, Port); }
        }
        public IPAddress IPAddress { get; private set; }
        public int Port { get; private set; }
        #endregion


    }
}
