using Ixbelio.Framework;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Base class of all devices and sensors: the identification read from the device.
    /// </summary>
    public abstract class Device : BaseViewModel
    {
        private string _serialNumber;
        private string _partNumber;
        private string _userString;

        /// <summary>
        /// Gets the serial number
        /// </summary>
        public string SerialNumber
        {
            get { return _serialNumber; }
            // Each setter raises a change notification so bound views refresh. Only derived types
            // can set the identification.
            protected set { _serialNumber = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Gets the part number
        /// </summary>
        public string PartNumber
        {
            get { return _partNumber; }
            protected set { _partNumber = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Gets the user string
        /// </summary>
        public string UserString
        {
            get { return _userString; }
            protected set { _userString = value; NotifyPropertyChanged(); }
        }

        /// <summary>
        /// Gets whether a user string is set
        /// </summary>
        public bool HasUserString => !string.IsNullOrWhiteSpace(UserString);

        /// <summary>
        /// Gets the name to show: the user string if set, else the serial number
        /// </summary>
        public string DeviceName => HasUserString ? UserString : SerialNumber;

        /// <summary>
        /// DeviceName uses the user string unless it is null, empty or whitespace, and otherwise
        /// the serial number. ToString returns the same, so lists show that name.
        /// </summary>
        public override string ToString()
        {
            return DeviceName;
        }
    }
}
