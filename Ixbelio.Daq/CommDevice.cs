using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Measurement;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Base class for all communicating Soldenix devices.
    /// Encapsulates communication, firmware version, virtual serial number.
    /// </summary>
    public abstract class CommDevice : Device
    {
        #region member variables
        /// <summary>
        /// Filled by InitalizeAsync straight from the device and exposed through the PressureUnit
        /// and TemperatureUnit properties.
        /// </summary>
        private PressureUnit _pressureUnit;
        private TemperatureUnit _temperatureUnit;
        #endregion

        #region constructors

        protected CommDevice()
            : base()
        { }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the number of sensor channels - null if single channel
        /// </summary>
        public abstract int? NumChannels { get; }

        /// <summary>
        /// Gets or sets the flag indicating if the sensor is multiple ranged
        /// </summary>
        public virtual bool IsMultiRange { get { return false; } set { } }

        /// <summary>
        /// Gets whether the device is multichannel
        /// </summary>
        public abstract bool MultiChannel { get; }

        /// <summary>
        /// Gets whether a multichannel device is being used
        /// </summary>
        public bool IsMultiChannel
        {
            get
            {
                int? numChannels = NumChannels;
                // Null (single channel) and exactly 1 both give false. Any other count gives true,
                // including 0.
                return numChannels != 1 && numChannels.HasValue;
            }
        }

        /// <summary>
        /// Gets a string for display purposes containing the IP address or COM port
        /// </summary>
        public string CommDisplayName
        {
            get
            {
                if (Comm is IEthernetDeviceComm)
                    return ((IEthernetDeviceComm)Comm).IPAddress.ToString();
                else if (Comm is ISerialDeviceComm)
                    return ((ISerialDeviceComm)Comm).PortName;
                // Comm objects that are neither Ethernet nor serial have no display text.
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets a string for display purposes containing the IP address or COM port
        /// </summary>
        public string FoundCommDisplayName
        {
            get
            {
                // Get display string of connecting sensor address
                if (Comm is IEthernetDeviceComm)
                    return string.Format("IP: {0}", ((IEthernetDeviceComm)Comm).IPAddress.ToString());
                else if (Comm is ISerialDeviceComm)
                    return string.Format("{0} Baud", ((ISerialDeviceComm)Comm).BaudRate.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the firmware version
        /// </summary>
        public FirmwareVersion FirmwareVersion { get; private set; }

        /// <summary>
        /// Gets a uint to use for sorting of a sensor's comm object by IP or COM port
        /// </summary>
        public uint CommSort
        {
            get
            {
                if (Comm is IEthernetDeviceComm)
                {
                    byte[] addr = ((IEthernetDeviceComm)Comm).IPAddress.GetAddressBytes();
                    return (uint)((addr[0] << 24) | (addr[1] << 16) | (addr[2] << 8) | addr[3]);
                }
                else if (Comm is ISerialDeviceComm)
                {
                    string port = ((ISerialDeviceComm)Comm).PortName.ToUpperInvariant();
                    // The name is upper-cased first, so "com12" matches too. The leading "COM" is
                    // dropped so "COM12" sorts as 12.
                    if (port.Substring(0, 3) == "COM")
                        port = port.Substring(3);
                    uint comPort;
                    // Names that do not parse as a number fall through to 0.
                    if (uint.TryParse(port, out comPort))
                        return comPort;
                }
                // Zero also covers unknown comm types, so these sort before every numbered port
                // and address.
                return 0;
            }
        }

        /// <summary>
        /// Gets the communication object
        /// </summary>
        public abstract DeviceComm Comm { get; }

        protected abstract bool HasCal { get; }

        /// <summary>
        /// Gets whether the modbus is locked
        /// </summary>
        public bool IsModbusLocked { get; private set; }

        #endregion

        #region Framework Methods

        /// <summary>
        /// Sets the full scale limits of the device
        /// </summary>
        public abstract Task SetFullScale();

        #region Initialize

        /// <summary>
        /// Initialize communication to and basic information about the device
        /// </summary>
        public virtual async Task InitalizeAsync()
        {
            // connect / open the communication channel
            await Comm.Stream.ConnectAsync();

            // send blank command to clear the device's associated IP and command level
            await Comm.Stream.SendLineAsync("", true); // ignore echo
            // wait for all to clear up
            await Task.Delay(50);

            // get serial number
            SerialNumber = await Comm.RepeatAsync(() => Comm.ReadSerialNum());
            // A first character of code 255 marks an unset field and yields an empty serial
            // number. The part number and user string below follow the same rule.
            if (SerialNumber.Length > 0 && SerialNumber[0] == 255)
                SerialNumber = "";

            // get part number
            PartNumber = await Comm.RepeatAsync(() => Comm.ReadPartNum());
            if (PartNumber.Length > 0 && PartNumber[0] == 255)
                PartNumber = "";

            // get user string
            UserString = await Comm.RepeatAsync(() => Comm.ReadUserString(0));
            if (UserString.Length > 0 && UserString[0] == 255)
                UserString = "";
            // Error replies read back in place of a user string are discarded rather than shown as
            // a name.
            if (UserString.ToLowerInvariant().Contains("invalid address") ||
                UserString.ToLowerInvariant().Contains("not implemented"))
                UserString = "";

            // get whether the modbus is locked
            try
            {
                // A device that rejects the lock query with a result error is treated as unlocked
                // instead of failing initialization.
                IsModbusLocked = await Comm.RepeatAsync(() => Comm.ReadModbusLock());
            }
            catch (DeviceResultException)
            {
                IsModbusLocked = false;
            }

            // get units
            _pressureUnit = await Comm.RepeatAsync(() => Comm.ReadPressureUnit());
            // Both units go into the backing fields, not the properties, so no change notification
            // is raised during initialization.
            _temperatureUnit = await Comm.RepeatAsync(() => Comm.ReadTemperatureUnit());

            // get firmware verion
            FirmwareVersion = await Comm.RepeatAsync(() => Comm.ReadFirmwareVersion());
        }

        #endregion

        #region Units

        /// <summary>
        /// Gets or sets the pressure unit
        /// </summary>
        public PressureUnit PressureUnit
        {
            get { return _pressureUnit; }
            set
            {
                // Only the cached value changes here and nothing is sent to the device.
                // SetPressureUnitAsync writes the device without updating this value.
                _pressureUnit = value;
                NotifyPropertyChanged("PressureUnit");
            }
        }

        /// <summary>
        /// Gets or sets the temperature unit
        /// </summary>
        public TemperatureUnit TemperatureUnit
        {
            get { return _temperatureUnit; }
            set
            {
                // Cached value only. SetTemperatureUnitAsync is the call that writes the device.
                _temperatureUnit = value;
                NotifyPropertyChanged("TemperatureUnit");
            }
        }

        /// <summary>
        /// Sets the current temperture unit displayed on the sensor
        /// </summary>
        /// <param name="unit">The temperature unit setting to set</param>
        public async Task SetTemperatureUnitAsync(TemperatureUnit unit)
        {
            // write settings
            await Comm.RepeatAsync(() => Comm.SetProgramMode());
            // The unit write is bracketed by program mode before it and normal mode after it. Keep
            // this order.
            await Comm.RepeatAsync(() => Comm.SetTemperatureUnit(unit));
            await Comm.RepeatAsync(() => Comm.SetNormalMode());
        }

        /// <summary>
        /// Sets the current pressure unit displayed on the sensor
        /// </summary>
        /// <param name="unit">The pressure unit setting to set</param>
        public async Task SetPressureUnitAsync(PressureUnit unit)
        {
            // write settings
            await Comm.RepeatAsync(() => Comm.SetProgramMode());
            // Same bracketing as the temperature unit. Full-scale limits are reloaded only after
            // normal mode is restored.
            await Comm.RepeatAsync(() => Comm.SetPressureUnit(unit));
            await Comm.RepeatAsync(() => Comm.SetNormalMode());

            // reload limits
            await SetFullScale();
        }

        #endregion

        #region Commands

        /// <summary>
        /// Sends the modbus unlock command
        /// </summary>
        public async Task UnlockModbus()
        {
            // The lock flag is cleared before the unlock command is sent. IsModbusLocked is not
            // refreshed here.
            await Comm.RepeatAsync(() => Comm.SetModbusLock(false));
            await Comm.RepeatAsync(() => Comm.ModbusUnlock());
        }

        #endregion

        #endregion
    }
}
