/*
 * Drives a zero (offset) recalibration of pressure devices. The constructor sorts scanner modules,
 * transducers and DAQ sensors into absolute, differential and voltage check trees; GoCommand runs
 * PreZero on the absolute tree in offset mode or on the differential tree otherwise. PreZero gets
 * a reference pressure, builds one DeviceCalibrationViewModel for all transducers, one per scanner
 * and one per DAQ, and reads the before values. The user then zeros all or only the checked
 * calibrations through Zero, or skips, and Continue writes reports and closes. CalStarted,
 * CalActive, CalMid and CalDone track that sequence, and closing reverts any offsets already
 * written.
 */
namespace Ixbelio.Daq.ViewModel
{
    using DevicesAsync;
    using Measurement;
    using Microsoft.Win32;
    using NLog;
    using Framework;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using WpfControls;

    public class RezeroViewModel : OkCancelViewModel
    {

        /// <summary>
        /// Check trees the user picks devices from: absolute pressure, gauge or differential
        /// pressure, and voltage; each gets a node for a device type only when that type has
        /// members.
        /// </summary>
        private CheckedTreeViewModel _absDevices;
        private CheckedTreeViewModel _diffDevices;
        private CheckedTreeViewModel _vDevices;

        /// <summary>
        /// Reference every calibration is read against: the barometer reading in offset mode, or 0
        /// differential in Unit otherwise; set by GetZeroP.
        /// </summary>
        private Pressure _zeroPressure;
        /// <summary>
        /// Step flags for the view: CalStarted once PreZero has built calibrations, CalActive while
        /// device reads or writes run, CalMid between the before readings and zeroing, CalDone
        /// after the after readings.
        /// </summary>
        private bool _calActive;
        private bool _calMid;
        private bool _calDone;
        private bool _calStarted;
        /// <summary>
        /// Starts in offset mode, so GoCommand uses the absolute tree and asks for a barometer
        /// reading.
        /// </summary>
        private bool _isOffset = true;
        private DeviceCalibrationViewModel _deviceCal;
        private RelayCommand _goCommand;
        private RelayCommand _calAllCommand;
        private RelayCommand _calCheckedCommand;
        private RelayCommand _calNoneCommand;
        /// <summary>
        /// Source picked in the barometer dialog, or null when the reference is a fixed zero;
        /// passed to every DeviceCalibrationViewModel.Create.
        /// </summary>
        private PressureSourceInfo _pSource;
        /// <summary>
        /// Set in Zero before the first offset is written, so Cancel knows to revert even if
        /// zeroing stopped midway.
        /// </summary>
        private bool _coefsChanged;
        /// <summary>
        /// Set only by Cancel; Zero checks it after its offset loop and then skips the after
        /// readings.
        /// </summary>
        private bool _stop;

