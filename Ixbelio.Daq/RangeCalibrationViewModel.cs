/*
 * Runs a pressure-range calibration for a set of transducers, scanners and DAQs. Creation puts
 * each device into program mode and groups the devices into DeviceCalibrationViewModel instances.
 * PreCal steps the pressure source through Pressures and records readings before calibration. Cal
 * calibrates slope and offset, then records readings after calibration at each point. A shared
 * _stop flag, set by Cancel, is checked between steps and inside the pressure waits so a run ends
 * early; coefficients are reverted if a slope calibration had begun. Closing returns the devices
 * to normal mode and vents the source, disposing it unless a calibration is still active.
 */
using Ixbelio.CommAsync;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Measurement;
using Ixbelio.WpfControls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Ixbelio.Daq
{
    public class RangeCalibrationViewModel : ClosableViewModel
    {
        /// <summary>
        /// Hold time handed to the automatic pressure controller; the manual path never uses it.
        /// </summary>
        private static readonly TimeSpan _holdTime = TimeSpan.FromSeconds(15);

        private PressureSource _source;
        private IList<CalTreeViewModel> _deviceCals;
        /// <summary>
        /// Tolerance for automatic pressure control, picked in the constructor from the unit of the
        /// first target pressure.
        /// </summary>
        private Pressure _tolerance;
        /// <summary>
        /// Set just before each slope calibration; Cancel reverts coefficients only when this is
        /// true.
        /// </summary>
        private bool _coefsChanged;
        private DeviceCalibrationViewModel _deviceCal;
        private bool _calActive;
        private bool _calMid;
        private bool _calDone;
        /// <summary>
        /// Never reset once Cancel sets it, so any later PreCal, Cal or pressure wait returns at
        /// its first check.
        /// </summary>
        private bool _stop;
        private RelayCommand _calAllCommand;
        private RelayCommand _calCheckedCommand;
        private RelayCommand _calNoneCommand;
        private RelayCommand _cancelCommand;

        /// <summary>
        /// A constructor cannot await, so this factory runs InitializeAsync first; DeviceCals is
        /// filled and devices are in program mode only after it returns.
        /// </summary>
        public static async Task<RangeCalibrationViewModel> Create(Pressure range, IList<CalTreeViewModel> deviceCals, 
            PressureSource source, IList<Pressure> pressures)
        {
            var vm = new RangeCalibrationViewModel(range, deviceCals, source, pressures);
            await vm.InitializeAsync();
            return vm;
        }

        private RangeCalibrationViewModel(Pressure range, IList<CalTreeViewModel> deviceCals, 
            PressureSource source, IList<Pressure> pressures)
        {
            Name = "Calibration";
            _deviceCals = deviceCals;
            _source = source;
            this.Pressures = pressures;
            this.Range = range;

            // Pressures must hold at least one entry. Its first unit picks the tolerance: psi
            // gives 0.01 psi, bar gives 0.001 bar, and any other unit throws before any device is
            // touched.
            if (this.Pressures[0].Unit.Equals(PressureUnit.Psi))
            {
                _tolerance = new Pressure(0.01, PressureUnit.Psi);
            }
            else if (this.Pressures[0].Unit.Equals(PressureUnit.Bar))
            {
                _tolerance = new Pressure(0.001, PressureUnit.Bar);
            }
            else
            {
                throw new NotSupportedException("Unsupported pressure unit");
            }

            // DeviceCals must exist before CalMid or CalDone are set, since their setters loop
            // over it. CalDone = false is a no-op here because the field already starts false.
            this.DeviceCals = new List<DeviceCalibrationViewModel>();
            this.CalActive = false;
            this.CalDone = false;
        }
        private async Task InitializeAsync()
        {
            // set comm to program mode
            // Setup for tranducers
            var transducerCals = _deviceCals.OfType<TransducerCalTreeViewModel>();
            // All transducers share one combined DeviceCalibrationViewModel, while scanners and
            // DAQs below get one each per physical device.
            if (transducerCals.Count() > 0)
            {
                foreach (var calVM in transducerCals)
                {
                    await calVM.Transducer.TransducerComm.SetProgramMode();
                }
                var devVM = (await DeviceCalibrationViewModel.Create(typeof(Transducer), transducerCals, Pressures, _source.Info, true));
                // After-calibration readings stay hidden until Cal turns them on.
                devVM.ShowAfter = false;
                devVM.ShowGain = true;
                this.DeviceCals.Add(devVM);
            }

            // setup for scanners
            var scannerGroups = _deviceCals.OfType<ScannerSensorCalTreeViewModel>().GroupBy(s => s.ScannerModule.Scanner);
            // Grouping by the owning scanner sends SetProgramMode once per scanner rather than
            // once per sensor.
            foreach (var scannerGroup in scannerGroups)
            {
                await scannerGroup.Key.ScannerComm.SetProgramMode();
                var devVM = (await DeviceCalibrationViewModel.Create(typeof(Scanner), scannerGroup, Pressures, _source.Info, true));
                devVM.ShowAfter = false;
                devVM.ShowGain = true;
                this.DeviceCals.Add(devVM);
            }

            // setup for DAQ
            var daqGroups = _deviceCals.OfType<DaqSensorCalTreeViewModel>().GroupBy(s => s.Daq);
            foreach (var daqGroup in daqGroups)
            {
                await daqGroup.Key.Comm.SetProgramMode();
                var devVM = (await DeviceCalibrationViewModel.Create(typeof(Daq), daqGroup, Pressures, _source.Info, true));
                devVM.ShowAfter = false;
                devVM.ShowGain = true;
                this.DeviceCals.Add(devVM);
            }

            // Selects the first device for display; DeviceCal stays null when no tree item matched
            // a known type.
            if (this.DeviceCals.Count > 0)
            {
                this.DeviceCal = this.DeviceCals.First();
            }
        }

        public event EventHandler CalFinished;

        #region Events
        /// <summary>
        /// Nulling _source after Dispose makes the later null guards skip venting. CalFinished is
        /// raised before the active and mid flags are cleared.
        /// </summary>
        private void OnCalFinished()
        {
            if (_source != null)
            {
                _source.Dispose();
                _source = null;
            }
            if (this.CalFinished != null)
            {
                this.CalFinished(this, EventArgs.Empty);
            }
            this.CalActive = false;
            this.CalMid = false;
        }
        #endregion

        public List<DeviceCalibrationViewModel> DeviceCals { get; private set; }

        public DeviceCalibrationViewModel DeviceCal
        {
            get { return _deviceCal; }
            set
            {
                _deviceCal = value;
                NotifyPropertyChanged("DeviceCal");
            }
        }

        public IList<Pressure> Pressures { get; private set; }

        public Pressure Range { get; private set; }

        public bool CalActive
        {
            get { return _calActive; }
            set
            {
                _calActive = value;
                NotifyPropertyChanged("CalActive");
            }
        }

        /// <summary>
        /// Has no equality guard, so every set notifies and pushes the value to every device view
        /// model.
        /// </summary>
        public bool CalMid
        {
            get { return _calMid; }
            set
            {
                _calMid = value;
                NotifyPropertyChanged("CalMid");
                foreach (var devCal in this.DeviceCals)
                {
                    devCal.CalMid = value;
                }
            }
        }

        /// <summary>
        /// Unlike CalMid, an unchanged value returns early, so device view models are updated only
        /// on a real change.
        /// </summary>
        public bool CalDone
        {
            get { return _calDone; }
            set
            {
                if (_calDone == value)
                {
                    return;
                }
                _calDone = value;
                NotifyPropertyChanged("CalDone");
                foreach (var devCal in this.DeviceCals)
                {
                    devCal.CalDone = value;
                }
            }
        }

        public bool Cancelled { get; private set; }

        /// <summary>
        /// For each pressure in order, sets the source, then reads every device, passing index i so
        /// readings are stored per point; three pressures give three set-and-read rounds. If
        /// stopped, it returns without venting and leaves CalActive true.
        /// </summary>
        public async Task PreCal()
        {
            this.CalActive = true;
            this.CalMid = false;
            this.CalDone = false;

            for (int i = 0; i < this.Pressures.Count; i++)
            {
                if (_stop) return;
                await this.SetPressureAsync(this.Pressures[i]);
                foreach(var devCal in this.DeviceCals)
                {
                    await devCal.ReadPressureBeforeAsync(this.Pressures[i], i);
                }
            }

            //Vent 
            if (_source != null)
                await _source.Vent();
            this.CalActive = false;
            // CalMid true marks the before-readings as taken and ready for Cal.
            this.CalMid = true;
        }

        /// <summary>
        /// Marks every chosen device as passing and showing after-readings. It calibrates slope one
        /// device at a time, then offset at Pressures[0], then takes after-readings at every point.
        /// </summary>
        private async Task Cal(IEnumerable<DeviceCalibrationViewModel> cals)
        {
            List<DeviceCalibrationViewModel> goodCals = new List<DeviceCalibrationViewModel>();

            this.CalMid = false;
            this.CalActive = true;

            foreach (var devCal in cals)
            {
                devCal.ShowAfter = true;
                devCal.Pass = true;
            }

            // Calibrate Channel Coeffiecients by Device
            foreach (var devCal in cals)
            {
                if (_stop) return;
                _coefsChanged = true;
                await devCal.CalibrateSlopeAsync();

                // A device moves on to offset and after-readings only if at least one of its data
                // entries has no fatal error; devices with only fatal errors are skipped.
                if (devCal.Datas.Where(d => !d.FatalError).Count() > 0)
                {
                    goodCals.Add(devCal);
                }
            }

            if (_stop) return;

            if (goodCals.Count > 0)
            {
                // Set pressure to first point before offset calibration
                await this.SetPressureAsync(this.Pressures[0]);
                foreach (var devCal in goodCals)
                {
                    await devCal.CalibrateOffsetAsync();
                    // Index 0 is read here because the loop below starts at 1.
                    await devCal.ReadPressureAfterAsync(this.Pressures[0], 0);
                }

                // check all other pressures
                for (int i = 1; i < this.Pressures.Count; i++)
                {
                    if (_stop) return;
                    await this.SetPressureAsync(this.Pressures[i]);
                    foreach (var devCal in goodCals)
                    {
                        await devCal.ReadPressureAfterAsync(this.Pressures[i], i);
                    }
                }
            }
            // OnCalFinished below disposes and clears the source, so a source serves only one Cal
            // run.
            await _source.Vent();
            
            this.CalActive = false;
            this.CalDone = true;
            this.OnCalFinished();
        }

        #region Commands
        public ICommand CalAllCommand
        {
            get
            {
                if (_calAllCommand == null)
                {
                    _calAllCommand = new RelayCommand(async x => await Cal(this.DeviceCals));
                }
                return _calAllCommand;
            }
        }

        public ICommand CalCheckedCommand
        {
            get
            {
                if (_calCheckedCommand == null)
                {
                    // The second delegate enables the command only while at least one device has
                    // DoCal checked.
                    _calCheckedCommand = new RelayCommand(async x => await Cal(this.DeviceCals.Where(d => d.DoCal)),
                        x => this.DeviceCals.Where(d => d.DoCal).Count() > 0);
                }
                return _calCheckedCommand;
            }
        }
        public ICommand CalNoneCommand
        {
            get
            {
                if (_calNoneCommand == null)
                {
                    // Finishes without calibrating: the source is disposed and CalFinished raised
                    // with coefficients untouched.
                    _calNoneCommand = new RelayCommand(x => OnCalFinished());
                }
                return _calNoneCommand;
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new RelayCommand(async x => await Cancel());
                }
                return _cancelCommand;
            }
        }

        #endregion 

        /// <summary>
        /// With a manual source, shows a window for the operator and polls every 50 ms until
        /// AtPressure or stop. Otherwise it builds an automatic controller with _tolerance and
        /// _holdTime, starts it and polls the same way. On stop the controller is aborted, given
        /// one more 50 ms, and on the automatic path the source is vented.
        /// </summary>
        private async Task SetPressureAsync(Pressure pressure)
        {
            PressureControlViewModel controlVM;

            if (_source.Info.Interface == InterfaceType.Manual)
            {
                controlVM = new ManualPressureControlViewModel(pressure);
                try
                {
                    WindowController.Show(controlVM, false);

                    // Task.Delay yields between checks, so Cancel can run and set _stop while this
                    // loop waits.
                    while (!controlVM.AtPressure && !_stop)
                    {
                        await Task.Delay(50);
                    }

                    if (_stop)
                    {
                        controlVM.Abort();
                        await Task.Delay(50);
                    }
                }
                finally
                {
                    controlVM?.Dispose();
                }
            }
            else
            {
                controlVM = await AutoPressureControlViewModel.Create(_source, pressure, _tolerance, _holdTime);
                try
                {
                    WindowController.Show(controlVM, false);

                    (controlVM as AutoPressureControlViewModel).Start();
                    while (!controlVM.AtPressure && !_stop)
                    {
                        await Task.Delay(50);
                    }

                    // Cancel may already have disposed the source through OnCalFinished while this
                    // loop was waiting, so ObjectDisposedException from the abort or vent is
                    // ignored.
                    try
                    {
                        if (_stop)
                        {
                            controlVM.Abort();
                            await Task.Delay(50);
                            if (_source != null)
                                await _source.Vent();
                        }
                    }
                    catch (ObjectDisposedException) { }
                    // The automatic controller view is closed explicitly before disposal; the
                    // manual path only disposes.
                    controlVM.CloseViewCommand.Execute(null);
                }
                finally
                {
                    controlVM?.Dispose();
                }
            }
        }

        /// <summary>
        /// Restores each device's coefficients, then clears CalDone so the devices no longer show a
        /// finished calibration.
        /// </summary>
        private async Task RevertAsync()
        {
            foreach (var devCal in this.DeviceCals)
            {
                await devCal.RevertAsync();
            }
            this.CalDone = false;
        }

        /// <summary>
        /// As an async void override, base.OnClosed runs only after every device reset has been
        /// awaited. Each device gets its own try, so one failure does not stop the rest.
        /// </summary>
        protected override async void OnClosed()
        {
            Exception error = null;
            try
            {
                // return programmable transducers to normal mode
                var transducers = _deviceCals.OfType<TransducerCalTreeViewModel>().Select(t => t.Transducer);
                foreach (var transducer in transducers)
                {
                    try
                    {
                        await transducer.TransducerComm.RepeatAsync(() => transducer.TransducerComm.SetNormalMode());
                    }
                    catch (Exception e) { error = e; }
                }

                // return scanners to normal mode
                var scanners = _deviceCals.OfType<ScannerSensorCalTreeViewModel>().GroupBy(s => s.ScannerModule.Scanner);
                foreach (var scannerGroup in scanners)
                {
                    try
                    {
                        await scannerGroup.Key.ScannerComm.RepeatAsync(() => scannerGroup.Key.ScannerComm.SetNormalMode());
                    }
                    catch (Exception e) { error = e; }
                }

                // return DAQs to normal mode
                var daqs = _deviceCals.OfType<DaqSensorCalTreeViewModel>().GroupBy(s => s.Daq);
                foreach (var daqGroup in daqs)
                {
                    try
                    {
                        await daqGroup.Key.Comm.RepeatAsync(() => daqGroup.Key.Comm.SetNormalMode());
                    }
                    catch (Exception e) { error = e; }
                }

                if (_source != null)
                    await _source.Vent();
                // a calibration still running goes on using the source
                if (_source != null && !this.CalActive)
                {
                    _source.Dispose();
                    _source = null;
                }
            }
            catch (Exception e) { error = e; }

            // Only the last error caught is shown; earlier ones are overwritten.
            if (error != null)
                WindowController.Show(new MessageViewModel(error.Message, "Error", MessageButtons.OK, MessageIcon.Error));

            base.OnClosed();
        }

        /// <summary>
        /// _stop is set first so running loops leave at their next check. Coefficients are reverted
        /// only if a slope calibration had begun. The source is vented, then OnCalFinished disposes
        /// it and raises CalFinished.
        /// </summary>
        private async Task Cancel()
        {
            _stop = true;
            this.Cancelled = true;

            if (_coefsChanged)
            {
                await this.RevertAsync();
            }
            if (_source != null)
                await _source.Vent();
            this.OnCalFinished();
        }

    }
}
