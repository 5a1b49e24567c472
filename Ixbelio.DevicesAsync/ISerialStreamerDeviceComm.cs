using System.Threading.Tasks;
using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// A serial device that streams binary packets, each starting with a sync stamp, on its command line.
    /// </summary>
    public interface ISerialStreamerDeviceComm : ISerialDeviceComm
    {
        /// <summary>
        /// One line stream carries both commands and binary packets, so packet reads must first
        /// align with FindBinarySyncStamp.
        /// </summary>
        LineStream Stream { get; }

        /// <summary>Reads streamed bytes until the sync stamp that starts the next packet.</summary>
        Task FindBinarySyncStamp();
    }
}