        /// <summary>
        /// Builds only the device trees; DeviceCals starts empty and is filled by PreZero.
        /// </summary>
        public RezeroViewModel(IList<CalDevice> devices, PressureUnit unit)
        {
            Name = "Rezero";
            Unit = unit;

            _absDevices = new CheckedTreeViewModel();
            _diffDevices = new CheckedTreeViewModel();
            _vDevices = new CheckedTreeViewModel();

            DeviceCals = new ObservableCollection<DeviceCalibrationViewModel>();

            var scanners = devices.OfType<ScannerModule>();


            // Modules that are not present count as absolute, because IsDifferential returns false
            // for them.
            var absScanners = scanners.Where(m => !IsDifferential(m));
            var diffScanners = scanners.Where(m => IsDifferential(m));

            // These queries are deferred, so Count re-runs the filter; an empty group adds no
            // node, and RecursiveExpand(1) opens a new node one level.
            if (absScanners.Count() > 0)
            {
                var vm = new DeviceTypeTreeViewModel(typeof(Scanner), absScanners);
                _absDevices.Items.Add(vm);
                vm.RecursiveExpand(1);
            }

            if (diffScanners.Count() > 0)
            {
                var vm = new DeviceTypeTreeViewModel(typeof(Scanner), diffScanners);
                _diffDevices.Items.Add(vm);
                vm.RecursiveExpand(1);
            }

            // Transducers

            var transducers = devices.OfType<TransducerSensor>().Select(s => s.Transducer);


            // Transducers are reached through their TransducerSensor entries and sorted by their
            // sensor's full-scale type.
            var absTransducers = transducers.Where(t => !IsDifferential(t));
            var diffTransducers = transducers.Where(t => IsDifferential(t));

            if (absTransducers.Count() > 0)
            {
                var vm = new DeviceTypeTreeViewModel(typeof(Transducer), absTransducers);
                _absDevices.Items.Add(vm);
                vm.RecursiveExpand(1);
            }

            if (diffTransducers.Count() > 0)
            {
                var vm = new DeviceTypeTreeViewModel(typeof(Transducer), diffTransducers);
                _diffDevices.Items.Add(vm);
                vm.RecursiveExpand(1);
            }

            // Daqs

            var daqs = devices.OfType<DaqSensor>();

            // Only Pressure-class DAQ sensors are split into absolute and differential;
            // Voltage-class ones go to the third tree, and sensors of any other class appear in
            // none.
            var absDaqs = daqs.Where(s => s.Class == SensorClass.Pressure && !IsDifferential(s));
            var diffDaqs = daqs.Where(s => s.Class == SensorClass.Pressure && IsDifferential(s));
            var vDaqs = daqs.Where(s => s.Class == SensorClass.Voltage);

            if (absDaqs.Count() > 0)
            {
                var vm = new DeviceTypeTreeViewModel(typeof(Daq), absDaqs);
                _absDevices.Items.Add(vm);
                vm.RecursiveExpand(1);
            }

            if (diffDaqs.Count() > 0)
            {
                var vm = new DeviceTypeTreeViewModel(typeof(Daq), diffDaqs);
                _diffDevices.Items.Add(vm);
                vm.RecursiveExpand(1);
            }

            if (vDaqs.Count() > 0)
            {
                var vm = new DeviceTypeTreeViewModel(typeof(Daq), vDaqs);
                _vDevices.Items.Add(vm);
                vm.RecursiveExpand(1);
            }
        }


        /// <summary>
        /// Top-level nodes of each tree, at most one per device type.
        /// </summary>
        public IEnumerable<DeviceTypeTreeViewModel> AbsDevices
        {
            get
            {
                return _absDevices.Items.Cast<DeviceTypeTreeViewModel>();
            }
        }

        public IEnumerable<DeviceTypeTreeViewModel> DiffDevices
        {
            get
            {
                return _diffDevices.Items.Cast<DeviceTypeTreeViewModel>();
            }
        }

        public IEnumerable<DeviceTypeTreeViewModel> VDevices
        {
            get
            {
                return _vDevices.Items.Cast<DeviceTypeTreeViewModel>();
            }
        }

        public bool CalActive
        {
            get
            {
                return _calActive;
            }

            set
            {
                _calActive = value;
                NotifyPropertyChanged("CalActive");
            }
        }

        public bool CalMid
        {
            get
            {
                return _calMid;
            }

            set
            {
                _calMid = value;
                NotifyPropertyChanged("CalMid");
            }
        }
        
        public bool CalDone
        {
            get
            {
                return _calDone;
            }

            set
            {
                // The equality check skips redundant work; a real change is pushed to every
                // calibration, so RevertAsync setting false also clears each one's flag.
                if (_calDone == value) return;

                _calDone = value;
                NotifyPropertyChanged("CalDone");

                foreach (var dc in DeviceCals)
                {
                    dc.CalDone = value;
                }
            }
        }

        public bool CalStarted
        {
            get
            {
                return _calStarted;
            }

            set
            {
                if (_calStarted == value) return;

                _calStarted = value;
                NotifyPropertyChanged("CalStarted");
            }
        }

