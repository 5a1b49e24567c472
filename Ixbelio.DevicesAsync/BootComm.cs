/*
 * Wraps a device running its boot loader rather than its application. The constructor accepts only
 * the three boot types, and the mode switches inherited from DeviceComm are refused. The remaining
 * commands read versions or enter update mode over the inherited Stream and CommandPrefix. Static
 * helpers map an application type to the boot type that can load it, and IsAppSupported compares
 * that result with this instance's type.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Ixbelio.DevicesAsync
{
    public abstract class BootComm : DeviceComm
    {
        public static DeviceType[] BootTypes = new DeviceType[] { DeviceType.ScannerBoot, DeviceType.TransducerBoot, DeviceType.DaqBoot };

        private DeviceType _deviceType;

        /// <summary>
        /// Throws ArgumentException before any field is set when deviceType is not in BootTypes;
        /// programType is stored without any check.
        /// </summary>
        public BootComm(DeviceType deviceType, DeviceType programType)
        {
            if (!IsBoot(deviceType))
                throw new ArgumentException("Only boot loader types are valid", "deviceType");
            _deviceType = deviceType;
            this.ProgramType = programType;
        }

        public override DeviceType Type { get { return _deviceType; } }

        public DeviceType ProgramType { get; set; }

        /// <summary>
        /// Both mode overrides always throw InvalidOperationException on this type.
        /// </summary>
        public override Task SetNormalMode()
        {
            throw new InvalidOperationException();
        }

        public override Task SetProgramMode()
        {
            throw new InvalidOperationException();
        }

        public async Task EnterUpdateMode()
        {
            string command = string.Format("{0} FL {1}", CommandPrefix, UpdateCommands.UpdateModeCode);
            // The reply line is read and dropped, so no echo of the code is checked.
            await Stream.SendAndGetLineAsync(command);
        }

        public async Task<BootVersion> ReadBootVersion()
        {
            string command = string.Format("{0} VE", CommandPrefix);
            string result = await Stream.SendAndGetLineAsync(command);
            return BootVersion.FromString(result);
        }

        public async Task<FirmwareVersion> ReadAppVersion()
        {
            string command = string.Format("{0} AV", CommandPrefix);
            string result = await Stream.SendAndGetLineAsync(command);
            return FirmwareVersion.FromString(result);
        }

        public bool IsAppSupported(DeviceType appType)
        {
            // Example: a DaqBoot instance supports KDaq and Kips. A non-app type such as
            // ScannerBoot makes GetBootType throw instead of returning false.
            return BootComm.GetBootType(appType) == this.Type;
        }

        public static DeviceType GetBootType(DeviceType appType)
        {
            return appType == DeviceType.KDaq ? DeviceType.DaqBoot
                : appType == DeviceType.Kips ? DeviceType.DaqBoot
                : appType == DeviceType.Transducer ? DeviceType.TransducerBoot
                : appType == DeviceType.Scanner ? DeviceType.ScannerBoot
                : throw new ArgumentException("Device type must be an app", "appType");
        }

        public static bool IsBoot(DeviceType type)
        {
            return BootTypes.Contains(type);
        }
    }
}
