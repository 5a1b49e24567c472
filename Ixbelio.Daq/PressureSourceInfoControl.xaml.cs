using Ixbelio.CommAsync;
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows.Controls;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Edits the fields of a PressureSourceInfo (the DataContext).
    /// </summary>
    public partial class PressureSourceInfoControl : UserControl
    {
        public PressureSourceInfoControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Static lists for the XAML combo boxes to bind to.
        /// </summary>
        public static Array Interfaces => Enum.GetValues(typeof(InterfaceType));
        public static Array Languages => Enum.GetValues(typeof(PressureSourceLanguage));
        public static Array StopBitsValues => Enum.GetValues(typeof(StopBits));
        public static Array Parities => Enum.GetValues(typeof(Parity));
        public static Array Handshakes => Enum.GetValues(typeof(Handshake));
        /// <summary>
        /// The ports are queried again on every read, so plugged-in adapters show up.
        /// </summary>
        public static string[] SerialPorts => System.IO.Ports.SerialPort.GetPortNames();

        /// <summary>
        /// Gets the first serial port of the computer, or "COM1"
        /// </summary>
        public static string GetDefaultSerialPort()
        {
            // Falls back to "COM1" when the computer has no serial ports.
            return SerialPorts.FirstOrDefault() ?? "COM1";
        }
    }
}
