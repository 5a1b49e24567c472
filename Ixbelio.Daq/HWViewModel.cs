using System;
using System.Threading.Tasks;
using Ixbelio.Framework;
using Ixbelio.Measurement;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Base of the hardware control view models: reads the hardware, then is polled through Update while shown.
    /// </summary>
    public abstract class HWViewModel : ClosableViewModel, IDisposable
    {
        /// <summary>
        /// Reads the current settings of the hardware.
        /// </summary>
        public abstract Task InitializeAsync();

        /// <summary>
        /// Reads the current status of the hardware.
        /// </summary>
        public abstract Task Update();

        /// <summary>
        /// Whether the hardware window is polling Update.
        /// </summary>
        public bool Updating { get; set; }

        /// <summary>
        /// Pressure unit the pressures are shown in.
        /// </summary>
        public PressureUnit PressureUnit { get; protected set; }

        /// <summary>
        /// The base only records the unit; nothing is sent to the hardware.
        /// </summary>
        public virtual Task SetPressureUnitAsync(PressureUnit pressureUnit)
        {
            PressureUnit = pressureUnit;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The base ignores the temperature unit.
        /// </summary>
        public virtual Task SetTemperatureUnitAsync(TemperatureUnit temperatureUnit)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing to release here: the device models and their comms belong to the device view models.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
