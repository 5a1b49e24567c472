using Ixbelio.Framework;
using Ixbelio.Measurement;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Ixbelio.Daq
{
    /// <summary>
    /// View model of the main window: the device groups, and the open measurement, chart and
    /// spectrum collections that devices are shown in.
    /// </summary>
    public class MainViewModel : WindowViewModel
    {
        #region Fields

        /// <summary>
        /// Open collections in the order they were opened, so Last() is the most recently opened
        /// one. Each collection is removed when it closes, so Last() never returns a closed one.
        /// </summary>
        private static readonly List<MeasurementCollectionViewModel> _measurementCollections = new List<MeasurementCollectionViewModel>();
        private static readonly List<ChartCollectionViewModel> _chartCollections = new List<ChartCollectionViewModel>();
        private static readonly List<SpectrumCollectionViewModel> _spectrumCollections = new List<SpectrumCollectionViewModel>();
        /// <summary>
        /// The collection that holds the shared TransducersMeasurement. It follows the measurement
        /// when the measurement is added to another collection.
        /// </summary>
        private static MeasurementCollectionViewModel _transducersMeasurementCollection;
        private static ChartCollectionViewModel _transducersPressureChartCollection;
        private static ChartCollectionViewModel _transducersTemperatureChartCollection;
        private RelayCommand _optionsCommand, _aboutCommand, _openCommand, _hardwareCommand, _pressureSourcesCommand, _calOptionsCommand, _calibrateCommand, _showCalibrationCommand, _leakTestCommand, _trappedPressureCommand, _rezeroCommand, _autoZeroCommand;

        #endregion

        #region Constructors

        public MainViewModel()
        {
            Name = "Ixbelio DAQ";
            Ungrouped = new DeviceGroupViewModel("Ungrouped");
            Groups = new ObservableCollection<DeviceGroupViewModel> { Ungrouped };
            Devices = new DevicesViewModel();
            // Singleton points to the most recently constructed instance.
            Singleton = this;
        }

        #endregion

        #region Commands

        public ICommand OptionsCommand => _optionsCommand ?? (_optionsCommand = new RelayCommand(x => WindowController.Show(new OptionsViewModel())));

        public ICommand AboutCommand => _aboutCommand ?? (_aboutCommand = new RelayCommand(x => WindowController.Show(new AboutViewModel())));

        public ICommand PressureSourcesCommand => _pressureSourcesCommand ?? (_pressureSourcesCommand = new RelayCommand(x => WindowController.Show(new PressureSourcesSetupViewModel())));

        public ICommand CalOptionsCommand => _calOptionsCommand ?? (_calOptionsCommand = new RelayCommand(x => WindowController.Show(new CalOptionsViewModel())));

        /// <summary>
        /// Sets up a calibration of the listed devices
        /// </summary>
        public ICommand CalibrateCommand => _calibrateCommand ?? (_calibrateCommand = new RelayCommand(x => WindowController.Show(new MultiCalibrationSetupViewModel(ListedDevices()), false)));

        /// <summary>
        /// Shows the calibration coefficients of the listed devices
        /// </summary>
        public ICommand ShowCalibrationCommand => _showCalibrationCommand ?? (_showCalibrationCommand = new RelayCommand(async x =>
        {
            var vm = new ViewModel.MultiShowCalibrationViewModel();
            await vm.InitializeAsync(ListedDevices());
            WindowController.Show(vm, false);
        }));

        /// <summary>
        /// The listed devices; a DAQ only once its sensors are loaded, by opening it in Measurements
        /// </summary>
        private List<CommDevice> ListedDevices() => Groups.SelectMany(g => g.Collection).Select(d => d.Device).Where(d => !(d is Daq daq) || daq.Sensors != null).ToList();

        /// <summary>
        /// Leak tests of the listed scanners
        /// </summary>
        public ICommand LeakTestCommand => _leakTestCommand ?? (_leakTestCommand = new RelayCommand(x => WindowController.Show(new MultiLeakTestViewModel(ListedDevices().OfType<Scanner>().ToList()), false), x => ListedDevices().OfType<Scanner>().Any()));

        /// <summary>
        /// Trapped-pressure tests of the listed scanners with solenoids, a window each
        /// </summary>
        public ICommand TrappedPressureCommand => _trappedPressureCommand ?? (_trappedPressureCommand = new RelayCommand(x =>
        {
            // Scanners without HasSolenoidPurge are skipped. If there are none, no window opens.
            foreach (var scanner in ListedDevices().OfType<Scanner>().Where(s => s.HasSolenoidPurge))
                new TrappedPressureView(new TrappedPressureViewModel(scanner)).Show();
        }));

        /// <summary>
        /// Rezeroes the present modules, transducers and enabled DAQ channels of the listed devices
        /// </summary>
        public ICommand RezeroCommand => _rezeroCommand ?? (_rezeroCommand = new RelayCommand(x => WindowController.Show(new ViewModel.RezeroViewModel(ListedDevices().SelectMany(d => d is Scanner s ? s.Modules.Where(m => m.IsPresent).Cast<CalDevice>()
            : d is Transducer t ? new CalDevice[] { t.Sensor } : ((Daq)d).Sensors?.Where(n => n.IsEnabled).Cast<CalDevice>() ?? new CalDevice[0]).ToList(), PressureUnit.Psi))));

        /// <summary>
        /// Auto-zeroes the listed differential devices
        /// </summary>
        public ICommand AutoZeroCommand => _autoZeroCommand ?? (_autoZeroCommand = new RelayCommand(x => WindowController.Show(new AutoZeroViewModel(ListedDevices()))));

        /// <summary>
        /// Opens the hardware control of the listed devices
        /// </summary>
        public ICommand HardwareCommand => _hardwareCommand ?? (_hardwareCommand = new RelayCommand(async x =>
        {
            // Unlike ListedDevices, this takes every device in the groups, including DAQs whose
            // sensors are not loaded. Devices are added one at a time, and the window is shown
            // only after all of them are in.
            var hw = new DevicesHWViewModel(true);
            foreach (var device in Groups.SelectMany(g => g.Collection))
                await hw.DevicesHW.AddDevice(device);
            WindowController.Show(hw, false);
        }));

        /// <summary>
        /// Opens a found device (the parameter) in the Measurements window: Activating, then Active, or Error if it did not answer
        /// </summary>
        public ICommand OpenCommand => _openCommand ?? (_openCommand = new RelayCommand(x => NotifyTaskCompletion.Create(OpenAsync((DeviceViewModel)x))));

        private static async Task OpenAsync(DeviceViewModel device)
        {
            // Activating is shown while AddMeasurement waits for the device to answer. A false
            // result (timeout, IO or device error) becomes Error.
            device.Status = DeviceStatus.Activating;
            device.Status = await AddMeasurement(device) ? DeviceStatus.Active : DeviceStatus.Error;
        }

        #endregion

        #region Groups

        public static MainViewModel Singleton { get; private set; }

        /// <summary>
        /// Gets the device groups, Ungrouped first
        /// </summary>
        public ObservableCollection<DeviceGroupViewModel> Groups { get; private set; }

        /// <summary>
        /// Gets the group of the devices that are in no other group
        /// </summary>
        public DeviceGroupViewModel Ungrouped { get; private set; }

        /// <summary>
        /// Gets the device list, which searches for the devices of the groups
        /// </summary>
        public DevicesViewModel Devices { get; private set; }

        /// <summary>
        /// Creates a group named "Group n" and adds it to Groups
        /// </summary>
        /// <param name="updateMenus">Rebuild the devices' move-to-group menus</param>
        public DeviceGroupViewModel CreateGroup(bool updateMenus)
        {
            // Takes the smallest free number. With "Group 1" and "Group 3" present, the new group
            // is "Group 2".
            int n = 1;
            while (Groups.Any(g => g.Name == "Group " + n))
                n++;
            var group = new DeviceGroupViewModel("Group " + n);
            Groups.Add(group);
            if (updateMenus)
                UpdateMenus();
            return group;
        }

        public void RemoveGroup(DeviceGroupViewModel group)
        {
            // The menus are rebuilt so that no move-to menu still offers the removed group.
            Groups.Remove(group);
            UpdateMenus();
        }

        /// <summary>
        /// Gets the saved group of a device, by its address, or Ungrouped
        /// </summary>
        public DeviceGroupViewModel GroupOf(CommDevice device)
        {
            // Only the named groups are searched. If an address is saved in several groups, the
            // first of them in Groups wins.
            return Groups.FirstOrDefault(g => g != Ungrouped && g.Addresses.Contains(device.CommDisplayName)) ?? Ungrouped;
        }

        private void UpdateMenus()
        {
            foreach (var device in Groups.SelectMany(g => g.Collection))
                device.CreateMoveToMenus();
        }

        #endregion

        #region Thumbnails

        public static BitmapImage ScannerThumbnail => Thumbnail();
        public static BitmapImage KDaqThumbnail => Thumbnail();
        public static BitmapImage KipsThumbnail => Thumbnail();
        public static BitmapImage TransducerThumbnail => Thumbnail();

        // no device pictures exist: a blank placeholder
        private static BitmapImage Thumbnail()
        {
            // Every access creates a new BitmapImage; nothing is cached.
            return new BitmapImage(new Uri("pack://application:,,,/Resources/Blank.png"));
        }

        #endregion

        #region Measurements

        /// <summary>
        /// Gets the measurement that holds all transducers
        /// </summary>
        public static TransducersMeasurementViewModel TransducersMeasurement { get; private set; }

        public static void AddMeasurementCollection(MeasurementCollectionViewModel collection)
        {
            _measurementCollections.Add(collection);
            // Clearing TransducersMeasurement when its collection closes makes the next transducer
            // opened create a new one.
            collection.Closed += (s, e) =>
            {
                _measurementCollections.Remove(collection);
                if (collection == _transducersMeasurementCollection)
                    TransducersMeasurement = null;
            };
        }

        public static void MoveTransducersMeasurementCollection(MeasurementCollectionViewModel collection)
        {
            // Called when the transducers measurement is added to a collection, so transducers
            // keep going to the collection that holds it.
            _transducersMeasurementCollection = collection;
        }

        /// <summary>
        /// Shows the device, in the units of the collection, in the last opened measurements window (a new one if none is open)
        /// </summary>
        public static Task<bool> AddMeasurement(DeviceViewModel deviceUT)
        {
            // Constructing a MeasurementsViewModel creates a MeasurementCollectionViewModel, which
            // registers itself here. That guarantees Last() below has a collection.
            if (_measurementCollections.Count == 0)
                WindowController.Show(new MeasurementsViewModel(true), false);
            // All transducers share one measurement. The first transducer opened creates it in the
            // last opened collection.
            if (deviceUT is TransducerViewModel && TransducersMeasurement == null)
            {
                _transducersMeasurementCollection = _measurementCollections.Last();
                TransducersMeasurement = _transducersMeasurementCollection.CreateTransducersMeasurement();
                TransducersMeasurement.Closed += (s, e) => TransducersMeasurement = null;
            }
            // Transducers go to the collection holding the shared measurement, which may not be
            // the last opened one.
            var collection = deviceUT is TransducerViewModel ? _transducersMeasurementCollection : _measurementCollections.Last();
            // The device takes the current units of the collection it joins.
            return collection.AddDevice(deviceUT, collection.PressureUnit, collection.TemperatureUnit);
        }

        #endregion

        #region Charts

        public static DevicesChartViewModel TransducersPressureChart { get; private set; }

        public static DevicesChartViewModel TransducersTemperatureChart { get; private set; }

        public static void AddChartCollection(ChartCollectionViewModel collection)
        {
            _chartCollections.Add(collection);
            // Closing the collection that holds a transducers chart clears that chart, so a new
            // one is created for the next transducer.
            collection.Closed += (s, e) =>
            {
                _chartCollections.Remove(collection);
                if (collection == _transducersPressureChartCollection)
                    TransducersPressureChart = null;
                if (collection == _transducersTemperatureChartCollection)
                    TransducersTemperatureChart = null;
            };
        }

        public static void MoveTransducersChartCollection(ChartCollectionViewModel collection, bool isTemperature)
        {
            if (isTemperature)
                _transducersTemperatureChartCollection = collection;
            else
                _transducersPressureChartCollection = collection;
        }

        /// <summary>
        /// Plots the device's data in the unit: transducers in the common transducers chart, other
        /// devices in a new chart of the last opened charts window (a new one if none is open)
        /// </summary>
        public static DeviceDataViewModel PlotDevice(DeviceViewModel deviceUT, int timeRange, Unit unit)
        {
            // Last() below needs at least one registered collection.
            if (_chartCollections.Count == 0)
                WindowController.Show(new ChartsViewModel(true), false);
            var collection = _chartCollections.Last();
            if (deviceUT is TransducerViewModel)
            {
                // Pressure and temperature transducers get separate shared charts, chosen by the
                // unit's dimension.
                bool isTemperature = unit.Dimension == Dimension.Temperature;
                if ((isTemperature ? TransducersTemperatureChart : TransducersPressureChart) == null)
                {
                    var chart = collection.CreateTransducersChart(unit, timeRange);
                    // Later transducers of this dimension go to this collection, even after other
                    // chart windows open.
                    MoveTransducersChartCollection(collection, isTemperature);
                    if (isTemperature)
                        TransducersTemperatureChart = chart;
                    else
                        TransducersPressureChart = chart;
                    // The charts are compared by reference, so closing a chart that was already
                    // replaced clears nothing.
                    chart.Closed += (s, e) =>
                    {
                        if (chart == TransducersTemperatureChart) TransducersTemperatureChart = null;
                        if (chart == TransducersPressureChart) TransducersPressureChart = null;
                    };
                }
                // If the chart already existed, its recorded collection is used rather than the
                // last opened one.
                collection = isTemperature ? _transducersTemperatureChartCollection : _transducersPressureChartCollection;
            }
            var data = collection.AddDevice(deviceUT, timeRange, unit);
            // Set only after the device is in the chart.
            data.DevicesChart.Initialized = true;
            return data;
        }

        #endregion

        #region Spectrums

        /// <summary>
        /// Gets the spectrum that holds all transducers (transducer spectrums are not supported: null)
        /// </summary>
        public static DevicesSpectrumViewModel TransducersSpectrum { get; private set; }

        public static void AddSpectrumCollection(SpectrumCollectionViewModel collection)
        {
            _spectrumCollections.Add(collection);
            // Spectrums keep no transducers bookkeeping; closing only unregisters the collection.
            collection.Closed += (s, e) => _spectrumCollections.Remove(collection);
        }

        /// <summary>
        /// Nothing to record: SpectrumCollectionViewModel.CreateTransducersSpectrum does not create one
        /// </summary>
        public static void MoveTransducersSpectrumCollection(SpectrumCollectionViewModel collection)
        {
        }

        /// <summary>
        /// Shows the device's spectrum in the last opened spectrums window (a new one if none is open)
        /// </summary>
        public static DeviceFftViewModel PlotDeviceFft(DeviceViewModel deviceUT)
        {
            if (_spectrumCollections.Count == 0)
                WindowController.Show(new SpectrumsViewModel(true), false);
            // Last() is non-empty only if showing a SpectrumsViewModel registered a collection
            // through AddSpectrumCollection.
            return _spectrumCollections.Last().AddDevice(deviceUT);
        }

        #endregion
    }
}
