/*
 * Wraps an IP line stream as a KDaq comm object and records the remote IP address and port that
 * EndPoint combines. Device constructors set Address, and boot constructors set SerialNum instead.
 */
using Ixbelio.CommAsync;
using System.Net;

namespace Ixbelio.DevicesAsync
{
    // Generic Ethernet KDaq comm class
    public class EthernetKDaqComm : KDaqComm, IEthernetDeviceComm
    {

        // Constructors
        #region Constructors
        // Device only
        public EthernetKDaqComm(IPLineStream stream, byte address, IPAddress ip, int port)
        {
            Stream = stream;
            Address = address;
            IPAddress = ip;
            Port = port;
        }
        /// <summary>
        /// Takes the address and port from the stream itself, so the stream must already know its
        /// remote end.
        /// </summary>
        public EthernetKDaqComm(IPLineStream stream, byte address)
        {
            Stream = stream;
            Address = address;
            IPAddress = stream.RemoteIP;
            Port = stream.RemotePort;
        }
        // Boot Only
        public EthernetKDaqComm(string serialNum, IPLineStream stream, IPAddress ip, int port)
        {
            Stream = stream;
            SerialNum = serialNum;
            IPAddress = ip;
            Port = port;
        }
        public EthernetKDaqComm(string serialNum, IPLineStream stream)
        {
            Stream = stream;
            SerialNum = serialNum;
            IPAddress = stream.RemoteIP;
            Port = stream.RemotePort;
        }
        #endregion


        // Connection
        #region Connection
        public override IPEndPoint EndPoint
        {
            // Builds a new IPEndPoint on every read from the IP and port fixed at construction.
            get { return new IPEndPoint(IPAddress, Port); }
        }
        public IPAddress IPAddress { get; private set; }
        public int Port { get; private set; }
        #endregion
    }
}
