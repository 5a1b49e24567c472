/*
 * Backs a leak-rate test screen. It builds a checkable tree of scanners, modules, sensors or
 * pneumatic lines, and holds the pressure source, test pressure, unit, pressure type and duration
 * the user picks. GoCommand runs each checked test in turn against one pressure source. For each
 * test it sets the source's pressure type and the scanner's solenoid mode, shows a per-channel
 * test window and polls it until done, then records the leak rate and a pass/fail flag and vents.
 * RunLeakTest and StopAsync share the Running and _stopped flags. A stop takes effect between
 * tests, after StopAsync has ended the channel currently under test.
 */
using Ixbelio.Framework;
using Ixbelio.Measurement;
using Ixbelio.Utilities;
using Ixbelio.WpfControls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Ixbelio.Daq
{
    public class LeakRateTestViewModel : BaseViewModel
    {
        /// <summary>
        /// Starts from the user-option default; GoCommand stays disabled while this is zero or
        /// negative.
        /// </summary>
        private int _testTime = UserOptions.LeakDefaultTime;
        /// <summary>
        /// Window of the channel test in progress, kept so StopAsync can stop it; replaced for each
        /// test.
        /// </summary>
        private TestLeakChannelViewModel _testChannel;

        /// <summary>
        /// Builds one scanner node per distinct scanner, holding that scanner's modules. The given
        /// pressure seeds the name, unit, test value and pressure type.
        /// </summary>
        public LeakRateTestViewModel(Pressure pressure, IList<ScannerModule> modules)
        {
            Sources = PressureSourcesInfo.GetPressureSourcesInfo(true, true);
            Pressure = pressure;
            Name = Pressure.ToString();
            // GroupBy keeps scanners in the order their first module appears in the list, so two
            // scanners yield two top items in that order.
            var scanners = from ScannerModule m in modules
                group m by m.Scanner;
            _topItems = new CheckedTreeViewModel();
            foreach (var gr in scanners) {
                var scanner = gr.Key;
                var modsList = gr.ToList();
                _topItems.Items.Add(new ScannerLeakTreeViewModel(scanner, modsList));
            }
            Unit = (PressureUnit)Pressure.Unit;
            TestPressureValue = Pressure.Value;
            InitPresureTypes(Pressure.Type);
        }

        /// <summary>
        /// Builds line nodes without a pressure, so TestPressureValue is null and Go stays disabled
        /// until the user enters one. The scanners list must be non-empty, and its first scanner
        /// needs a present module with a sensor, or First throws.
        /// </summary>
        public LeakRateTestViewModel(LeakTestLine line, IList<Scanner> scanners)
        {
            Sources = PressureSourcesInfo.GetPressureSourcesInfo(true, true);
            Pressure = null;
            Name = string.Format(EnumHelper.GetEnumDescription(line));
            _topItems = new CheckedTreeViewModel();
            // Cal lines are grouped by full scale; every other line gets one node per scanner.
            if (line == LeakTestLine.Cal) {
                AddCalLines(scanners);
            }
            else {
                foreach (Scanner scanner in scanners) {
                    _topItems.Items.Add(new ScannerLineLeakTreeViewModel(scanner, line, null));
                }
            }
            TestPressureValue = null;
            Unit = scanners.First().PressureUnit;
            // The initial pressure type comes from the full-scale type of the first sensor of the
            // first present module.
            InitPresureTypes(scanners.First().Modules.Where(m => m.IsPresent).First().Sensors.First().FullScale.Type);
        }

        /// <summary>
        /// True as soon as any scanner, line or cal-group node at the top level reports unsaved
        /// changes; nodes of other types are not consulted.
        /// </summary>
        public bool Dirty
        {
            get
            {
                foreach (ScannerLeakTreeViewModel s in Scanners) {
                    if (s.Dirty) return true;
                }
                foreach (ScannerLineLeakTreeViewModel s in Lines) {
                    if (s.Dirty) return true;
                }
                foreach (CalLinesTreeViewModel s in CalLines) {
                    if (s.Dirty) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Groups scanners by the lowest first-sensor full scale of their relevant present modules.
        /// A scanner with a single cal line is keyed once as Cal over all present modules.
        /// Otherwise modules 0–1 form CalA and modules 2 and up form CalB, each added only if it
        /// has a present module. For example, if modules 0 and 2 are present, CalA is keyed by
        /// module 0's full scale and CalB by module 2's. Entries whose keys compare equal share one
        /// CalLinesTreeViewModel node.
        /// </summary>
        private void AddCalLines(IList<Scanner> scanners)
        {
            Dictionary<Pressure, List<Tuple<Scanner, LeakTestLine>>> scannerByFS = new Dictionary<Pressure, List<Tuple<Scanner, LeakTestLine>>>();
            foreach (Scanner scanner in scanners) {
                if (scanner.HasSingleCalLine) {
                    var fs = scanner.Modules.Where(m => m.IsPresent).Select(m => m.Sensors.First().FullScale).Min();
                    if (!scannerByFS.ContainsKey(fs)) {
                        scannerByFS.Add(fs, new List<Tuple<Scanner, LeakTestLine>>());
                    }
                    scannerByFS[fs].Add(new Tuple<Scanner, LeakTestLine>(scanner, LeakTestLine.Cal));
                }
                else {
                    var mods = scanner.Modules.Where(m => m.IsPresent && m.ModuleNumber <= 1);
                    if (mods.Count() > 0) {
                        var fs = mods.Select(m => m.Sensors.First().FullScale).Min();
                        if (!scannerByFS.ContainsKey(fs)) {
                            scannerByFS.Add(fs, new List<Tuple<Scanner, LeakTestLine>>());
                        }
                        scannerByFS[fs].Add(new Tuple<Scanner, LeakTestLine>(scanner, LeakTestLine.CalA));
                    }
                    mods = scanner.Modules.Where(m => m.IsPresent && m.ModuleNumber >= 2);
                    if (mods.Count() > 0) {
                        var fs = mods.Select(m => m.Sensors.First().FullScale).Min();
                        if (!scannerByFS.ContainsKey(fs)) {
                            scannerByFS.Add(fs, new List<Tuple<Scanner, LeakTestLine>>());
                        }
                        scannerByFS[fs].Add(new Tuple<Scanner, LeakTestLine>(scanner, LeakTestLine.CalB));
                    }
                }
            }
            // One top-level group node per distinct full scale, each listing its scanner/line
            // pairs.
            foreach (var kvp in scannerByFS) {
                _topItems.Items.Add(new CalLinesTreeViewModel(kvp.Key, kvp.Value, null));
            }
            // Expand scanners so level is shown, but don't expand modules.
            _topItems.RecursiveExpand(1);
        }

        private void InitPresureTypes(PressureType initialType)
        {
            // Index 0 shows 'A' and index 1 shows 'G', matching Type2Index and Index2Type.
            PressureTypeChars = new List<char> { 'A', 'G' };
            PressureTypeInd = Type2Index(initialType);
        }

        /// <summary>
        /// Maps the selected index back to a type: 0 gives Absolute, 1 gives SealedGauge, and any
        /// other index, including -1, gives Differential.
        /// </summary>
        private PressureType Index2Type(int index)
        {
            switch (index) {
                case 0:
                    return PressureType.Absolute;
                case 1:
                    return PressureType.SealedGauge;
            }
            return PressureType.Differential;
        }

        /// <summary>
        /// Gauge and SealedGauge both map to 1, so Gauge comes back as SealedGauge. Every other
        /// type gives -1, which selects no entry in PressureTypeChars.
        /// </summary>
        private int Type2Index(PressureType type)
        {
            switch (type) {
                case PressureType.Absolute:
                    return 0;
                case PressureType.SealedGauge:
                case PressureType.Gauge:
                    return 1;
            }
            return -1;
        }

        public IEnumerable<PressureSourceInfo> Sources { get; private set; }
        public Pressure Pressure { get; private set; }
        /// <summary>
        /// Each of these views filters the live top-level items by node type on every enumeration,
        /// so it always reflects the current tree.
        /// </summary>
        public IEnumerable<CheckedTreeViewItemViewModel> TopItems { get { return _topItems.Items; } }
        public IEnumerable<ScannerLeakTreeViewModel> Scanners { get { return _topItems.Items.OfType<ScannerLeakTreeViewModel>(); } }
        public IEnumerable<ScannerLineLeakTreeViewModel> Lines { get { return _topItems.Items.OfType <ScannerLineLeakTreeViewModel>(); } }
        public IEnumerable<CalLinesTreeViewModel> CalLines { get { return _topItems.Items.OfType <CalLinesTreeViewModel>(); } }
        /// <summary>
        /// Unlike Unit, PressureTypeInd and TestTime, these setters raise change notifications even
        /// when the value is unchanged.
        /// </summary>
        public PressureSourceInfo Source { get { return _source; } set { _source = value; NotifyPropertyChanged("Source"); } }
        public bool Running { get { return _running; } set { _running = value; NotifyPropertyChanged("Running"); } }
        public double? TestPressureValue { get { return _testPressureValue; } set { _testPressureValue = value; NotifyPropertyChanged("TestPressureValue"); } }
        public PressureUnit Unit
        {
            get { return _unit; }
            set
            {
                if (_unit == value) return;
                _unit = value;
                NotifyPropertyChanged("Unit");
            }
        }
        public List<char> PressureTypeChars { get; private set; }
        public int PressureTypeInd
        {
            get { return _pressureTypeInd; }
            set
            {
                if (_pressureTypeInd == value) return;
                _pressureTypeInd = value;
                NotifyPropertyChanged("PressureTypeInd");
            }
        }
        public int TestTime
        {
            get { return _testTime; }
            set
            {
                if (_testTime == value) return;
                _testTime = value;
                NotifyPropertyChanged("TestTime");
            }
        }


        /// <summary>
        /// Created on first access; disabled while a test runs so sources can't be edited mid-run.
        /// </summary>
        public ICommand SourcesCommand
        {
            get
            {
                if (_sourcesCommand== null)
                    _sourcesCommand = new RelayCommand(x => SetupSources(), x => !Running);
                return _sourcesCommand;
            }
        }

        
        /// <summary>
        /// Enabled only with a chosen source, no run in progress, and a positive pressure and time.
        /// For example, a null TestPressureValue keeps it disabled.
        /// </summary>
        public ICommand GoCommand
        {
            get
            {
                if (_goCommand == null)
                    _goCommand = new RelayCommand(async x => await RunLeakTest(), x => Source != null && !Running  && TestPressureValue != null && TestPressureValue > 0 && TestTime > 0 );
                return _goCommand;
            }
        }

        /// <summary>
        /// Clears leak rates on sensors under modules, on lines directly under scanners, on
        /// top-level lines and on lines inside cal groups, so old results don't show beside a new
        /// run.
        /// </summary>
        public void ClearTest()
        {
            foreach (ScannerLeakTreeViewModel scm in Scanners) {
                foreach (ModuleLeakTreeViewModel modm in scm.Children.OfType<ModuleLeakTreeViewModel>()) {
                    foreach (ScannerSensorLeakTreeViewModel senm in modm.Children) {
                        senm.LeakRate = null;
                    }
                }
                foreach (ScannerLineLeakTreeViewModel slm in scm.Children.OfType<ScannerLineLeakTreeViewModel>()) {
                    slm.LeakRate = null;
                }
            }
            foreach (ScannerLineLeakTreeViewModel slm in Lines.Concat(CalLines.SelectMany(c => c.Children.OfType<ScannerLineLeakTreeViewModel>()))) {
                slm.LeakRate = null;
            }
        }
        /// <summary>
        /// Enabled only during a run and only until a stop has been requested, so a stop can't be
        /// issued twice.
        /// </summary>
        public ICommand StopCommand
        {
            get
            {
                if (_stopCommand == null)
                    _stopCommand = new RelayCommand(async x => await StopAsync(), x => Running && !_stopped);
                return _stopCommand;
            }
        }
        /// <summary>
        /// Snapshots the checked tests, then assigns the chosen source to checked modules and
        /// lines. It opens and probes the pressure source, then runs the tests one by one. Every
        /// exit path disposes the source and clears Running.
        /// </summary>
        protected async Task RunLeakTest()
        {
            Running = true;
            _stopped = false;
            List<LeakTreeViewModel> checkedTests = new List<LeakTreeViewModel>();
            // The tests to run are fixed by this list, taken before the scanners are expanded
            // below.
            checkedTests.AddRange(_topItems.GetCheckedItems<LeakTreeViewModel>());
            // expand all to get all checked leak tests
            foreach (ScannerLeakTreeViewModel s in Scanners) {
                s.RecursiveExpand();
            }
            foreach (ScannerLeakTreeViewModel scm in Scanners) {
                // A partially checked (null) scanner or module still counts; only an explicit
                // false is skipped. Lines are taken only when fully checked.
                if (scm.IsChecked != true && scm.IsChecked != null) continue;
                foreach (ModuleLeakTreeViewModel m in scm.Children.OfType<ModuleLeakTreeViewModel>()) {
                    if (m.IsChecked != true && m.IsChecked != null) continue;
                    m.PSource = Source;
                }
                foreach (ScannerLineLeakTreeViewModel l in scm.Children.OfType<ScannerLineLeakTreeViewModel>()) {
                    if (l.IsChecked != true) continue;
                    l.PSource = Source;
                }
            }
            PressureSource pSource = null;
            try {
                // Connects and reads the pressure once, so communication problems surface before
                // any test starts.
                pSource = await PressureSource.CreatePressureSource(Source);
                await pSource.ReadPressure();
            }
            catch (SocketException se) {
                // A refused connection to an MS903x source opens a modal reconnect dialog. A null
                // Source afterwards means no connection was made, and the run ends.
                if (se.SocketErrorCode == SocketError.ConnectionRefused && Source.Language == PressureSourceLanguage.MS903x) {
                    Reconnect903xViewModel reConn = new Reconnect903xViewModel(Source);
                    WindowController.Show(reConn, true);
                    if (reConn.Source == null) {
                        Running = false;
                        return;
                    }
                    pSource = reConn.Source;
                }
                else {
                    MessageViewModel msg = new MessageViewModel(String.Format("Error communicating with the pressure controller:" + Environment.NewLine + Environment.NewLine + "\t{0}", se.Message), "Error", icon: MessageIcon.Error);
                    WindowController.Show(msg);
                    if (pSource != null) pSource.Dispose();
                    Running = false;
                    return;
                }
            }
            catch (TimeoutException) {
                MessageViewModel msg = new MessageViewModel(String.Format("Error communicating with the pressure controller:" + Environment.NewLine + Environment.NewLine + "\t{0}", "No response from controller."), "Error", icon: MessageIcon.Error);
                WindowController.Show(msg);
                if (pSource != null) pSource.Dispose();
                Running = false;
                return;
            }
            catch (Exception e) {
                MessageViewModel msg = new MessageViewModel(String.Format("Error communicating with the pressure controller:" + Environment.NewLine + Environment.NewLine + "\t{0}", e.Message), "Error", icon: MessageIcon.Error);
                WindowController.Show(msg);
                if (pSource != null) pSource.Dispose();
                Running = false;
                return;
            }


            try {
                foreach (LeakTreeViewModel leak in checkedTests) {
                    // Checked only before each test starts. A test already running is ended by
                    // StopAsync through _testChannel instead.
                    if (_stopped) {
                        Running = false;
                        if (pSource != null) pSource.Dispose();
                        return;
                    }
                    // The pressure is rebuilt for each test from the current value, unit and type
                    // index.
                    var testPressure = new Pressure(TestPressureValue.Value, Unit, Index2Type(PressureTypeInd));
                    leak.Pressure = testPressure;
                    leak.Fail = false;
                    // Absolute needs CanAbsolute. Every other type is set on the source as
                    // SealedGauge and needs CanGauge; if either is unsupported, the run ends with
                    // a message.
                    if (testPressure.Type == PressureType.Absolute) {
                        if (pSource.CanAbsolute) {
                            await pSource.SetPressureType(PressureType.Absolute);
                        }
                        else {
                            WindowController.Show(new MessageViewModel("This pressure source does not support absolute pressure values", "Error", icon: MessageIcon.Error));
                            Running = false;
                            if (pSource != null) pSource.Dispose();
                            return;
                        }
                    }
                    else {
                        if (pSource.CanGauge) {
                            await pSource.SetPressureType(PressureType.SealedGauge);
                        }
                        else {
                            WindowController.Show(new MessageViewModel("This pressure source does not support gauge pressure values", "Error", icon: MessageIcon.Error));
                            Running = false;
                            if (pSource != null) pSource.Dispose();
                            return;
                        }
                    }
                    Scanner scanner;
                    if (leak is ScannerSensorLeakTreeViewModel) {
                        // A sensor node sits two levels below its scanner node (sensor, then
                        // module, then scanner).
                        scanner = (leak.Parent.Parent as ScannerLeakTreeViewModel).Scanner;
                    }
                    else {
                        ScannerLineLeakTreeViewModel ln = leak as ScannerLineLeakTreeViewModel;
                        scanner = ln.Scanner;
                        ln.PSource = Source;
                    }
                    // Finds the scanner's view model among the main window's device groups; First
                    // throws if it is absent, and the outer catch reports it.
                    var svm = (ScannerViewModel)MainViewModel.Singleton.Groups.SelectMany(g => g.Collection).First(d => d.Device == scanner);
                    // Put Scanner in correct operation mode
                    Ixbelio.DevicesAsync.OperationMode om = Ixbelio.DevicesAsync.OperationMode.Normal;
                    if (scanner.HasSolenoidPurge) {
                        om = await SolenoidModer.ReadSolenoidMode(scanner.ScannerComm);
                    }
                    string scname;
                    // Channel tests need Normal mode. For lines, CalA needs SolenoidCal, Reference
                    // needs Normal, and Purge, CalB and Cal need SolenoidPurge. A mode-change
                    // dialog is shown only when the current mode differs.
                    if (leak is ScannerSensorLeakTreeViewModel) {
                        // make sure we're off solenoid purge/cal
                        if (scanner.HasSolenoidPurge) {
                            if (om == Ixbelio.DevicesAsync.OperationMode.SolenoidCal || om == Ixbelio.DevicesAsync.OperationMode.SolenoidPurge) {
                                WindowController.Show(new ToOperationModeViewModel(svm, Ixbelio.DevicesAsync.OperationMode.Normal));
                            }
                        }
                        scname = String.Format("{0}  -  Channel {1}", scanner.SerialNumber, (leak as ScannerSensorLeakTreeViewModel).Sensor.ChannelNumber);
                    }
                    else {
                        scname = leak.Name;
                        // On a cal line, make sure we're in the correct solenoid position.
                        LeakTestLine tln = (leak as ScannerLineLeakTreeViewModel).Line;
                        if (scanner.HasSolenoidPurge) {
                            if (tln == LeakTestLine.CalA) {
                                if (om != Ixbelio.DevicesAsync.OperationMode.SolenoidCal) {
                                    WindowController.Show(new ToOperationModeViewModel(svm, Ixbelio.DevicesAsync.OperationMode.SolenoidCal));
                                }
                            }
                            else if (tln == LeakTestLine.Reference) {
                                if (om == Ixbelio.DevicesAsync.OperationMode.SolenoidCal || om == Ixbelio.DevicesAsync.OperationMode.SolenoidPurge) {
                                    WindowController.Show(new ToOperationModeViewModel(svm, Ixbelio.DevicesAsync.OperationMode.Normal));
                                }
                            }
                            else {
                                if (om != Ixbelio.DevicesAsync.OperationMode.SolenoidPurge) {
                                    WindowController.Show(new ToOperationModeViewModel(svm, Ixbelio.DevicesAsync.OperationMode.SolenoidPurge));
                                }
                            }
                        }
                    }
                    // The window is shown non-modally and polled every 100 ms, so the UI stays
                    // responsive and StopAsync can reach it.
                    _testChannel = new TestLeakChannelViewModel(scname, pSource, testPressure, TestTime);
                    WindowController.Show(_testChannel, false);
                    while (!_testChannel.Done) {
                        await Task.Delay(100);
                    }
                    leak.LeakRate = _testChannel.LeakRate;
                    // Marks a failure when the leak rate exceeds the tolerance times the test
                    // pressure value. With a tolerance of 0.01 at 10 units, any rate above 0.1
                    // fails. Non-purge lines, including Reference, use the cal tolerance.
                    if (UserOptions.LeakFlagFailed) {
                        double tol;
                        if (leak is ScannerSensorLeakTreeViewModel) {
                            tol = UserOptions.LeakChanFailTolerance;
                        }
                        else if ((leak as ScannerLineLeakTreeViewModel).Line == LeakTestLine.Purge) {
                            tol = UserOptions.LeakPurgeFailTolerance;
                        }
                        else {
                            tol = UserOptions.LeakCalFailTolerance;
                        }
                        if (leak.LeakRate > (tol * testPressure.Value)) {
                            leak.Fail = true;
                        }
                    }
                    // Live connection side ports need to be vented.
                    if (pSource.Info.Interface != Ixbelio.CommAsync.InterfaceType.Manual) {
                        try {
                            await pSource.Vent();
                        }
                        catch (ArgumentException) { }


                    }
                }
            }
            catch (Exception e) {
                MessageViewModel msg = new MessageViewModel(String.Format("Error communicating with the devices:" + Environment.NewLine + Environment.NewLine + "\t{0}", e.Message), "Error", icon: MessageIcon.Error);
                WindowController.Show(msg);
            }
            finally {
                if (pSource != null) pSource.Dispose();
                Running = false;
            }
        }

        /// <summary>
        /// Requests a stop, ends the channel under test and then waits until RunLeakTest clears
        /// Running. Only after that does it refresh command states, so Go re-enables only once the
        /// run has finished.
        /// </summary>
        protected async Task StopAsync()
        {
            _stopped = true;
            if (_testChannel != null) await _testChannel.Stop();
            // the run ends itself once it sees the stop: Go again only after that
            while (Running) await Task.Delay(100);
            WindowController.RefreshCommandStatus();
            Running = false;   
        }

        /// <summary>
        /// Opens the source setup dialog modally, then reloads the source list with the second flag
        /// false, unlike the constructors, and notifies bindings.
        /// </summary>
        private void SetupSources()
        {
            PressureSourcesSetupViewModel f = new PressureSourcesSetupViewModel();
            WindowController.Show(f, true);
            Sources = PressureSourcesInfo.GetPressureSourcesInfo(true, false);
            NotifyPropertyChanged("Sources");
        }

        private PressureSourceInfo _source;
        private bool _running = false;
        private double? _testPressureValue;
        private PressureUnit _unit;
        private int _pressureTypeInd;
        /// <summary>
        /// Set by StopAsync and reset at the start of each run.
        /// </summary>
        private bool _stopped = false;

        /// <summary>
        /// Root of the tree; every typed view and tree operation here works on its Items.
        /// </summary>
        private CheckedTreeViewModel _topItems;

        // commands
        private RelayCommand _sourcesCommand;
        private RelayCommand _goCommand;
        private RelayCommand _stopCommand;


    }
}
