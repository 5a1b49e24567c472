/*
 * Reports motor support by checking whether a firmware version's AppType is one of the listed DAQ
 * type codes.
 */
using System.Linq;

namespace Ixbelio.DevicesAsync
{
    public static class DaqFirmwareVersion
    {
        // KDaq types
        public static readonly string[] HallPurgeDaqTypes = new[] { "I1" };
        public static readonly string[] MotorDaqTypes = new[] { "I1" };

        public static bool HasMotors(this FirmwareVersion version)
        {
            return MotorDaqTypes.Contains(version.AppType);
        }

    }
}
