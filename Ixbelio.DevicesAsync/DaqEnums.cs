namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Kind of sensor on a DAQ channel; NA (the default) when unknown. Reserved: not ready yet; NoSensor: unconnected.
    /// </summary>
    public enum SensorClass
    {
        /// <summary>
        /// NA stays first so that default(SensorClass) is NA. Member names are matched against
        /// device replies, so renaming one breaks parsing.
        /// </summary>
        NA,
        Pressure,
        Voltage,
        Temperature,
        Reserved,
        NoSensor,
        Scanning
    }

    /// <summary>
    /// Intelligence of a smart sensor.
    /// </summary>
    public enum SensorIntelligence
    {
    }

    /// <summary>
    /// Mode a DAQ starts in.
    /// </summary>
    public enum DaqMode
    {
        SingleChannel
    }

    /// <summary>
    /// Format of the packets a DAQ streams.
    /// </summary>
    public enum DaqStreamFormat
    {
        /// <summary>
        /// Sent to the device by its name through SetFormat, so renaming a member changes the
        /// command.
        /// </summary>
        WithoutTemperatures,
        WithTemperatures
    }

    /// <summary>
    /// Position of a KIPS line motor.
    /// </summary>
    public enum LineMotorPosition
    {
        Cal,
        Purge,
        Intermediate
    }

    /// <summary>
    /// Position of a KIPS piston motor.
    /// </summary>
    public enum PistonMotorPosition
    {
        Measure,
        Purge,
        Intermediate
    }
}
