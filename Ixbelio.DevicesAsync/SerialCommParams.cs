/*
 * Records the serial settings a device was found with on a COM port (port name, baud, parity, stop
 * bits, address), next to the firmware and identity data kept by the CommParams base; every value
 * is set only in the constructor.
 */
using System.IO.Ports;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Serial comm parameters of a device found on a COM port.
    /// </summary>
    public class SerialCommParams : CommParams
    {
        /// <summary>
        /// firmwareType and appFirmwareType are both DeviceType values, and that enum includes the
        /// boot-loader kinds as well as the application ones.
        /// </summary>
        public SerialCommParams(string port, int baud, Parity parity, StopBits stopBits, byte address, DeviceType firmwareType, DeviceType appFirmwareType, string partNum, string serialNum)
            : base(firmwareType, appFirmwareType, partNum, serialNum)
        {
            Port = port;
            Baud = baud;
            Parity = parity;
            StopBits = stopBits;
            Address = address;
        }

        public string Port { get; private set; }
        /// <summary>
        /// Baud is given as a plain int, so it is not limited to the rates in
        /// SerialCommands.BaudRates.
        /// </summary>
        public int Baud { get; private set; }
        public Parity Parity { get; private set; }
        public StopBits StopBits { get; private set; }
        public byte Address { get; private set; }
    }
}
