/*
 * Abstract base for view models that measure and stream from a collection of devices under test,
 * with subclasses supplying the measuring, streaming, unit and unlock operations. The constructor
 * sets a shared Modbus lock flag from the devices, and IsFullDuplex combines each device's duplex
 * flag.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Ixbelio.Framework;

namespace Ixbelio.Daq
{
    public abstract class DevicesMeasurementViewModel : CollectionViewModel<DeviceViewModel>
    {
        private bool _modbusLockStatus;
        public abstract Task UnlockModbus();
        public abstract Task MeasureAsync();
        public abstract void Update();
        public abstract Task StreamAsync(StreamOutput streamOutput, bool plot, bool streamTemperatures,
                                          StreamListener listener, Measurement.TemperatureUnit tUnit, Measurement.PressureUnit pUnit);
        public abstract Task StreamAsync(StreamOutput streamOutput, bool plot, bool streamTemperatures,
                                   StreamListener listener, TimeSpan time, Measurement.TemperatureUnit tUnit, Measurement.PressureUnit pUnit);
        public abstract Task StopStreamAsync();

        public abstract Task SetPressureUnit(Measurement.PressureUnit unit);
        public abstract Task SetTemperatureUnit(Measurement.TemperatureUnit unit);
        public abstract void UpdateDates();

        public DevicesMeasurementViewModel(bool closeOnEmpty, ObservableCollection<DeviceViewModel> collection)
            : base(closeOnEmpty, collection)
        {
            // The flag becomes true if at least one device reports a Modbus lock, and an empty
            // collection leaves it false. It is read only here, so later device changes show only
            // if other code assigns it.
            ModbusLockStatus = false;
            foreach (var device in DevicesUT)
            {
                if (device.ModbusLockStatus)
                {
                    ModbusLockStatus = true;
                }
            }
        }
        public ReadOnlyObservableCollection<DeviceViewModel> DevicesUT
        {
            get { return base.Collection; }
        }
        public bool ModbusLockStatus
        {
            get { return _modbusLockStatus; }
            set
            {
                _modbusLockStatus = value;
                // Notifies on every assignment, even when the value is unchanged.
                NotifyPropertyChanged("ModbusLockStatus");
            }
        }

        public bool IsFullDuplex
        {
            get
            {
                // An empty collection yields true. The value is recomputed on each read and raises
                // no change notification.
                foreach (var device in DevicesUT)
                {
                    if (!device.IsFullDuplex)
                        return false;
                }
                return true;
            }

        }
    }

}
