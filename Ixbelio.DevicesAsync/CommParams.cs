namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Base class for device comm parameters
    /// </summary>
    public abstract class CommParams
    {
        /// <summary>
        /// Firmware type that utility is trying to detect
        /// </summary>
        public DeviceType FirmwareType { get; private set; }
        /// <summary>
        /// Application firmware type that utility is trying to detect.
        /// </summary>
        public DeviceType AppFirmwareType { get; private set; }

        /// <summary>
        /// The part number we are looking for
        /// </summary>
        public string PartNumber { get; private set; }

        /// <summary>
        /// The serial number we are looking for
        /// </summary>
        public string SerialNumber { get; private set; }

        /// <summary>
        /// Each value is set only here; the private setters keep the parameters fixed after
        /// construction.
        /// </summary>
        public CommParams(DeviceType firmwareType, DeviceType appFrimwareType, string partNum, string serialNum)
        {
            FirmwareType = firmwareType;
            AppFirmwareType = appFrimwareType;
            PartNumber = partNum;
            SerialNumber = serialNum;
        }

        /// <summary>
        /// Is the firmware in Boot mode
        /// </summary>
        public bool IsBoot
        {
            // Evaluated on every read, and only from FirmwareType, never from AppFirmwareType.
            get { return BootComm.IsBoot(FirmwareType); }
        }
    }
}
