using System.Net;
using System.Net.NetworkInformation;

namespace Ixbelio.CommAsync
{
    /// <summary>
    /// A line stream to a device at an IP end point.
    /// </summary>
    public abstract class IPLineStream : LineStream
    {
        /// <summary>
        /// Default reply timeout of IP devices, in milliseconds.
        /// </summary>
        public const int DefaultIPTimeout = 1000;

        /// <summary>
        /// The device's end point.
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; protected set; }

        public IPAddress RemoteIP
        {
            get { return RemoteEndPoint.Address; }
        }

        public int RemotePort
        {
            get { return RemoteEndPoint.Port; }
        }

        /// <summary>
        /// Physical address of the device, set when commands must name it; null when they need not.
        /// </summary>
        public PhysicalAddress Mac { get; set; }

        public abstract IPAddress LocalIP { get; }

        public abstract int LocalPort { get; }
    }
}
