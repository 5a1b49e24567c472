using System.ComponentModel;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Kind of device a firmware runs on, application or boot loader.
    /// </summary>
    public enum DeviceType
    {
        Scanner,
        Transducer,
        KDaq,
        Kips,
        /// <summary>
        /// Boot loader kinds; DeviceTypeFromString maps the app-type letters L, M and N to these
        /// three, in that order.
        /// </summary>
        ScannerBoot,
        TransducerBoot,
        DaqBoot
    }

    /// <summary>
    /// Where a boot version string says the running code lives.
    /// </summary>
    public enum BootLoaderLocation
    {
        Application,
        Bootloader
    }

    /// <summary>
    /// Position of a cal/purge block (Hall sensor, motor purge): Vacuum is the measure position (top,
    /// retracted), Pressure the cal/purge position (bottom, extended).
    /// </summary>
    public enum BlockPosition
    {
        [Description("Measure")]
        Vacuum,
        [Description("Cal/Purge")]
        Pressure,
        /// <summary>
        /// Neither end position; the KIPS Hall reader returns this when a reply names neither purge
        /// nor measure.
        /// </summary>
        Intermediate
    }

    /// <summary>
    /// Operation mode of a scanner's purge hardware.
    /// </summary>
    public enum OperationMode
    {
        Normal,
        [Description("Calibrate")]
        SolenoidCal,
        [Description("Purge")]
        SolenoidPurge,
        Unknown,
        Leak,
        Fill,
        Purge,
        Other,
        Test,
        PurgeMeasure
    }
}
