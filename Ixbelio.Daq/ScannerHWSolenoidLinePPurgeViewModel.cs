/*
 * Shows and edits the line-pressure and purge settings of a scanner's solenoid hardware, on top of
 * the block and solenoid positions read by the base class. InitializeAsync reads every value from
 * the device into fields without raising change notifications. After that, the UI edits properties
 * and runs commands. Each write to the device follows the same sequence: program mode, the write,
 * then normal mode, with every call wrapped in ScannerComm.RepeatAsync. The three pressure limits
 * share one pattern: editing one clears its Is...Set flag, a null entry disables its set command,
 * and a successful write sets the flag again. Update refreshes the line pressure and the derived
 * operating mode.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Measurement;
using Ixbelio.Utilities;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Ixbelio.Daq
{
    public class ScannerHWSolenoidLinePPurgeViewModel : ScannerHWSolenoidViewModel
    {
        private bool _externalCalInput;
        private bool _enclosureVent;
        private float _linePressure;
        /// <summary>
        /// The property setters never store null here: a null entry only clears the matching
        /// _is...Valid flag, so the last accepted value stays and is what the set command writes.
        /// </summary>
        private float? _maxLinePressure;
        private float? _maxLinePressureEnclosure;
        private float? _minSlidePressure;
        private bool _advanced;
        /// <summary>
        /// These start true so each set command can run until the user clears its entry; they are
        /// the CanExecute results of the three set commands.
        /// </summary>
        private bool _isMaxLinePressureValid = true;
        private bool _isMaxLinePressureEnclosureValid = true;
        private bool _isMinSlidePressureValid = true;
        private RelayCommand _setMaxLinePressureCommand;
        private RelayCommand _setMaxLinePressureEnclosureCommand;
        private RelayCommand _setMinSlidePressureCommand;
        private RelayCommand _solenoidModeCommand;
        private RelayCommand _tareCommand;

        public ScannerHWSolenoidLinePPurgeViewModel(Scanner scanner) : base(scanner)
        {
        }

        /// <summary>
        /// The base call runs first and loads BlockPosition, SolenoidPosition and PressureUnit; the
        /// LinePressureUnit text below depends on that PressureUnit.
        /// </summary>
        public override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            _linePressure = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.ReadLinePressure());
            _maxLinePressure = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.ReadMaxLinePressure());
            _maxLinePressureEnclosure = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.ReadMaxLinePressureEnclosure());
            _minSlidePressure = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.ReadSolenoidSlidePressure());

            _externalCalInput = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.ReadCalInput());
            _enclosureVent = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.ReadEnclosureVent());
            // The unit text is the base PressureUnit with "sg" appended; SetPressureUnitAsync
            // rebuilds it whenever the unit changes.
            LinePressureUnit = $"{PressureUnit}sg";

            // The values just read match the device, so the limits count as written; no
            // notification is raised for these flags here.
            IsMaxLinePressureSet = true;
            IsMaxLinePressureEnclosureSet = true;
            IsMinSlidePressureSet = true;
        }

        public bool ExternalCalInput
        {
            get
            {
                return _externalCalInput;
            }
            set
            {
                // Skipping equal values keeps a re-bound or echoed value from sending a redundant
                // device write.
                if (_externalCalInput == value)
                    return;

                _externalCalInput = value;
                NotifyPropertyChanged(nameof(ExternalCalInput));
                // The device write is started but not awaited, so the field and its notification
                // change before the device has accepted the value.
                NotifyTaskCompletion.Create(SetCalInput(value));
            }
        }

        public bool EnclosureVent
        {
            get
            {
                return _enclosureVent;
            }
            set
            {
                if (_enclosureVent == value)
                    return;

                _enclosureVent = value;
                NotifyPropertyChanged(nameof(EnclosureVent));
                NotifyTaskCompletion.Create(SetEnclosureVent(value));
            }
        }

        /// <summary>
        /// Derived from the solenoid position, the block position and ExternalCalInput, with no
        /// backing field; Update raises its change notifications. Example: EnclosurePurge with
        /// Vacuum gives Normal, and EnclosurePurge with Pressure gives SolenoidCal only while
        /// ExternalCalInput is false.
        /// </summary>
        public OperationMode Mode
        {
            get
            {
                if (SolenoidPosition == SolenoidPurgePosition.EnclosurePurge && BlockPosition == BlockPosition.Vacuum)
                    return OperationMode.Normal;
                else if (SolenoidPosition == SolenoidPurgePosition.PulseSetting && BlockPosition == BlockPosition.Pressure && ExternalCalInput)
                    return OperationMode.SolenoidCal;
                else if (SolenoidPosition == SolenoidPurgePosition.EnclosurePurge && BlockPosition == BlockPosition.Pressure && !ExternalCalInput)
                    return OperationMode.SolenoidCal;
                else if (SolenoidPosition == SolenoidPurgePosition.CronaMode && BlockPosition == BlockPosition.Pressure)
                    return OperationMode.SolenoidPurge;
                // Any other combination ends here. For example, EnclosurePurge with Pressure while
                // ExternalCalInput is true matches none of the branches and gives Unknown.
                return OperationMode.Unknown;
            }
        }

        public string ModeName
        {
            get
            {
                return EnumHelper.GetEnumDescription(Mode);
            }
        }

        public float LinePressure
        {
            get
            {
                return _linePressure;
            }
            set
            {
                if (_linePressure == value)
                    return;

                _linePressure = value;
                NotifyPropertyChanged(nameof(LinePressure));
            }
        }

        /// <summary>
        /// False while an edited MaxLinePressure has not yet been written to the device;
        /// SetMaxLinePressure sets it back to true.
        /// </summary>
        public bool IsMaxLinePressureSet { get; private set; }

        public float? MaxLinePressure
        {
            get
            {
                return _maxLinePressure;
            }
            set
            {
                // A null value (for example, an empty entry) keeps the previous number and only
                // marks the entry invalid, which disables SetMaxLinePressureCommand.
                if (value != null)
                {
                    _maxLinePressure = value;
                    _isMaxLinePressureValid = true;
                }
                else
                {
                    _isMaxLinePressureValid = false;
                }

                NotifyPropertyChanged(nameof(MaxLinePressure));
                // Any assignment, even a null or an unchanged value, marks the limit as not yet
                // written.
                IsMaxLinePressureSet = false;
                NotifyPropertyChanged(nameof(IsMaxLinePressureSet));
                // Makes WPF re-query CanExecute so the set command's enabled state follows the
                // validity flag at once.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Stored in UserOptions rather than on the device, and saved to the settings file on every
        /// change.
        /// </summary>
        public int VentDelay
        {
            get
            {
                return UserOptions.HWVentDelay;
            }
            set
            {
                if (UserOptions.HWVentDelay == value)
                    return;

                UserOptions.HWVentDelay = value;
                NotifyPropertyChanged(nameof(VentDelay));
                UserOptions.Save(Properties.Settings.Default.settingsFile);
            }
        }

        public bool IsMaxLinePressureEnclosureSet { get; private set; }

        public float? MaxLinePressureEnclosure
        {
            get
            {
                return _maxLinePressureEnclosure;
            }
            set
            {
                if (value != null)
                {
                    _maxLinePressureEnclosure = value;
                    _isMaxLinePressureEnclosureValid = true;
                }
                else
                {
                    _isMaxLinePressureEnclosureValid = false;
                }

                NotifyPropertyChanged(nameof(MaxLinePressureEnclosure));
                IsMaxLinePressureEnclosureSet = false;
                NotifyPropertyChanged(nameof(IsMaxLinePressureEnclosureSet));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool IsMinSlidePressureSet { get; private set; }

        public float? MinSlidePressure
        {
            get
            {
                return _minSlidePressure;
            }
            set
            {
                if (value != null)
                {
                    _minSlidePressure = value;
                    _isMinSlidePressureValid = true;
                }
                else
                {
                    _isMinSlidePressureValid = false;
                }

                NotifyPropertyChanged(nameof(MinSlidePressure));
                IsMinSlidePressureSet = false;
                NotifyPropertyChanged(nameof(IsMinSlidePressureSet));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Set in InitializeAsync without a notification; SetPressureUnitAsync is the place that
        /// notifies it.
        /// </summary>
        public string LinePressureUnit { get; private set; }

        public bool Advanced
        {
            get
            {
                return _advanced;
            }
            set
            {
                _advanced = value;
                NotifyPropertyChanged(nameof(Advanced));
            }
        }

        public ICommand SetMaxLinePressureCommand
        {
            get
            {
                // Created on first access and then reused, so every binding shares one command
                // instance and its CanExecute state.
                if (_setMaxLinePressureCommand == null)
                    _setMaxLinePressureCommand = new RelayCommand(async (x) => await SetMaxLinePressure(MaxLinePressure.Value), (x) => _isMaxLinePressureValid);

                return _setMaxLinePressureCommand;
            }
        }

        public ICommand SetMaxLinePressureEnclosureCommand
        {
            get
            {
                if (_setMaxLinePressureEnclosureCommand == null)
                    _setMaxLinePressureEnclosureCommand = new RelayCommand(async (x) => await SetMaxLinePressureEnclosure(MaxLinePressureEnclosure.Value), (x) => _isMaxLinePressureEnclosureValid);

                return _setMaxLinePressureEnclosureCommand;
            }
        }

        public ICommand SetMinSlidePressureCommand
        {
            get
            {
                if (_setMinSlidePressureCommand == null)
                    _setMinSlidePressureCommand = new RelayCommand(async (x) => await SetMinSlidePressure(MinSlidePressure.Value), (x) => _isMinSlidePressureValid);

                return _setMinSlidePressureCommand;
            }
        }

        public ICommand SolenoidModeCommand
        {
            get
            {
                if (_solenoidModeCommand == null)
                    _solenoidModeCommand = new RelayCommand(async (x) => await SetSolenoidMode((OperationMode)x));

                return _solenoidModeCommand;
            }
        }
        public ICommand TareCommand
        {
            get
            {
                if (_tareCommand == null)
                    _tareCommand = new RelayCommand(async (x) => await Tare());

                return _tareCommand;
            }
        }

        /// <summary>
        /// The device is put into program mode for the write and back into normal mode afterwards;
        /// each step is retried through RepeatAsync.
        /// </summary>
        public async Task SetCalInput(bool external)
        {
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetProgramMode());
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.WriteCalInput(external));
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetNormalMode());
        }

        public async Task SetEnclosureVent(bool useEnclosurePurge)
        {
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetProgramMode());
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.WriteEnclosureVent(useEnclosurePurge));
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetNormalMode());
        }

        /// <summary>
        /// The base call changes the unit first, so the values read below come back in the new
        /// unit.
        /// </summary>
        public override async Task SetPressureUnitAsync(PressureUnit pressureUnit)
        {
            await base.SetPressureUnitAsync(pressureUnit);

            // These reads are awaited directly, without RepeatAsync. They go through the property
            // setters, which raise notifications and also clear the three Is...Set flags.
            LinePressure = await Scanner.ScannerComm.ReadLinePressure();
            MaxLinePressure = await Scanner.ScannerComm.ReadMaxLinePressure();
            MaxLinePressureEnclosure = await Scanner.ScannerComm.ReadMaxLinePressureEnclosure();
            MinSlidePressure = await Scanner.ScannerComm.ReadSolenoidSlidePressure();

            // The flags must be reset after the setters above, because each setter clears its
            // flag; the values now match the device.
            IsMinSlidePressureSet = true;
            IsMaxLinePressureEnclosureSet = true;
            IsMaxLinePressureSet = true;

            LinePressureUnit = $"{PressureUnit}sg";

            NotifyPropertyChanged(nameof(LinePressureUnit));
            NotifyPropertyChanged(nameof(IsMinSlidePressureSet));
            NotifyPropertyChanged(nameof(IsMaxLinePressureEnclosureSet));
            NotifyPropertyChanged(nameof(IsMaxLinePressureSet));
        }

        /// <summary>
        /// The base refresh updates BlockPosition and SolenoidPosition first, and Mode is then
        /// re-notified because it is derived from them.
        /// </summary>
        public override async Task Update()
        {
            await base.Update();

            LinePressure = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.ReadLinePressure());
            NotifyPropertyChanged(nameof(Mode));
            NotifyPropertyChanged(nameof(ModeName));
        }

        /// <summary>
        /// The flag is set only after the device is back in normal mode. If a call throws, the flag
        /// stays false and the UI keeps showing the limit as unsaved.
        /// </summary>
        private async Task SetMaxLinePressure(float value)
        {
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetProgramMode());
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.WriteMaxLinePressure(value));
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetNormalMode());
            IsMaxLinePressureSet = true;
            NotifyPropertyChanged(nameof(IsMaxLinePressureSet));
        }

        private async Task SetMaxLinePressureEnclosure(float value)
        {
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetProgramMode());
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.WriteMaxLinePressureEnclosure(value));
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetNormalMode());
            IsMaxLinePressureEnclosureSet = true;
            NotifyPropertyChanged(nameof(IsMaxLinePressureEnclosureSet));
        }

        private async Task SetMinSlidePressure(float value)
        {
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetProgramMode());
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.WriteSolenoidSlidePressure(value));
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetNormalMode());
            IsMinSlidePressureSet = true;
            NotifyPropertyChanged(nameof(IsMinSlidePressureSet));
        }

        /// <summary>
        /// Shows a SolenoidModeViewModel window for the requested mode, then re-reads the positions
        /// so that Mode reflects the result.
        /// </summary>
        private async Task SetSolenoidMode(OperationMode mode)
        {
            WindowController.Show(new SolenoidModeViewModel(Scanner, mode), true);

            // The refresh is skipped while another Update is already running, so two refreshes do
            // not overlap.
            if (!Updating)
                await Update();
        }

        /// <summary>
        /// The tare call returns the new line pressure, which goes through the setter so the UI is
        /// notified.
        /// </summary>
        private async Task Tare()
        {
            LinePressure = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.TareLinePressure());
        }

        public bool CalInputSet { get; set; }
        public bool EnclosureVentSet { get; set; }
    }
}
