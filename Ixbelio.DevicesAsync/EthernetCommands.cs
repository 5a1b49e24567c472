using System.Net;
using System.Threading.Tasks;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Stream set-up of Ethernet devices: the device streams UDP packets from its command IP:port to the address and port set here.
    /// </summary>
    public static class EthernetCommands
    {
        /// <summary>Sets the host port the device streams to: "ST PO port", echoes the port.</summary>
        public static Task SetStreamPort(this IEthernetDeviceComm comm, int port) => ((DeviceComm)comm).Write("{0} ST PO {1}", port);

        /// <summary>Sets the host address the device streams to: "ST IP a.b.c.d", echoes the address.</summary>
        public static Task SetStreamAddress(this IEthernetDeviceComm comm, IPAddress ip) => ((DeviceComm)comm).Write("{0} ST IP {1}", ip);

        /// <summary>Starts streaming until stopped ("ST 0" or a blank line): "ST", no reply. Serial lines stream the same way.</summary>
        public static Task StreamPressures(this DeviceComm device)
        {
            // Sent straight on the stream with the command prefix and no argument. The device
            // answers with streamed packets, not a line, so nothing is read back here.
            return device.Stream.SendLineAsync(string.Format("{0} ST", device.CommandPrefix));
        }
    }
}
