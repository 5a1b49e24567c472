using System.Net;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// A device reached over Ethernet.
    /// </summary>
    public interface IEthernetDeviceComm
    {
        /// <summary>
        /// Address of the device itself, not of the host it streams to; that target is set by
        /// EthernetCommands.
        /// </summary>
        IPEndPoint EndPoint { get; }
        IPAddress IPAddress { get; }
        int Port { get; }
    }
}