        public bool IsOffset
        {
            get
            {
                return _isOffset;
            }

            set
            {
                // NoOffset, IsAutoZero and NoAutoZero are all computed from IsOffset and the fixed
                // trees, so this setter is where their change is announced.
                _isOffset = value;
                NotifyPropertyChanged("IsOffset");
                NotifyPropertyChanged("NoAutoZero");
                NotifyPropertyChanged("NoOffset");
                NotifyPropertyChanged("IsAutoZero");
            }
        }

        /// <summary>
        /// Offset mode chosen while the absolute tree is empty, leaving nothing to zero against the
        /// barometer.
        /// </summary>
        public bool NoOffset
        {
            get
            {
                return IsOffset && AbsDevices.Count() == 0;
            }
        }

        /// <summary>
        /// Differential mode with at least one gauge or differential device to zero against 0.
        /// </summary>
        public bool IsAutoZero
        {
            get
            {
                return !IsOffset && DiffDevices.Count() > 0;
            }
        }

        public bool NoAutoZero
        {
            get
            {
                // Differential mode while the differential tree is empty.
                return !IsOffset && DiffDevices.Count() == 0;
            }
        }

        public PressureUnit Unit { get; private set; }

        public ObservableCollection<DeviceCalibrationViewModel> DeviceCals { get; private set; }

        /// <summary>
        /// Calibration currently shown; PreZero selects the first one it builds.
        /// </summary>
        public DeviceCalibrationViewModel DeviceCal
        {
            get
            {
                return _deviceCal;
            }

            set
            {
                _deviceCal = value;
                NotifyPropertyChanged("DeviceCal");
            }
        }


        public ICommand GoCommand
        {
            get
            {
                if (_goCommand == null)
                    _goCommand = new RelayCommand(async (x) =>
                    {
                        // The voltage tree is never passed here; only the absolute or the
                        // differential tree is zeroed.
                        await PreZero(IsOffset ? _absDevices : _diffDevices);
                    });
                return _goCommand;
            }
        }

        /// <summary>
        /// Writes the reports before closing; CalNoneCommand uses this to finish without zeroing.
        /// </summary>
        protected override void Continue()
        {
            CreateReport();
            CloseViewCommand.Execute(null);
        }

        /// <summary>
        /// Sets _zeroPressure and _pSource for the run and returns false only when the barometer
        /// dialog is cancelled.
        /// </summary>
        private async Task<bool> GetZeroP()
        {
            if (IsOffset)
            {
                var readBaro = new ReadBarometerViewModel();
                // The dialog is shown without blocking, so its result is polled every 100 ms;
                // awaiting Task.Delay keeps the UI thread responsive meanwhile.
                WindowController.Show(readBaro, false);



                while (!readBaro.OK && !readBaro.Cancelled)
                    await Task.Delay(100);

                if (readBaro.OK)
                {
                    _pSource = readBaro.Source;
                    _zeroPressure = readBaro.BaroPressure;

                    return true;
                }

                return false;
            }

            // Differential mode needs no reading: the reference is 0 in Unit, typed Differential,
            // with no source.
            _pSource = null;

            _zeroPressure = new Pressure(0d, Unit, PressureType.Differential);
            return true;
        }

