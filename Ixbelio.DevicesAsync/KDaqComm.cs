using System.Net;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Commands of a KDAQ.
    /// </summary>
    public abstract class KDaqComm : DaqComm
    {
        /// <summary>
        /// Fixed for every KDAQ; serial and Ethernet variants share it and differ only in EndPoint.
        /// </summary>
        public override DeviceType Type { get { return DeviceType.KDaq; } }

        /// <summary>Gets the Ethernet end point; null for a serial KDAQ.</summary>
        public virtual IPEndPoint EndPoint { get { return null; } }
    }
}
