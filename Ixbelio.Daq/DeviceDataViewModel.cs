using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Measurement;
using System;

namespace Ixbelio.Daq
{
    /// <summary>
    /// A ViewModel which allows device data to be added to a DevicesChartViewModel
    /// </summary>
    public abstract class DeviceDataViewModel : ClosableViewModel
    {
        #region Fields

        /// <summary>
        /// The unit
        /// </summary>
        protected Unit _unit;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs a DeviceDataViewModel of the specified unit
        /// </summary>
        public DeviceDataViewModel(Unit unit)
        {
            // The public Unit property reads DevicesChart.Unit, so this stored value is seen only
            // by derived classes.
            _unit = unit;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the device under test.
        /// </summary>
        public abstract DeviceViewModel DeviceUT { get; }

        /// <summary>
        /// Gets the device's chart.
        /// </summary>
        public DevicesChartViewModel DevicesChart { get; protected set; }

        /// <summary>
        /// Gets the unit of the data
        /// </summary>
        public Unit Unit => DevicesChart.Unit;

        #endregion

        #region Abstract Methods / Functions

        /// <summary>
        /// Add device data from the specified packet
        /// </summary>
        public abstract void AddData(DevicePacket packet);

        #endregion

        #region Methods

        /// <summary>
        /// Clears the device's data from the device's chart.
        /// </summary>
        public void ClearData()
        {
            // DevicesChart is null until a derived class assigns it, so calling this before then
            // throws.
            DevicesChart.ClearPoints();
        }

        /// <summary>
        /// Devices the UT closed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected void DeviceUTClosed(Object sender, EventArgs e)
        {
            // Derived classes attach this to the device's Closed event, so closing the device
            // closes this view model through its CloseCommand.
            CloseCommand.Execute(null);
        }

        #endregion
    }
}
