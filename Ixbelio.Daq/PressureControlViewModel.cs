using System;
using Ixbelio.Framework;
using Ixbelio.Measurement;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Window shown while a pressure is being set; AtPressure turns true when it is reached.
    /// </summary>
    public abstract class PressureControlViewModel : OkCancelViewModel, IDisposable
    {
        /// <summary>
        /// Set by Abort; derived classes poll it to stop waiting.
        /// </summary>
        protected bool _aborting;

        protected PressureControlViewModel(Pressure pressure)
        {
            SetPressure = pressure;
        }

        /// <summary>
        /// Gets the pressure to be set
        /// </summary>
        public Pressure SetPressure { get; private set; }

        public bool AtPressure { get; protected set; }

        /// <summary>
        /// Stops waiting for the pressure
        /// </summary>
        public virtual void Abort()
        {
            _aborting = true;
        }

        public abstract void Dispose();
    }
}
