using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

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
}
