using Ixbelio.Framework;
using Ixbelio.Measurement;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Abstract manages a collection of charts.
    /// </summary>
    public abstract class ChartCollectionViewModel : CollectionViewModel<DevicesChartViewModel>
    {
        #region Fields (2)

        /// <summary>
        /// True if we have a transducers pressure chart
        /// </summary>
        protected bool _hasTransducersPressureChart;

        /// <summary>
        /// True if we have a transducers temperature chart
        /// </summary>
        protected bool _hasTransducersTemperatureChart;

        #endregion Fields

        #region Constructors (1)

        /// <summary>
        /// Initializes a new instance of the <see cref="ChartCollectionViewModel"/> class.
        /// </summary>
        /// <param name="closeOnEmpty">if set to <c>true</c> [close on empty].</param>
        public ChartCollectionViewModel(bool closeOnEmpty)
            : base(closeOnEmpty, new ObservableCollection<DevicesChartViewModel>())
        {
            // This runs before any derived constructor body, so MainViewModel holds this
            // collection before the derived class has finished initializing.
            MainViewModel.AddChartCollection(this);
        }

        #endregion Constructors

        #region Properties (1)

        /// <summary>
        /// Gets the devices charts.
        /// </summary>
        public IEnumerable<DevicesChartViewModel> DevicesCharts => base.Collection;

        #endregion Properties

        #region Abstract Methods / Functions

        /// <summary>
        /// Creates a new DevicesChartViewModel of the specified unit and adds it to the collection
        /// </summary>
        /// <param name="unit">The unit.</param>
        /// <param name="timeRange">The time range.</param>
        public abstract DevicesChartViewModel CreateTransducersChart(Unit unit, int timeRange);

        /// <summary>
        /// Creates a DeviceDataViewModel from the specified device and adds it to an appropriate DevicesChart
        /// </summary>
        /// <param name="deviceUT">The device.</param>
        /// <param name="timeRange">The time range.</param>
        /// <param name="unit">The unit.</param>
        public abstract DeviceDataViewModel AddDevice(DeviceViewModel deviceUT, int timeRange, Unit unit);

        #endregion Methods

        #region Methods (4)

        /// <summary>
        /// Query if this parent chart recorder has a DevicesChart that contains contains the specified device and unit.
        /// </summary>
        /// <param name="deviceUT">The device.</param>
        /// <param name="unit">The unit.</param>
        public bool HasDevice(DeviceViewModel deviceUT, Unit unit)
        {
            // Returns on the first chart that holds the device in that unit. An empty collection
            // gives false.
            foreach (var devicesChart in DevicesCharts)
                if (devicesChart.FindDevice(deviceUT, unit) != null)
                    return true;

            return false;
        }

        /// <summary>
        /// Adds the specified DevicesChart
        /// </summary>
        public override void Add(DevicesChartViewModel item)
        {
            // The chart is in this collection before MainViewModel is told to move the transducer
            // chart collection.
            base.Add(item);
            // These are reference comparisons against the shared transducer charts. False is
            // passed for pressure and true for temperature.
            if (item == MainViewModel.TransducersPressureChart)
            {
                _hasTransducersPressureChart = true;
                MainViewModel.MoveTransducersChartCollection(this, false);
            }
            else if (item == MainViewModel.TransducersTemperatureChart)
            {
                _hasTransducersTemperatureChart = true;
                MainViewModel.MoveTransducersChartCollection(this, true);
            }
        }

        /// <summary>
        /// Removes the specified DevicesChart and flags if it was one of the commone transducer charts
        /// </summary>
        public override void Remove(DevicesChartViewModel item)
        {
            // Only the flags are reset here. Unlike Add, MainViewModel is not called on removal.
            base.Remove(item);
            if (item == MainViewModel.TransducersPressureChart)
                _hasTransducersPressureChart = false;
            else if (item == MainViewModel.TransducersTemperatureChart)
                _hasTransducersTemperatureChart = false;
        }

        /// <summary>
        /// Enables / Disables the logging function of the specified DevicesChart's
        /// </summary>
        /// <param name="enable">if true, enable the logging function of the DevicesChart.</param>
        public void EnableSave(bool enable)
        {
            // Sets the flag on every chart in the collection. With no charts this does nothing.
            foreach (var devicesChart in DevicesCharts)
                devicesChart.EnableSave = enable;
        }
        #endregion Methods
    }
}
