using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// UDP Comm Parameters for Ethernet connections.
    /// </summary>
    public class UdpCommParams : CommParams
    {
        /// <summary>
        /// Gets the end point.
        /// </summary>
        public IPEndPoint EndPoint { get; private set; }
        /// <summary>
        /// Gets the mac address.
        /// </summary>
        public PhysicalAddress Mac { get; private set; }

        /// <summary>
        /// Creates a UDP comm params object.
        /// </summary>
        /// <param name="endPoint">IP endpoint.</param>
        /// <param name="mac">Physical device address.</param>
        /// <param name="firmwareType">The device's firmware type.</param>
        /// <param name="partNum">The device's part number.</param>
        /// <param name="serialNum">The device's serial number.</param>
        public UdpCommParams(IPEndPoint endPoint, PhysicalAddress mac, DeviceType firmwareType, DeviceType appFrimwareType, string partNum, string serialNum)
            : base(firmwareType, appFrimwareType, partNum, serialNum)
        {
            EndPoint = endPoint;
            Mac = mac;
        }

        /// <summary>
        /// Gets a string that conatains the IP Endpoint address and is the device firmware type.
        /// </summary>
        /// <returns>String that conatains the IP Endpoint address and is the device's firmware type.</returns>
        public override string ToString()
        {
            return String.Format("{0} {1}", EndPoint.ToString(), FirmwareType.ToString());
        }
    }

    /// <summary>
    /// Finds Ethernet devices over UDP. Request: "%FF:FF:FF DI\r" (every device answers). Reply, one datagram per device from
    /// its command IP:port: "AA-BB-CC-DD-EE-FF type appType partNum serialNum\r" (type codes as in VE: S1, D1, I1, T1; boot L1, M1, N1).
    /// </summary>
    public static class UdpScannerFinder
    {
        /// <summary>Sends the request to address:port and collects the replies that come within time.</summary>
        public static async Task<List<UdpCommParams>> FindDevices(IPAddress address, int port, TimeSpan time)
        {
            var found = new List<UdpCommParams>();
            // Port 0 binds any free local port, and replies return to it. EnableBroadcast lets the
            // request go to a broadcast address.
            using (var client = new UdpClient(0) { EnableBroadcast = true })
            {
                byte[] request = Encoding.ASCII.GetBytes("%FF:FF:FF DI\r");
                await client.SendAsync(request, request.Length, new IPEndPoint(address, port));
                // One deadline covers the whole collection, not each reply.
                Task end = Task.Delay(time);
                // Each turn starts a receive and races it against that same deadline. The loop
                // ends the first time the deadline wins.
                for (Task<UdpReceiveResult> reply; (reply = client.ReceiveAsync()) == await Task.WhenAny(reply, end); )
                {
                    try
                    {
                        // Fields must be separated by single spaces; a reply with fewer than five
                        // fields throws and is skipped.
                        string[] f = Encoding.ASCII.GetString(reply.Result.Buffer).Trim().Split(' ');
                        // The datagram's source IP:port becomes the command endpoint. A device
                        // that answers twice is listed twice.
                        found.Add(new UdpCommParams(reply.Result.RemoteEndPoint, PhysicalAddress.Parse(f[0]),
                            FirmwareVersion.DeviceTypeFromString(f[1]), FirmwareVersion.DeviceTypeFromString(f[2]), f[3], f[4]));
                    }
                    catch (Exception) { /* not a discovery reply */ }
                }
            }
            return found;
        }

        /// <summary>Creates the comm of a found device over a shared UDP client; its commands carry the MAC prefix "%XX:XX:XX".</summary>
        public static IEthernetDeviceComm CreateComm(UdpCommParams commParams, UdpMultiClient client)
        {
            IPAddress ip = commParams.EndPoint.Address;
            // Commands carry the MAC prefix, and every comm created here gets bus address 0.
            var stream = new UdpMultiClientLineStream(client, ip, ip, commParams.EndPoint.Port, "\r") { Mac = commParams.Mac };
            switch (commParams.FirmwareType)
            {
                case DeviceType.Scanner:
                    return new EthernetScannerComm(stream, 0);
                case DeviceType.Transducer:
                    return new EthernetTransducerComm(stream, 0);
                case DeviceType.KDaq:
                    return new EthernetKDaqComm(stream, 0);
                case DeviceType.Kips:
                    return new EthernetKipsComm(stream, 0);
                // Every type not listed, including boot types, gets a boot comm, whereas the
                // serial CreateComm returns null instead.
                default:
                    return new UdpBootComm(stream, 0, commParams.FirmwareType, commParams.AppFirmwareType);
            }
        }
    }
}