        private async Task PreZero(CheckedTreeViewModel devices)
        {
            // AddRange copies the checked items into a list before the reference prompt, so items
            // checked while the dialog is open are not included.
            var checkedDeviceCals = new List<CalTreeViewModel>();
            checkedDeviceCals.AddRange(devices.GetCheckedItems<TransducerCalTreeViewModel>());
            checkedDeviceCals.AddRange(devices.GetCheckedItems<ScannerSensorCalTreeViewModel>());
            checkedDeviceCals.AddRange(devices.GetCheckedItems<DaqSensorCalTreeViewModel>());

            // Cancelling the barometer dialog returns before DeviceCals or any flag changes.
            if (!await GetZeroP())
                return;

            var transducerCals = checkedDeviceCals.OfType<TransducerCalTreeViewModel>();

            // All checked transducers share one calibration view model; each is put into program
            // mode through RepeatAsync first.
            if (transducerCals.Count() > 0)
            {
                foreach (var transducerCal in transducerCals)
                {
                    await transducerCal.Transducer.Comm.RepeatAsync(() =>
                    {
                        return transducerCal.Transducer.Comm.SetProgramMode();
                    });
                }

                // A one-element reference list gives a single calibration point, and ShowGain is
                // off because only the offset is changed.
                var vm = await DeviceCalibrationViewModel.Create(typeof(Transducer), transducerCals, new List<Pressure>() { _zeroPressure }, _pSource, false);

                vm.ShowAfter = true;
                vm.ShowGain = false;

                DeviceCals.Add(vm);
            }

            // Scanner sensors are grouped by the scanner owning their module, so each scanner
            // enters program mode once and gets one view model: three checked sensors on scanner A
            // and one on scanner B give two view models.
            var scannerGroups = checkedDeviceCals.OfType<ScannerSensorCalTreeViewModel>().GroupBy(s => s.ScannerModule.Scanner);

            foreach (var scannerGroup in scannerGroups)
            {
                await scannerGroup.Key.Comm.RepeatAsync(() =>
                {
                    return scannerGroup.Key.Comm.SetProgramMode();
                });
                var vm = await DeviceCalibrationViewModel.Create(typeof(Scanner), scannerGroup, new List<Pressure>() { _zeroPressure }, _pSource, false);

                vm.ShowAfter = true;
                vm.ShowGain = false;

                DeviceCals.Add(vm);
            }

            // DAQ sensors are grouped by their Daq the same way.
            var daqGroups = checkedDeviceCals.OfType<DaqSensorCalTreeViewModel>().GroupBy(s => s.Daq);

            foreach (var daqGroup in daqGroups)
            {
                await daqGroup.Key.Comm.RepeatAsync(() =>
                {
                    return daqGroup.Key.Comm.SetProgramMode();
                });
                var vm = await DeviceCalibrationViewModel.Create(typeof(Daq), daqGroup, new List<Pressure>() { _zeroPressure }, _pSource, false);

                vm.ShowAfter = true;
                vm.ShowGain = false;

                DeviceCals.Add(vm);
            }

            
            if (DeviceCals.Count > 0)
            {
                DeviceCal = DeviceCals.First();
            }

            // Flags are set before the readings so the view shows the run as active; CalMid turns
            // true only after every before reading has finished.
            CalStarted = true;
            CalActive = true;
            CalMid = false;
            CalDone = false;

            // Before readings run one view model at a time, all against the same reference at
            // index 0.
            foreach (var dc in DeviceCals)
            {
                await dc.ReadPressureBeforeAsync(_zeroPressure, 0);
            }

            CalActive = false;
            CalMid = true;
        }

        /// <summary>
        /// Writes offsets for the given calibrations and reads their after values; if Cancel
        /// interrupts, CalActive stays true and CalDone stays false.
        /// </summary>
        private async Task Zero(IEnumerable<DeviceCalibrationViewModel> cals)
        {
            CalMid = false;
            CalActive = true;

            // cals may be a deferred Where over DeviceCals, so each loop here re-evaluates DoCal,
            // and a calibration unchecked during an await drops out of the later loops.
            foreach (var cal in cals)
            {
                cal.ShowAfter = true;
            }

            foreach (var cal in cals)
            {
                // Marked before the write, so an offset that fails or is interrupted partway is
                // still reverted when the window closes.
                _coefsChanged = true;

                await cal.CalibrateOffsetAsync();
                // KeepGain follows each offset change, so the gain stays as it was.
                cal.KeepGain();
            }

            // A Cancel during the offset loop stops the run here, before any after reading;
            // Cancel's revert undoes the offsets already written.
            if (_stop) return;

            foreach (var cal in cals)
            {
                await cal.ReadPressureAfterAsync(_zeroPressure, 0);
            }

            CalActive = false;
            CalDone = true;
        }

