namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Serial line settings of the devices.
    /// </summary>
    public static class SerialCommands
    {
        /// <summary>Baud rates a device may use, tried in this order when searching a COM port.</summary>
        public static readonly int[] BaudRates = { 115200, 57600, 38400, 19200, 9600 };
    }
}
