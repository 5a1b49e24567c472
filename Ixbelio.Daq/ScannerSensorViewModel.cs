/*
 * Presents one scanner channel for display: it holds the channel's pressure and a checked flag
 * that controls whether the pressure is shown and raises CheckedChanged. Create builds the object
 * and then reads the pressure unit, the channel's pressure type and its current pressure through
 * retried device calls. If the module is absent, the pressure is set to zero psi. If a device call
 * fails, the channel is disabled and the pressure is set to NaN. Scanner-level code later replaces
 * the value through SetPressureValue, or directly through the Pressure property.
 */
using System;
using System.Threading.Tasks;
using Ixbelio.Framework;
using Ixbelio.Measurement;
using Ixbelio.DevicesAsync;
using Ixbelio.Utilities;

namespace Ixbelio.Daq
{
    public class ScannerSensorViewModel : BaseViewModel
    {
        public ScannerSensor Channel { get; private set; }
        /// <summary>
        /// The private constructor only stores the sensor, so Create runs the device reads and
        /// returns an object whose Pressure is already set.
        /// </summary>
        public static async Task<ScannerSensorViewModel> Create(ScannerSensor sensor)
        {
            ScannerSensorViewModel sensorUT = new ScannerSensorViewModel(sensor);
            await sensorUT.InitialiezAsync();
            return sensorUT;
        }
        private ScannerSensorViewModel(ScannerSensor sensor)
        {
            Channel = sensor;
        }
        private async Task InitialiezAsync()
        {
            if (Channel.ScannerModule.IsPresent)
            {
                // These defaults matter only if a read fails partway: if the unit read succeeds
                // and the type read throws, the NaN pressure keeps the read unit with Gauge.
                var unit = PressureUnit.Psi;
                var type = PressureType.Gauge;
                try
                {
                    unit = await Channel.Scanner.ScannerComm.RepeatAsync(() =>
                        Channel.Scanner.ScannerComm.ReadPressureUnit());
                    type = await Channel.Scanner.ScannerComm.RepeatAsync(() => 
                        Channel.Scanner.ScannerComm.ReadPressureType(Channel.ChannelNumber));
                    var pressure = await Channel.Scanner.ScannerComm.RepeatAsync(() =>
                        Channel.Scanner.ScannerComm.ReadPressure(Channel.ChannelNumber));
                    Pressure = new Pressure(pressure, unit, type);
                    Channel.IsEnabled = true;
                    // IsChecked starts false in every branch, and the setter returns early because
                    // the field is already false, so no CheckedChanged is raised during
                    // initialization.
                    IsChecked = false;
                }
                catch (DeviceResultException)
                {
                    IsChecked = false;
                    Channel.IsEnabled = false;
                    Pressure = new Pressure(Double.NaN, unit, type);
                    NotifyPropertyChanged("IsEnabled");
                }
            }
            else
            {
                IsChecked = false;
                // For an absent module, the channel's IsEnabled flag is left as it was and only a
                // zero pressure in psi is shown.
                Pressure = new Pressure(0, PressureUnit.Psi);
            }
        }
        public event EventHandler<ParameterEventArgs<bool>> CheckedChanged;
        private void OnCheckedChanged(bool isChecked)
        {
            if (CheckedChanged != null)
                CheckedChanged(this, new ParameterEventArgs<bool>(isChecked));
        }
        private Pressure _pressure;
        public Pressure Pressure
        {
            get { return _pressure; }
            set
            {
                _pressure = value;
                NotifyPropertyChanged("Pressure");
                // PressureValue is computed from Pressure, so bindings to it must be told to
                // refresh as well.
                NotifyPropertyChanged("PressureValue");
            }
        }
        private bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // The equality guard keeps repeated assignments from raising duplicate
                // notifications or CheckedChanged events.
                if (_isChecked == value) return;
                _isChecked = value;
                NotifyPropertyChanged("IsChecked");
                NotifyPropertyChanged("PressureValue");
                OnCheckedChanged(value);
            }
        }
        public string PressureValue
        {
            // The value is formatted with four decimals, for example 12.3456789 becomes "12.3457";
            // an unchecked channel shows an empty string.
            get { return IsChecked ? Pressure.Value.ToString("F4") : String.Empty; }
        }
        public void SetPressureValue(double pressure)
        {
            // Only the number changes; the unit and pressure type of the current reading are kept.
            Pressure = new Pressure(
                pressure, Pressure.PressureUnit, Pressure.Type);
        }
        public bool CalExpired
        {
            get { return Channel.ScannerModule.CalExpired; }
        }
    }
}
