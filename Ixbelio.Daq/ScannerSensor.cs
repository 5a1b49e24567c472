using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using System;
using System.Threading.Tasks;

namespace Ixbelio.Daq
{
    /// <summary>
    /// One sensor of a scanner module. SensorNumber is its position within the module, and
    /// ChannelNumber is its index across the whole scanner.
    /// </summary>
    public class ScannerSensor : Device, ICalibratable
    {
        #region fields

        private Pressure _fullScale;

        #endregion

        public ScannerSensor(ScannerModule module, int sensorNum)
        {
            ScannerModule = module;

            SensorNumber = sensorNum;
        }

        /// <summary>
        /// Gets the sensor number.
        /// </summary>
        /// <value>The sensor number.</value>
        public int SensorNumber { get; private set; }

        /// <summary>
        /// Gets the scanner module.
        /// </summary>
        public ScannerModule ScannerModule { get; private set; }

        /// <summary>
        /// Gets the fullscale.
        /// </summary>
        /// <value>The fullscale.</value>
        public Pressure FullScale
        {
            get
            {
                return _fullScale;
            }
            set
            {
                _fullScale = value;
                NotifyPropertyChanged("FullScale");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is enabled.
        /// </summary>
        /// <value><c>true</c> if this instance is enabled; otherwise, <c>false</c>.</value>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Gets the channel number.
        /// </summary>
        /// <value>The channel number.</value>
        public int ChannelNumber
        {
            // Example: with NumSensorsPerModule of 16, sensor 3 of module 2 is channel 2 * 16 + 3
            // = 35. ScannerViewModel.SensorUnderTest inverts this mapping.
            get { return ScannerModule.ModuleNumber * Scanner.NumSensorsPerModule + SensorNumber; }
        }

        /// <summary>
        /// Gets the scanner.
        /// </summary>
        public Scanner Scanner
        {
            get { return ScannerModule.Scanner; }
        }

        /// <summary>
        /// Sensors on an absent module are never queried. They get a zero full scale in gauge psi
        /// so FullScale is not left unset.
        /// </summary>
        public async Task ReadFullScale()
        {
            if (ScannerModule.IsPresent)
            {
                FullScale = await Comm.RepeatAsync(() => Scanner.ScannerComm.ReadFS(ChannelNumber));
            }
            else
            {
                FullScale = new Pressure(0.0, PressureUnit.Psi, PressureType.Gauge);
            }
        }

        public DeviceComm Comm
        {
            get
            {
                return Scanner.Comm;
            }
        }
    }
}
