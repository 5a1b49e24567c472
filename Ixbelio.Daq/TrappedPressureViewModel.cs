/*
 * Drives a trapped-pressure leak test across every sensor of a scanner's present modules, then
 * writes the results to reports. The constructor builds one TrappedPressureData per sensor and
 * picks defaults from the first sensor's full scale. GoCommand runs Test, which applies the test
 * pressure, switches solenoids, vents, then samples all channels once a second for TestTime
 * seconds. Each sample goes to its data item through GetCurrentPressure. _pSource holds the
 * connected controller for a run and is shared by Test, SetPressureAsync, VentPressureAsync and
 * Dispose; only Test assigns it, and only for non-manual sources. CreateReport writes the
 * collected data and clears each item's Dirty flag.
 */
using Ixbelio.CommAsync;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Measurement;
using Ixbelio.WpfControls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Ixbelio.Daq
{
    public class TrappedPressureViewModel : BaseViewModel, IDisposable
    {
        /// <summary>
        /// Settling hold time passed, with _tolerance, to the automatic pressure control view when
        /// a non-manual source applies the test pressure.
        /// </summary>
        private static readonly TimeSpan _holdTime = TimeSpan.FromSeconds(15.0);
        /// <summary>
        /// Set once in the constructor (0.01 psi when full scale is in bar, otherwise 0.001 bar);
        /// used only by SetPressureAsync for non-manual sources.
        /// </summary>
        private Pressure _tolerance;
        private int _testTime = UserOptions.LeakDefaultTime;
        /// <summary>
        /// Seconds remaining in the sampling countdown, or null when no countdown runs;
        /// GetCurrentPressure reads Counter.Value, so it must be non-null whenever that method is
        /// called.
        /// </summary>
        private int? _counter;
        private bool _running;
        private bool _hasData;
        private double? _testPressureValue;
        private PressureUnit _unit;
        /// <summary>
        /// Index into PressureTypeChars: 0 is absolute ('A'), 1 is gauge ('G'); Type2Index yields
        /// -1 for other types.
        /// </summary>
        private int _pressureTypeInd;
        private RelayCommand _goCommand;
        private RelayCommand _sourcesCommand;
        private RelayCommand _reportCommand;
        private PressureSource _pSource;
        /// <summary>
        /// When true, the waiting loops in SetPressureAsync stop polling and abort the control
        /// view.
        /// </summary>
        private bool _stop;

        public TrappedPressureViewModel(Scanner scanner)
        {
            this.Scanner = scanner;
            this.Datas = new List<TrappedPressureData>();
            this.Sources = PressureSourcesInfo.GetPressureSourcesInfo(true, true);
            // First throws if no module is present; the first sensor's full scale seeds the
            // default test pressure, the display unit and the pressure type.
            Pressure fullscale = this.Scanner.Modules.First(m => m.IsPresent).Sensors[0].FullScale;
            this.TestPressureValue = fullscale.Value;

            // Any full-scale unit other than bar falls back to psi for display.
            if (fullscale.Unit.Equals(PressureUnit.Bar))
            {
                this.Unit = PressureUnit.Bar;
                this._tolerance = new Pressure(0.01, PressureUnit.Psi, PressureType.Vacuum);
            }
            else
            {
                this.Unit = PressureUnit.Psi;
                this._tolerance = new Pressure(0.001, PressureUnit.Bar, PressureType.Vacuum);
            }

            // A vacuum full scale maps to the gauge index, so the selector shows 'G'.
            this.InitPresureTypes(fullscale.Type);

            // Data items follow module order, then sensor order, and cover only modules reporting
            // IsPresent.
            foreach (ScannerModule module in this.Scanner.Modules)
            {
                if (module.IsPresent)
                {
                    foreach (ScannerSensor sensor in module.Sensors)
                        this.Datas.Add(new TrappedPressureData(sensor));
                }
            }
        }

        public Scanner Scanner { get; private set; }

        public int? Counter
        {
            get
            {
                return this._counter;
            }
            set
            {
                this._counter = value;
                this.NotifyPropertyChanged("Counter");
            }
        }

        public PressureSourceInfo Source { get; set; }

        public IEnumerable<PressureSourceInfo> Sources { get; private set; }

        /// <summary>
        /// Opens the setup dialog modally, then reloads the source list and raises a change notice
        /// so bound lists show the edits.
        /// </summary>
        private void SetupSources()
        {
            WindowController.Show(new PressureSourcesSetupViewModel(), true);
            this.Sources = PressureSourcesInfo.GetPressureSourcesInfo(true, true);
            this.NotifyPropertyChanged("Sources");
        }

        public List<TrappedPressureData> Datas { get; private set; }

        public bool Running
        {
            get
            {
                return this._running;
            }
            set
            {
                this._running = value;
                this.NotifyPropertyChanged("Running");
            }
        }

        public bool HasData
        {
            get
            {
                return this._hasData;
            }
            set
            {
                this._hasData = value;
                this.NotifyPropertyChanged("HasData");
            }
        }

        public double? TestPressureValue
        {
            get
            {
                return this._testPressureValue;
            }
            set
            {
                this._testPressureValue = value;
                this.NotifyPropertyChanged("TestPressureValue");
            }
        }

        public PressureUnit Unit
        {
            get
            {
                return this._unit;
            }
            set
            {
                if (this._unit == value)
                    return;

                this._unit = value;
                this.NotifyPropertyChanged("Unit");
            }
        }

        public List<char> PressureTypeChars { get; private set; }

        public int PressureTypeInd
        {
            get
            {
                return this._pressureTypeInd;
            }
            set
            {
                if (this._pressureTypeInd == value)
                    return;

                this._pressureTypeInd = value;
                this.NotifyPropertyChanged("PressureTypeInd");
            }
        }

        public int TestTime
        {
            get
            {
                return this._testTime;
            }
            set
            {
                if (this._testTime == value)
                    return;

                this._testTime = value;
                this.NotifyPropertyChanged("TestTime");
            }
        }

        /// <summary>
        /// True if any data item has unreported changes; CreateReport resets every item.
        /// </summary>
        public bool Dirty
        {
            get
            {
                foreach (TrappedPressureData data in this.Datas)
                {
                    if (data.Dirty)
                        return true;
                }

                return false;
            }
        }

        public ICommand GoCommand
        {
            get
            {
                // Built once on first access. It can run only with a source chosen, no test
                // running, a test pressure above zero and a positive TestTime; a null or 0.0
                // pressure disables it.
                if (this._goCommand == null)
                    this._goCommand = new RelayCommand(async x => await this.Test(), x =>
                    {
                        if (this.Source == null || this.Running)
                            return false;

                        double? pressureValue = this.TestPressureValue;

                        if (!pressureValue.HasValue || !(pressureValue.GetValueOrDefault() > 0.0) || this.TestTime <= 0)
                            return false;

                        return true;
                    });

                return this._goCommand;
            }
        }

        public ICommand SourcesCommand
        {
            get
            {
                if (this._sourcesCommand == null)
                    this._sourcesCommand = new RelayCommand(x => this.SetupSources(), x => !this.Running);

                return this._sourcesCommand;
            }
        }

        public ICommand ReportCommand
        {
            get
            {
                if (this._reportCommand == null)
                    this._reportCommand = new RelayCommand(x => this.CreateReport(), x => !this.Running && this.HasData);

                return this._reportCommand;
            }
        }

        public void CreateReport()
        {
            // ModuleBook writes one report per module, grouping data by the sensor's module; other
            // settings make a single call that chooses the scanner layout.
            if (UserOptions.LeakReportBy == ScannerReportBy.ModuleBook)
            {
                foreach (IGrouping<ScannerModule, TrappedPressureData> moduleGroup in this.Datas.GroupBy(d => d.Sensor.ScannerModule))
                    this.CreateLeakReportByModule(moduleGroup);
            }
            else
                this.CreateLeakReportByScanner(this.Datas);

            // Cleared only after every report call returns, so an exception while writing leaves
            // the items dirty.
            foreach (TrappedPressureData data in this.Datas)
                data.Dirty = false;
        }

        /// <summary>
        /// Runs one full test; Running is set first so the commands' CanExecute checks block a
        /// second start or a source change meanwhile.
        /// </summary>
        private async Task Test()
        {
            this.Running = true;

            // A manual source needs no connection. For other sources a null result means
            // GetPressureSource has already shown the error, so the run just ends.
            if (this.Source.Interface != InterfaceType.Manual)
            {
                this._pSource = await GetPressureSource();

                if (this._pSource == null)
                {
                    this.Running = false;
                    return;
                }
            }

            // Any index other than 0 or 1, such as -1, gives SealedGauge.
            PressureType type = Index2Type(this.PressureTypeInd);
            // TestPressureValue.Value relies on GoCommand's guard having required a value; the
            // same Pressure instance is assigned to every data item.
            var testPressure = new Pressure(TestPressureValue.Value, Unit, type);
            foreach (TrappedPressureData data in this.Datas)
            {
                if (this.Source.Interface != InterfaceType.Manual)
                    data.PSource = this._pSource.Info;

                data.Pressure = testPressure;
            }

            // The first solenoid dialog runs before the try block; if it is not completed, the
            // source is disposed and the run ends without applying pressure.
            SolenoidModeViewModel solenoidVM = new SolenoidModeViewModel(this.Scanner, OperationMode.SolenoidCal);
            WindowController.Show(solenoidVM, true);
            if (!solenoidVM.IsDone)
            {
                if (this._pSource != null)
                    this._pSource.Dispose();

                this.Running = false;
                return;
            }

            try
            {
                // Order inside the try: reach the test pressure, move the solenoids to the
                // IntensifierB purge position, vent, then confirm the vacuum block position before
                // sampling.
                await this.SetPressureAsync(testPressure);

                // The progress handler is empty, so solenoid status updates are received but not
                // used.
                var progress = new Progress<SolenoidStatus>();
                progress.ProgressChanged += this.Progress_ProgressChanged;
                var solenoidMod = new SolenoidModer(this.Scanner.ScannerComm, progress);
                await solenoidMod.SetSolenoids(SolenoidPurgePosition.IntensifierB);

                await this.VentPressureAsync();

                solenoidVM = new SolenoidModeViewModel(this.Scanner, BlockPosition.Vacuum);
                WindowController.Show(solenoidVM, true);

                if (!solenoidVM.IsDone)
                {
                    if (this._pSource != null)
                        this._pSource.Dispose();

                    this.Running = false;
                    return;
                }

                // Example with TestTime 60: one reading at elapsed 0, one after each one-second
                // delay at elapsed 1 to 60, then another at elapsed 60, giving 62 readings. Each
                // interval is the delay plus the read time.
                this.Counter = this.TestTime;
                await GetCurrentPressure();
                while (Counter > 0)
                {
                    await Task.Delay(1000);
                    this.Counter = this.Counter.GetValueOrDefault() - 1;
                    await GetCurrentPressure();
                }

                await GetCurrentPressure();
                // Reset only after the last GetCurrentPressure, which needs Counter.Value to
                // compute elapsed time.
                this.Counter = null;

                await Task.Delay(100);
                // Two solenoid dialogs are shown in turn. If either is not completed, the source
                // is disposed and Running is cleared, but execution continues, so HasData is still
                // set.
                solenoidVM = new SolenoidModeViewModel(this.Scanner, OperationMode.SolenoidCal);
                WindowController.Show(solenoidVM, true);
                if (!solenoidVM.IsDone)
                {
                    if (this._pSource != null)
                        this._pSource.Dispose();

                    this.Running = false;
                }

                solenoidVM = new SolenoidModeViewModel(this.Scanner, OperationMode.SolenoidCal);
                WindowController.Show(solenoidVM, true);
                if (!solenoidVM.IsDone)
                {
                    if (this._pSource != null)
                        this._pSource.Dispose();

                    this.Running = false;
                }

                this.HasData = true;
            }
            catch (Exception ex)
            {
                WindowController.Show(new MessageViewModel(
                    string.Format("Error communicating with the devices:{0}{0}\t{1}", Environment.NewLine, ex.Message), "Error", MessageButtons.OK, MessageIcon.Error, false), true);
            }

            // Reached by every path that does not return early, so the connection is released
            // after both success and failure.
            if (this._pSource != null)
                this._pSource.Dispose();

            this.Running = false;
            // Forces commands to re-evaluate CanExecute now that Running is false.
            WindowController.RefreshCommandStatus();
        }

        private void Progress_ProgressChanged(object sender, SolenoidStatus e)
        {
        }

        /// <summary>
        /// Reads all channels in one call and indexes the array by each item's Channel. The elapsed
        /// time passed is TestTime minus Counter, e.g. 60 - 45 = 15 seconds.
        /// </summary>
        private async Task GetCurrentPressure()
        {
            double[] readings = await this.Scanner.ScannerComm.ReadPressureAllChannels(this.Scanner.NumChannels.Value);
            foreach (TrappedPressureData data in this.Datas)
            {
                double actualValue = readings[data.Channel];
                // Infinite tolerance means no limit unless LeakFlagFailed is set. Then the limit
                // is a fraction of the test pressure value, e.g. 0.02 × 100 = 2.0 in the test
                // unit.
                double failTolerance = double.PositiveInfinity;

                if (UserOptions.LeakFlagFailed)
                {
                    failTolerance = UserOptions.LeakTrappedFailTolerance * TestPressureValue.Value;
                }

                data.SetValue(actualValue, TestTime - Counter.Value, failTolerance);
            }
        }

        /// <summary>
        /// Shows a non-modal control view and polls every 50 ms until it reports AtPressure. The
        /// automatic path builds the view from _pSource, _tolerance and _holdTime and must Start
        /// it. The using blocks dispose the view on exit.
        /// </summary>
        private async Task SetPressureAsync(Pressure pressure)
        {
            if (Source.Interface == InterfaceType.Manual)
            { 
                using (var controlVM = new ManualPressureControlViewModel(pressure))
                {
                    WindowController.Show(controlVM, false);
                    while (!controlVM.AtPressure && !_stop)
                        await Task.Delay(50);
                    if (_stop)
                    {
                        controlVM.Abort();
                        await Task.Delay(50);
                    }
                }
            }
            else
            {
                using (var controlVM = await AutoPressureControlViewModel.Create(this._pSource, pressure, this._tolerance, _holdTime))
                {
                    WindowController.Show(controlVM, false);
                    controlVM.Start();
                    while (!controlVM.AtPressure && !_stop)
                    {
                        await Task.Delay(50);
                    }
                    if (_stop)
                    {
                        controlVM.Abort();
                        await Task.Delay(50);
                        // On abort an automatic source is also vented, so no pressure stays
                        // applied.
                        await this._pSource.Vent();
                    }
                }

            }
        }

        /// <summary>
        /// For a manual source a modal message asks the user to vent, and the method returns once
        /// it is dismissed; otherwise the controller is told to vent.
        /// </summary>
        private async Task VentPressureAsync()
        {
            if (Source.Interface == InterfaceType.Manual)
                WindowController.Show(new MessageViewModel("Please vent the pressure", "Vent", MessageButtons.OK, MessageIcon.None, false), true);
            else
                await this._pSource.Vent();
        }

        /// <summary>
        /// Creates the source and does one test read to prove the link. On failure it shows a
        /// message, disposes any created source and returns null.
        /// </summary>
        public async Task<PressureSource> GetPressureSource()
        {
            PressureSource pSource = null;
            PressureSource pressureSource;
            try
            {
                pSource = await PressureSource.CreatePressureSource(this.Source);
                await pSource.ReadPressure();
                pressureSource = pSource;
            }
            catch (SocketException ex)
            {
                // A refused connection to an MS903x controller opens a reconnect dialog instead,
                // and that dialog's Source is returned.
                if (ex.SocketErrorCode == SocketError.ConnectionRefused && this.Source.Language == PressureSourceLanguage.MS903x)
                {
                    var reconnectVM = new Reconnect903xViewModel(this.Source);
                    WindowController.Show(reconnectVM, true);
                    return reconnectVM.Source;
                }

                WindowController.Show(new MessageViewModel(
                    string.Format("Error communicating with the pressure controller:{0}{0}\t{1}", Environment.NewLine, ex.Message), "Error", MessageButtons.OK, MessageIcon.Error, false), true);
                if (pSource != null)
                    pSource.Dispose();
                pressureSource = null;
            }
            catch (TimeoutException)
            {
                // Timeouts carry no useful message text, so a fixed explanation is shown.
                WindowController.Show(new MessageViewModel(
                    string.Format("Error communicating with the pressure controller:{0}{0}\tNo response from controller.", Environment.NewLine), "Error", MessageButtons.OK, MessageIcon.Error, false), true);
                if (pSource != null)
                    pSource.Dispose();
                pressureSource = null;
            }
            catch (Exception ex)
            {
                WindowController.Show(new MessageViewModel(
                    string.Format("Error communicating with the pressure controller:{0}{0}\t{1}", Environment.NewLine, ex.Message), "Error", MessageButtons.OK, MessageIcon.Error, false), true);
                if (pSource != null)
                    pSource.Dispose();
                pressureSource = null;
            }

            return pressureSource;
        }

        /// <summary>
        /// Exceptions from disposing the source are swallowed so disposing the view model cannot
        /// throw.
        /// </summary>
        public void Dispose()
        {
            if (this._pSource != null)
            {
                try
                {
                    this._pSource.Dispose();
                }
                catch
                {}
            }
        }

        private void InitPresureTypes(PressureType initialType)
        {
            // List order must match Index2Type and Type2Index: 'A' at 0, 'G' at 1.
            this.PressureTypeChars = new List<char>() { 'A', 'G' };
            this.PressureTypeInd = this.Type2Index(initialType);
        }

        private PressureType Index2Type(int index)
        {
            switch (index)
            {
                case 0:
                    return PressureType.Absolute;
                case 1:
                    return PressureType.Gauge;
                default:
                    return PressureType.SealedGauge;
            }
        }

        private int Type2Index(PressureType type)
        {
            switch (type)
            {
                case PressureType.Absolute:
                    return 0;
                case PressureType.Gauge:
                // Vacuum shares the gauge index; any other type returns -1, which Index2Type turns
                // back into SealedGauge.
                case PressureType.Vacuum:
                    return 1;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Uses the configured default directory when enabled, otherwise one resolved from the
        /// prefix. The timestamp is taken once per call, so each module's report gets its own time.
        /// </summary>
        private void CreateLeakReportByModule(IEnumerable<TrappedPressureData> data)
        {
            DateTime now = DateTime.Now;
            string leakTrappedPrefix = UserOptions.LeakTrappedPrefix;
            string reportDir = UserOptions.LeakTrappedSetDefaultDir
                ? UserOptions.LeakTrappedDefaultDir
                : MultiLeakTestViewModel.GetDir(leakTrappedPrefix, null);
            ScannerTrappedPressureReport.CreateModuleReport(data, reportDir, leakTrappedPrefix, now);
        }

        private void CreateLeakReportByScanner(IEnumerable<TrappedPressureData> data)
        {
            DateTime now = DateTime.Now;
            string leakTrappedPrefix = UserOptions.LeakTrappedPrefix;
            string reportDir = UserOptions.LeakTrappedSetDefaultDir
                ? UserOptions.LeakTrappedDefaultDir
                : MultiLeakTestViewModel.GetDir(leakTrappedPrefix, null);
            // ScannerSheet writes one scanner sheet; any other setting reaching here writes the
            // scanner report laid out by module.
            if (UserOptions.LeakReportBy == ScannerReportBy.ScannerSheet)
                ScannerTrappedPressureReport.CreateScannerReport(data, reportDir, leakTrappedPrefix, now);
            else
                ScannerTrappedPressureReport.CreateScannerByModuleReport(data, reportDir, leakTrappedPrefix, now);
        }
    }
}
