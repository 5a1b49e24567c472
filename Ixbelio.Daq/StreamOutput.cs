using Ixbelio.DevicesAsync;
using System;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Destination of streamed device data: a directory of CSV files or an xlsx workbook.
    /// </summary>
    public abstract class StreamOutput : IDisposable
    {
        /// <summary>
        /// Set once at construction.
        /// </summary>
        protected readonly bool _temperature;
        protected bool _disposed;

        protected StreamOutput(bool temperature)
        {
            _temperature = temperature;
        }

        /// <summary>
        /// Adds a streaming device with its channels (DaqSensorViewModel[], int[,] or null).
        /// </summary>
        public abstract void AddDevice(DeviceViewModel deviceUT, object channels);

        /// <summary>
        /// Writes a packet received from the device.
        /// </summary>
        public abstract void WritePacket(DeviceViewModel deviceUT, DevicePacket packet);

        /// <summary>
        /// There is no finalizer, so disposing is always true. Overrides must call the base for
        /// _disposed to be set.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            _disposed = true;
        }
    }
}