        public ICommand CalAllCommand
        {
            get
            {
                if (_calAllCommand == null)
                    _calAllCommand = new RelayCommand(async (x) =>
                    {
                        await Zero(DeviceCals);
                    });
                return _calAllCommand;
            }
        }

        public ICommand CalCheckedCommand
        {
            get
            {
                if (_calCheckedCommand == null)
                    _calCheckedCommand = new RelayCommand(async (x) =>
                    {
                        await Zero(DeviceCals.Where(d => d.DoCal));
                    },
                    (x) => DeviceCals.Where(d => d.DoCal).Count() > 0);
                return _calCheckedCommand;
            }
        }

        public ICommand CalNoneCommand
        {
            get
            {
                if (_calNoneCommand == null)
                    _calNoneCommand = new RelayCommand((x) =>
                    {
                        // Finishes without zeroing: no offset is written before the reports are
                        // made.
                        Continue();
                    });
                return _calNoneCommand;
            }
        }
        
        /// <summary>
        /// Adds the gap between reference and reading to the previous offset: baro 14.70, reading
        /// 14.65 and old offset 0.02 give 0.07. Expects OffsetBefore to hold a value.
        /// </summary>
        private double CalculateOffset(CalibrationData data, double baroPressure, double zero)
        {
            return baroPressure - zero + data.OffsetBefore.Value.Value;
        }

        /// <summary>
        /// Asks for a target location and writes reports laid out by UserOptions; nothing is
        /// written unless the dialog returns true.
        /// </summary>
        private void CreateReport()
        {
            var dlg = WindowController.CreateFileDialog(FileDialogType.Save);
            dlg.Title = "Zero calibration report location";

            // A missing default directory is created; if that fails, a message is shown and the
            // dialog starts in My Documents instead.
            if (UserOptions.ZeroSetDefaultDir)
            {
                if (!Directory.Exists(UserOptions.ZeroDefaultDir))
                {
                    try
                    {
                        Directory.CreateDirectory(UserOptions.ZeroDefaultDir);
                        dlg.InitialDirectory = UserOptions.ZeroDefaultDir;
                    }
                    catch (Exception ex)
                    {
                        WindowController.Show(new MessageViewModel(string.Format("Invalid default directory.{0}{1}", Environment.NewLine, ex.Message)));
                        dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    }
                }
                else
                {
                    dlg.InitialDirectory = UserOptions.ZeroDefaultDir;
                }
            }

            var result = WindowController.ShowFolderDialog(dlg);

            if (result == true)
            {

                // ModuleBook groups scanner sensor calibrations by their parent module and writes
                // one report per module.
                if (UserOptions.ScannerCalReportBy == ScannerReportBy.ModuleBook)
                {
                    var moduleCals = DeviceCals.SelectMany(dc => dc.DeviceCals).OfType<ScannerSensorCalTreeViewModel>()
                        .GroupBy(sc => sc.Parent as ModuleCalTreeViewModel);

                    foreach (var moduleCal in moduleCals)
                    {
                        ScannerCalReport.CreateModuleReport(moduleCal.Key, dlg.FileName, UserOptions.ZeroPrefix);
                    }
                }

                else
                {
                    // Otherwise each grandparent scanner node is taken once and the nodes are
                    // grouped by Scanner, giving one report per scanner, laid out per module or as
                    // one sheet.
                    var scannerCals = DeviceCals.SelectMany(dc => dc.DeviceCals).OfType<ScannerSensorCalTreeViewModel>()
                        .GroupBy(sc => sc.Parent.Parent as ScannerCalTreeViewModel).Select(scg => scg.Key).GroupBy(x => x.Scanner);

                    foreach (var scannerCal in scannerCals)
                    {
                        if (UserOptions.ScannerCalReportBy == ScannerReportBy.ModuleSheet)
                        {
                            ScannerCalReport.CreateScannerByModuleReport(scannerCal, dlg.FileName, UserOptions.ZeroPrefix);
                        }
                        else
                        {
                            ScannerCalReport.CreateScannerReport(scannerCal, dlg.FileName, UserOptions.ZeroPrefix);
                        }
                    }
                }

                // SensorBook writes one report per DAQ sensor; otherwise parent DAQ nodes are
                // grouped by Daq and written as one sheet per sensor or one sheet per DAQ.
                if (UserOptions.DaqCalReportBy == DaqReportBy.SensorBook)
                {
                    var sensorCals = DeviceCals.SelectMany(dc => dc.DeviceCals).OfType<DaqSensorCalTreeViewModel>();

                    foreach (var sensorCal in sensorCals)
                    {
                        DaqSensorCalReport.CreateSensorReport(sensorCal, dlg.FileName, UserOptions.ZeroPrefix);
                    }
                }
                else
                {
                    var daqCals = DeviceCals.SelectMany(dc => dc.DeviceCals).OfType<DaqSensorCalTreeViewModel>().GroupBy(sc => sc.Parent as DaqCalTreeViewModel).Select(scg => scg.Key).GroupBy(x => x.Daq);

                    foreach (var daqCal in daqCals)
                    {
                        if (UserOptions.DaqCalReportBy == DaqReportBy.SensorSheet)
                        {
                            DaqSensorCalReport.CreateDaqReport(daqCal, dlg.FileName, UserOptions.ZeroPrefix);
                        }
                        else
                        {
                            DaqCalReport.CreateDaqReport(daqCal, dlg.FileName, UserOptions.ZeroPrefix);
                        }
                    }
                }

                // Each PreZero run adds at most one transducer view model; SingleOrDefault throws
                // if DeviceCals holds more than one.
                var transducerCalViewModel = DeviceCals.Where(dc => dc.T == typeof(Transducer)).SingleOrDefault();
                if (transducerCalViewModel != null)
                {
                    foreach (var cal in transducerCalViewModel.DeviceCals)
                    {
                        TransducerCalReport.CreateReport((TransducerCalTreeViewModel)cal, dlg.FileName, UserOptions.ZeroPrefix);
                    }
                }
            }
        }

