/*
 * Presents and edits a scanner's heater settings: the reference temperature, the thermostat
 * setpoint, the thermostat reference channel and, on scanners that report a bake, the bake
 * temperature, time and status. InitializeAsync loads these values from ScannerComm and marks each
 * setting as applied. Editing a nullable property marks its setting unapplied, and whether the
 * entry is a number decides if its Set command can run. Each Set command switches the scanner to
 * program mode, writes the value, returns to normal mode and marks the setting applied again.
 * Update polls the reference temperature and bake status, and the bake status decides whether
 * starting or stopping a bake is offered.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows.Input;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using NLog;

namespace Ixbelio.Daq
{
    /// <summary>
    ///     Scanner hardware view model.
    /// </summary>
    public class ScannerHWHeaterViewModel : HWViewModel
    {
        #region Fields

        /// <summary>
        /// _temperature holds the last reference temperature read. Each nullable field holds the
        /// last number accepted for its setting, either read from the scanner or entered by the
        /// user.
        /// </summary>
        private float _temperature;
        private int? _thermostatTemperature;
        private int? _refChannel;
        private int? _bakeTemperature;
        private int? _bakeTime;
        private string _bakeStatus;

        /// <summary>
        /// Each validity flag is the CanExecute of the matching Set command. A setter turns its
        /// flag false when handed null, so a cleared entry disables the command instead of sending
        /// a missing value.
        /// </summary>
        private bool _isThermostatTemperatureValid = true;
        private bool _isRefChannelValid = true;
        private bool _isBakeTemperatureValid = true;
        private bool _isBakeTimeValid = true;

        // Commands
        private RelayCommand _setRefChannelCommand;
        private RelayCommand _setThermostatTemperatureCommand;
        private RelayCommand _setBakeTemperatureCommand;
        private RelayCommand _setBakeTimeCommand;
        private RelayCommand _startBakeCommand;
        private RelayCommand _stopBakeCommand;
        #endregion Fields
        #region Construction

        /// <summary>
        ///     Initializes a new instance of the <see cref="ScannerHWHeaterViewModel" /> class.
        /// </summary>
        /// <param name="scanner"></param>
        public ScannerHWHeaterViewModel(Scanner scanner)
        {
            Scanner = scanner;
        }

        #endregion Construction
        #region Methods
        public override async Task InitializeAsync()
        {
            // Writing the backing fields directly skips the setters, so loading raises no change
            // notifications and does not clear the Set flags.
            _temperature = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.ReadReferenceTemperature());
            _thermostatTemperature = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.ReadThermostatTemperature());
            _refChannel = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.ReadThermostatRefChannel());

            // Bake values are read only when the scanner reports a bake. Otherwise the bake fields
            // stay null and BakeStatus is never assigned here.
            if (Scanner.HasBake)
            {
                _bakeTemperature = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.ReadBakeTemperature());
                _bakeTime = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.ReadBakeTime());
                await SetBakeStatus();
            }

            // All four flags are set, including the bake ones on scanners without a bake, so every
            // loaded value starts out as already applied.
            IsThermostatTemperatureSet = true;
            IsRefChannelSet = true;
            IsBakeTemperatureSet = true;
            IsBakeTimeSet = true;
        }

        #endregion Methods
        #region Properties
        /// <summary>
        ///     Gets the HW scanner
        /// </summary>
        public Scanner Scanner { get; private set; }

        /// <summary>
        ///     Does the IPA have a bake
        /// </summary>
        public bool HasBake => Scanner.HasBake;

        /// <summary>
        ///     Gets the reference temperature
        /// </summary>
        public float Temperature { get { return _temperature; } set { if (_temperature == value) { return;} _temperature = value; NotifyPropertyChanged(nameof(Temperature)); } }

        /// <summary>
        ///     Have we set the temperature
        /// </summary>
        public bool IsThermostatTemperatureSet { get; private set; }

        /// <summary>
        ///     Gets the thermostat temperature
        /// </summary>
        public int? ThermostatTemperature { get { return _thermostatTemperature; } set { if (value.HasValue) { _thermostatTemperature = value; _isThermostatTemperatureValid = true; } else { _isThermostatTemperatureValid = false; } NotifyPropertyChanged(nameof(ThermostatTemperature)); IsThermostatTemperatureSet = false; NotifyPropertyChanged(nameof(IsThermostatTemperatureSet)); CommandManager.InvalidateRequerySuggested(); } }

        /// <summary>
        ///     Have we set the reference channel
        /// </summary>
        public bool IsRefChannelSet { get; private set; }

        /// <summary>
        ///     Gets the Channel that is used to control the temperature
        /// </summary>
        public int? RefChannel { get { return _refChannel; } set { if (value.HasValue) { _refChannel = value; _isRefChannelValid = true; } else { _isRefChannelValid = false; }  NotifyPropertyChanged(nameof(RefChannel));  IsRefChannelSet = false; NotifyPropertyChanged(nameof(IsRefChannelSet)); CommandManager.InvalidateRequerySuggested(); } }
        
        /// <summary>
        ///     Have we set the bake temperature
        /// </summary>
        public bool IsBakeTemperatureSet { get; private set; }

        /// <summary>
        ///     Gets the bake temperature
        /// </summary>
        public int? BakeTemperature { get { return _bakeTemperature; } set { if (value.HasValue) { _bakeTemperature = value; _isBakeTemperatureValid = true; } else { _isBakeTemperatureValid = false; } NotifyPropertyChanged(nameof(BakeTemperature)); IsBakeTemperatureSet = false; NotifyPropertyChanged(nameof(IsBakeTemperatureSet)); CommandManager.InvalidateRequerySuggested(); } }

        /// <summary>
        ///     Have we set the bake time
        /// </summary>
        public bool IsBakeTimeSet { get; private set; }

        /// <summary>
        ///     Gets the bake time
        /// </summary>
        public int? BakeTime { get { return _bakeTime; } set { if (value.HasValue) { _bakeTime = value; _isBakeTimeValid = true; } else { _isBakeTimeValid = false; } NotifyPropertyChanged(nameof(BakeTime)); IsBakeTimeSet = false; NotifyPropertyChanged(nameof(IsBakeTimeSet)); CommandManager.InvalidateRequerySuggested(); } }

        /// <summary>
        ///     Gets the bake status
        /// </summary>
        public string BakeStatus { get { return _bakeStatus; } set { if (_bakeStatus == value) { return;} _bakeStatus = value; NotifyPropertyChanged(nameof(BakeStatus)); } }

        public ICommand SetRefChannelCommand
        {
            get
            {
                if (_setRefChannelCommand == null)
                {
                    // RefChannel.Value is safe to read while CanExecute holds, because the setter
                    // stores only non-null values. After a null entry the field keeps the last
                    // number, but the command stays disabled until a number is entered again.
                    _setRefChannelCommand = new RelayCommand(async (x) => { await SetRefChannel(RefChannel.Value); }, (x) => _isRefChannelValid);
                }
                return _setRefChannelCommand;
            }
        }

        public ICommand SetThermostatTemperatureCommand
        {
            get
            {
                if (_setThermostatTemperatureCommand == null)
                {
                    _setThermostatTemperatureCommand = new RelayCommand(async (x) => { await SetThermostatTemperature(ThermostatTemperature.Value); }, (x) => _isThermostatTemperatureValid);
                }
                return _setThermostatTemperatureCommand;
            }
        }

        public ICommand SetBakeTemperatureCommand
        {
            get
            {
                if (_setBakeTemperatureCommand == null)
                {
                    _setBakeTemperatureCommand = new RelayCommand(async (x) => { await SetBakeTemperature(BakeTemperature.Value); }, (x) => _isBakeTemperatureValid);
                }
                return _setBakeTemperatureCommand;
            }
        }

        public ICommand SetBakeTimeCommand
        {
            get
            {
                if (_setBakeTimeCommand == null)
                {
                    _setBakeTimeCommand = new RelayCommand(async (x) => { await SetBakeTime(BakeTime.Value); }, (x) => _isBakeTimeValid);
                }
                return _setBakeTimeCommand;
            }
        }

        public ICommand StartBakeCommand
        {
            get
            {
                if (_startBakeCommand == null)
                {
                    // CanStartBake and CanStopBake change only in SetBakeStatus, so these commands
                    // follow the last bake status read by InitializeAsync, Update, StartBake or
                    // StopBake.
                    _startBakeCommand = new RelayCommand(async (x) => { await StartBake(); }, (x) => CanStartBake);
                }
                return _startBakeCommand;
            }
        }

        public ICommand StopBakeCommand
        {
            get
            {
                if (_stopBakeCommand == null)
                {
                    _stopBakeCommand = new RelayCommand(async (x) => { await StopBake(); }, (x) => CanStopBake);
                }
                return _stopBakeCommand;
            }
        }

        /// <summary>
        ///     Sets the displayed temperature unit
        /// </summary>
        public override async Task SetTemperatureUnitAsync(Measurement.TemperatureUnit temperatureUnit)
        {
            // While Updating is true, the call does nothing.
            if (!Updating)
            {
                await Update();
                // Assigning through the setter raises the change notification but also clears
                // IsThermostatTemperatureSet. The next two lines restore the flag, since the value
                // was just read back from the scanner.
                ThermostatTemperature = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.ReadThermostatTemperature());
                IsThermostatTemperatureSet = true;
                NotifyPropertyChanged(nameof(IsThermostatTemperatureSet));
            }
        }

        /// <summary>
        ///     Updates the display
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031")]
        public override async Task Update()
        {
            Temperature = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.ReadReferenceTemperature());
            if (HasBake)
            {
                await SetBakeStatus();
            }

            // Asks CommandManager to re-query CanExecute, so the bake and Set commands reflect the
            // state just read.
            CommandManager.InvalidateRequerySuggested();
        }

        public bool CanStartBake { get; private set; }
        public bool CanStopBake { get; private set; }

        private async Task SetBakeStatus()
        {
            var status = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.ReadBakeStatus());
            // A negative reading shows OFF and zero shows DONE; both offer Start. A positive
            // reading is shown as its number, so 15 shows "15", and it offers Stop instead.
            if (status < 0)
            {
                BakeStatus = "OFF";
                CanStopBake = false;
                CanStartBake = true;
            }
            else if (status == 0)
            {
                BakeStatus = "DONE";
                CanStopBake = false;
                CanStartBake = true;
            }
            else
            {
                BakeStatus = status.ToString();
                CanStartBake = false;
                CanStopBake = true;
            }
            // The Can properties have plain auto setters, so their notifications are raised here
            // by hand once both are assigned.
            NotifyPropertyChanged(nameof(CanStopBake));
            NotifyPropertyChanged(nameof(CanStartBake));
        }

        private async Task SetThermostatTemperature(int value)
        {
            // The value is written between program mode and normal mode, in that order, and every
            // step goes through RepeatAsync. If a step throws, the later steps and the flag update
            // are skipped, so the setting stays marked unapplied. The three methods below follow
            // the same sequence.
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetProgramMode());
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetThermostatTemperature(value));
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetNormalMode());
            IsThermostatTemperatureSet = true;
            NotifyPropertyChanged(nameof(IsThermostatTemperatureSet));
        }

        private async Task SetBakeTemperature(int value)
        {
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetProgramMode());
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetBakeTemperature(value));
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetNormalMode());
            IsBakeTemperatureSet = true;
            NotifyPropertyChanged(nameof(IsBakeTemperatureSet));
        }

        private async Task SetBakeTime(int value)
        {
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetProgramMode());
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetBakeTime(value));
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetNormalMode());
            IsBakeTimeSet = true;
            NotifyPropertyChanged(nameof(IsBakeTimeSet));
        }

        private async Task SetRefChannel(int value)
        {
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetProgramMode());
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetThermostatRefChannel(value));
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetNormalMode());
            IsRefChannelSet = true;
            NotifyPropertyChanged(nameof(IsRefChannelSet));
        }

        private async Task StartBake()
        {
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.StartBake());
            // Reading the status again after the start command refreshes BakeStatus and swaps
            // which of the start and stop commands can run.
            await SetBakeStatus();
        }

        private async Task StopBake()
        {
            await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.StopBake());
            await SetBakeStatus();
        }
        #endregion Properties
    }
}
