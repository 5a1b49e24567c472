namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// A device reached over a serial port.
    /// </summary>
    public interface ISerialDeviceComm
    {
        /// <summary>
        /// Port name and baud rate of the serial line this device is reached over.
        /// </summary>
        string PortName { get; }
        int BaudRate { get; }
    }
}
