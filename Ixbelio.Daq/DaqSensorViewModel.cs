/*
 * Wraps one DAQ sensor channel for display, holding its latest measurement, a checked flag and a
 * missing flag. Instances come only from the Create factory. A present sensor is read once from
 * the device before it is returned, while a missing one skips all device access. Output is later
 * replaced through SetOutputValue or by the owner, and each change of Output or IsChecked also
 * refreshes the formatted OutputValue. Toggling IsChecked raises CheckedChanged so an owner can
 * keep count of checked sensors.
 */
using System;
using System.Windows;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using Ixbelio.Framework;
using System.Threading.Tasks;
using Ixbelio.Utilities;

namespace Ixbelio.Daq
{
    public class DaqSensorViewModel : BaseViewModel
    {
        Measurement.Measurement _output;
        bool _isChecked;
        bool _isMissing;

        public DaqSensor Channel { get; private set; }

        /// <summary>
        /// A missing sensor gets no device read, so its Output stays null and IsChecked stays
        /// false. OutputValue relies on that false flag so it never touches the null Output.
        /// </summary>
        public static async Task<DaqSensorViewModel> Create(DaqSensor sensor, bool isMissing = false)
        {
            if(!isMissing)
            {
                var sensorUT = new DaqSensorViewModel(sensor);
                await sensorUT.InitialiezAsync();
                sensorUT._isMissing = isMissing;
                return sensorUT;
            }
            else
                return new DaqSensorViewModel(sensor) { _isMissing = isMissing };
        }

        private DaqSensorViewModel(DaqSensor sensor)
        {
            Channel = sensor;
        }

        /// <summary>
        /// Reads this channel once with retries and builds a measurement from the sensor class:
        /// voltage in volts, temperature in the DAQ's temperature unit, and every other class as
        /// pressure. Only DeviceResultException is handled here; other failures propagate out of
        /// Create.
        /// </summary>
        private async Task InitialiezAsync()
        {
            try
            {
                var value = await Channel.DaqComm.RepeatAsync<float>(() => 
                {
                    return Channel.DaqComm.ReadOutput(Channel.ChannelNumber);
                });
                if(Channel.Class == SensorClass.Voltage)
                    Output = new Voltage(value, VoltageUnit.Volt);
                else if(Channel.Class == SensorClass.Temperature)
                    Output = new Temperature(value, Channel.Daq.TemperatureUnit);
                else
                    Output = new Pressure(value, Channel.Daq.PressureUnit, Channel.PressureType);
                // Setting IsChecked raises CheckedChanged, but Create returns before any owner can
                // subscribe, so no handler sees this first change.
                this.IsChecked = true;
                this.Channel.IsEnabled = true;
            }
            catch(DeviceResultException drex)
            {
                // On a device error the channel is shown unchecked and disabled, with a NaN
                // reading in an empty, dimensionless unit.
                this.IsChecked = false;
                Channel.IsEnabled = false;
                Output = new Measurement.Measurement(Double.NaN, new Unit("", Dimension.Other));
                NotifyPropertyChanged("IsEnabled");
            }
        }

        public Measurement.Measurement Output
        {
            get { return _output; }
            set
            {
                _output = value;
                NotifyPropertyChanged("Output");
                // OutputValue is derived from Output, so bindings to it must be refreshed as well.
                NotifyPropertyChanged("OutputValue");
            }
        }

        public bool IsMissing => _isMissing;

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                this._isChecked = value;
                NotifyPropertyChanged("IsChecked");
                NotifyPropertyChanged("OutputValue");
                // CheckedChanged fires on every set, including one that repeats the current value.
                OnCheckedChanged(value);
            }
        }

        /// <summary>
        /// Formats with four decimals, so 1.23456 becomes "1.2346"; an unchecked sensor shows an
        /// empty string.
        /// </summary>
        public string OutputValue => IsChecked ? Output.Value.ToString("F4") : string.Empty;

        /// <summary>
        /// Uses the same class-to-measurement mapping as InitialiezAsync, so any class other than
        /// temperature or voltage is treated as pressure.
        /// </summary>
        public void SetOutputValue(double value)
        {
            switch(Channel.Class)
            {
                case SensorClass.Temperature:
                    Output = new Temperature(value, Channel.Daq.TemperatureUnit);
                    break;
                case SensorClass.Voltage:
                    Output = new Voltage(value, VoltageUnit.Volt);
                    break;
                default:
                    Output = new Pressure(value, Channel.Daq.PressureUnit, Channel.PressureType);
                    break;
            }
        }

        public bool CalExpired => Channel.CalExpired;

        public event EventHandler<ParameterEventArgs<bool>> CheckedChanged;
        private void OnCheckedChanged(bool isChecked)
        {
            var handler = CheckedChanged;
            if(handler != null)
                handler(this, new ParameterEventArgs<bool>(isChecked));
        }

        /// <summary>
        /// Only raises a change for CalExpired, so bindings re-read Channel.CalExpired.
        /// </summary>
        public void UpdateDates()
        {
            NotifyPropertyChanged("CalExpired");
        }
    }
}
