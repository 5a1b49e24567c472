using Ixbelio.Framework;
using Ixbelio.Measurement;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Ixbelio.Daq
{
    /// <summary>
    /// A chart of the data of one or more devices in one unit.
    /// </summary>
    public abstract class DevicesChartViewModel : CollectionViewModel<DeviceDataViewModel>
    {
        private Unit _unit;
        private bool _enableSave = true;
        private RelayCommand _saveAsCommand;
        private RelayCommand _selectAllCommand;
        private RelayCommand _showSpectrumsCommand;

        /// <param name="timeRange">The stream time in seconds (1 when streaming until stopped).</param>
        protected DevicesChartViewModel(Unit unit, int timeRange, bool closeOnEmpty, ObservableCollection<DeviceDataViewModel> devicesData)
            : base(closeOnEmpty, devicesData)
        {
            _unit = unit;
        }

        /// <summary>
        /// Gets or sets the unit of the chart's values
        /// </summary>
        public Unit Unit
        {
            get { return _unit; }
            set
            {
                _unit = value;
                // Axis labels depend on the unit, so they are rebuilt on every change.
                NotifyPropertyChanged();
                SetAxesLabels();
            }
        }

        /// <summary>
        /// The base collection, exposed read-only.
        /// </summary>
        public ReadOnlyObservableCollection<DeviceDataViewModel> DevicesData => Collection;

        /// <summary>
        /// Gets or sets whether the chart is set up and takes data
        /// </summary>
        public bool Initialized { get; set; }

        /// <summary>
        /// Gets the time the first data arrived
        /// </summary>
        public DateTime AcqTime { get; protected set; }

        /// <summary>
        /// Gets or sets whether the data can be saved
        /// </summary>
        public bool EnableSave
        {
            get { return _enableSave; }
            set
            {
                _enableSave = value;
                NotifyPropertyChanged();
            }
        }

        public virtual bool IsAutoScale => false;

        public abstract bool SupportsSpectrum { get; }

        /// <summary>
        /// SaveAs is started through NotifyTaskCompletion and not awaited. The command is enabled
        /// only while EnableSave is true.
        /// </summary>
        public ICommand SaveAsCommand => _saveAsCommand ?? (_saveAsCommand = new RelayCommand(x => NotifyTaskCompletion.Create(SaveAs()), x => EnableSave));

        public ICommand SelectAllCommand => _selectAllCommand ?? (_selectAllCommand = new RelayCommand(x => SelectAll()));

        /// <summary>
        /// Enabled only for charts that support spectra.
        /// </summary>
        public ICommand ShowSpectrumsCommand => _showSpectrumsCommand ?? (_showSpectrumsCommand = new RelayCommand(x => ShowSpectrums(), x => SupportsSpectrum));

        /// <summary>
        /// Finds the data of the device in the unit, or null
        /// </summary>
        public DeviceDataViewModel FindDevice(DeviceViewModel deviceUT, Unit unit)
        {
            // Both device and unit must match, since one device can have data in more than one
            // unit. Returns null if neither matches.
            return DevicesData.FirstOrDefault(d => d.DeviceUT == deviceUT && d.Unit == unit);
        }

        public abstract DeviceDataViewModel AddDevice(DeviceViewModel deviceUT);

        public abstract void RemoveDevice(DeviceViewModel deviceUT, bool closing);

        public abstract void SetAxesLabels();

        protected abstract void ShowSpectrums();

        public abstract void AddPoint(DataPoint point);

        public abstract void AddPoints(IList<DataPoint> points);

        public abstract void ClearPoints();

        public abstract void ClearPoints(string seriesName);

        public abstract void SelectAll();

        protected abstract Task SaveAs();
    }
}