        /// <summary>
        /// Reverts each calibration in turn, then clears CalDone here and on every calibration.
        /// </summary>
        public async Task RevertAsync()
        {
            foreach (var deviceCal in DeviceCals)
            {
                await deviceCal.RevertAsync();
            }

            CalDone = false;
        }

        /// <summary>
        /// A present module is judged by its first sensor alone, so it needs at least one sensor;
        /// Gauge and Differential full scales both count as differential.
        /// </summary>
        private bool IsDifferential(ScannerModule module)
        {
            if (module.IsPresent)
            {
                var sensor = module.Sensors.First();

                return sensor.FullScale.Type == PressureType.Gauge || sensor.FullScale.Type == PressureType.Differential;
            }

            return false;
        }

        private bool IsDifferential(Transducer transducer)
        {
            return transducer.Sensor.FullScale.Type == PressureType.Gauge || transducer.Sensor.FullScale.Type == PressureType.Differential;
        }

        /// <summary>
        /// DAQ sensors are judged by their own PressureType instead of a full-scale value.
        /// </summary>
        private bool IsDifferential(DaqSensor daqSensor)
        {
            return daqSensor.PressureType == PressureType.Gauge || daqSensor.PressureType == PressureType.Differential;
        }

        public bool Cancelled { get; private set; }

        /// <summary>
        /// Stops Zero after its offset loop and reverts only when an offset was written, so
        /// cancelling before zeroing leaves every device unchanged.
        /// </summary>
        private async Task Cancel()
        {
            _stop = true;
            Cancelled = true;
            if (_coefsChanged)
                await RevertAsync();
        }

        /// <summary>
        /// async void so it can await the revert; base.Close runs only after every calibration has
        /// been reverted.
        /// </summary>
        protected override async void Close()
        {
            await Cancel();
            base.Close();
        }
    }
}
