using System.Threading.Tasks;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// A device whose cal/purge block position is read by a Hall sensor.
    /// </summary>
    public interface IHallBlockDeviceComm
    {
        /// <summary>Reads the block position.</summary>
        Task<BlockPosition> GetHallBlockPosition();
    }
}
