namespace Ixbelio.CommAsync
{
    /// <summary>
    /// The format of a device connected
    /// </summary>
    public enum InterfaceType
    {
        /// <summary>
        /// Manual Connection
        /// </summary>
        Manual,
        /// <summary>
        /// Serial port communication
        /// </summary>
        Serial,
        /// <summary>
        /// Ethernet network communication
        /// </summary>
        Ethernet
    };
}
