using System.ComponentModel;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Operating mode of a scanner.
    /// </summary>
    public enum ScannerMode
    {
        /// <summary>
        /// A member's name is the text sent in "MD" commands, so renaming a member changes the
        /// command.
        /// </summary>
        Normal,
        Program,
        Command,
        Sampling
    }

    /// <summary>
    /// Format of the packets a scanner streams.
    /// </summary>
    public enum ScannerStreamFormat
    {
        Binary,
        BinaryWithTemperatures
    }

    /// <summary>
    /// Time between temperature samples of a scanner; values are indexes of ScannerComm.TemperatureSamplingTimes.
    /// </summary>
    public enum ScannerTemperatureSamplingTime
    {
        /// <summary>
        /// Commands such as "TE SA" send the member name (e.g. Oneshot). The descriptions only fill
        /// TemperatureSamplingTimes, whose indexes assume this order.
        /// </summary>
        [Description("One shot")]
        Oneshot,
        [Description("1 s")]
        OneSecond,
        [Description("10 s")]
        TenSeconds,
        [Description("60 s")]
        SixtySeconds
    }

    /// <summary>
    /// Status word a scanner puts in front of each streamed packet.
    /// </summary>
    public enum StatusStamp
    {
        None
    }

    /// <summary>
    /// Position of a scanner's purge solenoids; values are indexes of ScannerComm.SolenoidPositions.
    /// </summary>
    public enum SolenoidPurgePosition
    {
        /// <summary>
        /// Names are sent in "SO" and parsed back from its echo; the order sets the
        /// SolenoidPositions indexes.
        /// </summary>
        EnclosurePurge,
        PulseSetting,
        CronaMode,
        FullPurge,
        HalfPurge,
        IntensifierB
    }

    /// <summary>
    /// Time stamp of streamed samples; values are indexes of Timestamp.TimestampFormats.
    /// </summary>
    public enum TimestampFormat
    {
        [Description("Seconds")]
        Seconds,
        [Description("IENA")]
        Iena,
        [Description("PTP")]
        Ptp,
        [Description("UDP streaming")]
        UdpStreaming
    }
}
