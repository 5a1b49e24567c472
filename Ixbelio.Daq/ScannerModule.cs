/*
 * Represents one slot of a Scanner. InitalizeAsync reads the slot's serial number to decide
 * whether a module is present, reads dates and the user string for present modules, and always
 * creates NumSensorsPerModule sensors. SetFullScale, called from Scanner.SetFullScale, fills
 * Ranges, sets the active range index and can mark the whole scanner multi-range. RangeNum writes
 * a changed range to the device only outside SetFullScale, guarded by _settingFS. The calibration
 * date overrides forward to ScannerComm along with the module number.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Measurement;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Ixbelio.Daq
{
    public class ScannerModule : CalDevice
    {
        #region fields

        /// <summary>
        /// Serial-number values that mark an empty or unsupported slot, compared without regard to
        /// case.
        /// </summary>
        const string MissingCue = "Module Missing";
        const string UnsupportedCue = "Module Unsupported";

        private List<ScannerSensor> _sensors;
        private ReadOnlyCollection<ScannerSensor> _readOnlySensors;

        private string _fullScale;
        /// <summary>
        /// True while SetFullScale assigns RangeNum, so that reading the active range does not send
        /// it back to the device.
        /// </summary>
        private bool _settingFS;

        #endregion

        public ScannerModule(Scanner scanner, int moduleNumber)
        {
            Scanner = scanner;
            ModuleNumber = moduleNumber;
            // Created here so that Ranges is never null, even for missing modules.
            Ranges = new ObservableCollection<String>();
        }

        public async Task InitalizeAsync()
        {
            SerialNumber = await Comm.RepeatAsync(() => Scanner.ScannerComm.ReadModuleSerialNum(ModuleNumber));

            // A first character of 0xFF is treated as no serial number.
            if (SerialNumber.Length > 0 && SerialNumber[0] == 0xFF)
            {
                SerialNumber = "";
            }

            // An empty serial number still counts as present; only the two cue strings mark the
            // slot as absent.
            IsPresent = (String.Compare(SerialNumber, ScannerModule.MissingCue, true) != 0
                && String.Compare(SerialNumber, ScannerModule.UnsupportedCue, true) != 0);

            if (IsPresent)
            {
                DateTime dt;
                // A DeviceResultException leaves the date null; any other exception propagates and
                // stops initialization.
                try
                {
                    dt = await Comm.RepeatAsync(() =>
                                    Scanner.ScannerComm.ReadManufactureDate(ModuleNumber));
                    ManufactureDate = dt;
                }
                catch(DeviceResultException)
                {
                    ManufactureDate = null;
                }

                try
                {
                    dt = await Comm.RepeatAsync(() =>
                        Scanner.ScannerComm.ReadCalibrationDate(ModuleNumber));
                    CalDate = dt;
                }
                catch (DeviceResultException)
                {
                    CalDate = null;
                }

                // Unlike the two reads above, any exception here leaves the due date null.
                try
                {
                    dt = await Comm.RepeatAsync(() =>
                        Scanner.ScannerComm.ReadCalibrationDueDate(ModuleNumber));
                    CalDueDate = dt;
                }
                catch
                {
                    CalDueDate = null;
                }

                // Keeps the calibration date as read at start-up.
                PriorCalDate = CalDate;

                UserString = await Comm.RepeatAsync(() =>
                    Scanner.ScannerComm.ReadUserString(ModuleNumber, 0));
                if (UserString.Length > 0 && UserString[0] == 0xFF)
                {
                    UserString = "";
                }
            }

            // Sensors are created even for missing modules, so Sensors always has
            // NumSensorsPerModule entries.
            _sensors = new List<ScannerSensor>();
            _readOnlySensors = new ReadOnlyCollection<ScannerSensor>(_sensors);

            for (int i = 0; i < Scanner.NumSensorsPerModule; i++)
            {
                _sensors.Add(new ScannerSensor(this, i));
            }
        }

        /// <summary>
        /// Gets or sets the module number.
        /// </summary>
        /// <value>The module number.</value>
        public int ModuleNumber { get; private set; }

        /// <summary>
        /// Gets or sets the scanner.
        /// </summary>
        /// <value>The scanner.</value>
        public Scanner Scanner { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is present.
        /// </summary>
        /// <value><c>true</c> if this instance is present; otherwise, <c>false</c>.</value>
        public bool IsPresent { get; private set; }

        /// <summary>
        /// Gets the full scale.
        /// </summary>
        /// <value>The full scale.</value>
        public string FullScale
        {
            get { return _fullScale; }
            private set
            {
                if (_fullScale == value)
                {
                    return;
                }

                _fullScale = value;
                NotifyPropertyChanged("FullScale");
            }
        }

        /// <summary>
        /// Gets the module name.
        /// </summary>
        /// <value>The module name.</value>
        public string ModuleName
        {
            // Adds the module number to the character code of 'A', so module 0 is "Module A" and
            // module 2 is "Module C".
            get { return String.Format("Module {0}", (char)(ModuleNumber + 0x41)); }
        }

        public async Task SetFullScale()
        {
            if (IsPresent)
            {
                // Set before any await so that the RangeNum assignment below does not trigger
                // SetRange.
                _settingFS = true;
                try
                {
                    // Cleared so that repeated calls do not append duplicate ranges.
                    Ranges.Clear();

                    if (Scanner.FirmwareVersion >= ScannerComm.MinDualRangeVersion)
                    {
                        List<Pressure> ranges = await Comm.RepeatAsync<List<Pressure>>(() => 
                            Scanner.ScannerComm.ReadAllRanges(ModuleNumber));
                        Tuple<int, Pressure> activeRange = await Comm.RepeatAsync<Tuple<int, Pressure>>(() =>
                            Scanner.ScannerComm.ReadCurrentRange(ModuleNumber));

                        if(ranges.Count > 1)
                        {
                            // Only ever set to true here; Scanner.InitalizeAsync resets it to
                            // false before calling SetFullScale.
                            Scanner.IsMultiRange = true;
                        }

                        // When the first two ranges are the same pressure, they are told apart by
                        // their compensation temperature bands, e.g. "<range>: <low>→<high>
                        // °<unit>".
                        if(ranges.Count > 1 && ranges[0].Equals(ranges[1]))
                        {
                            var compRanges = await Comm.RepeatAsync(() => 
                                Scanner.ScannerComm.ReadAllCompenstationTemperatures(ModuleNumber));
                            TemperatureUnit tu = await Comm.RepeatAsync(() =>
                                Scanner.ScannerComm.ReadTemperatureUnit());

                            Ranges.Add(String.Format("{0}: {1}→{2} °{3}", ranges[0],
                                compRanges[0].Item1, compRanges[0].Item2, tu));
                            Ranges.Add(String.Format("{0}: {1}→{2} °{3}", ranges[1],
                                compRanges[1].Item1, compRanges[1].Item2, tu));
                        }
                        else
                        {
                            foreach (Pressure pressure in ranges)
                            {
                                Ranges.Add(pressure.ToString());
                            }
                        }

                        // Item1 of the current range is used as the index into Ranges.
                        RangeNum = activeRange.Item1;
                    }
                    else
                    {
                        // Older firmware exposes one range, read through ReadFS, and its index is
                        // 0.
                        Pressure pressure = await Comm.RepeatAsync<Pressure>(() =>
                            Scanner.ScannerComm.ReadFS(ModuleNumber * 16));
                        Ranges.Add(pressure.ToString());
                        RangeNum = 0;
                    }

                    // Takes the string at RangeNum, or null when Ranges is empty.
                    FullScale = Range;
                }
                finally
                {
                    // Reset in finally so that an exception while reading ranges does not leave
                    // later RangeNum changes unsent.
                    _settingFS = false;
                }
            }
            else
            {
                // Missing modules show a fixed label instead of a range.
                FullScale = "No module";
            }
        }

        /// <summary>
        /// Gets the scanner sensors
        /// </summary>
        /// <value>The scanner sensors.</value>
        public ReadOnlyCollection<ScannerSensor> Sensors
        {
            get { return _readOnlySensors; }
        }

        public DeviceComm Comm
        {
            get
            {
                return Scanner.Comm;
            }
        }

        /// <summary>
        /// Gets the ranges.
        /// </summary>
        public ObservableCollection<String> Ranges
        {
            get;
            private set;
        }

        private int _rangeNum;
        public int RangeNum
        {
            get
            {
                return _rangeNum;
            }
            set
            {
                // Change notification fires on every assignment, even an unchanged one, but the
                // device is written only when the value changed and SetFullScale is not running.
                bool send = false;

                if (value != _rangeNum)
                {
                    send = true;
                }

                _rangeNum = value;
                NotifyPropertyChanged("RangeNum");

                NotifyPropertyChanged("Range");

                if (send && !_settingFS)
                {
                    // Not awaited, so the setter returns before the range is written.
                    NotifyTaskCompletion.Create(
                       SetRange(value));
  
                }
            }
        }

        public String Range
        {
            get
            {
                // Returns null when there are no ranges, as for a missing module.
                if(Ranges.Count <= 0)
                {
                    return null;
                }
                return Ranges[RangeNum];
            }
        }

        public bool IsMultiRange
        {
            get
            {
                return Scanner.IsMultiRange;
            }
        }

        public override async Task<DateTime> ReadManufactureDate()
        {
            return await Scanner.ScannerComm.ReadManufactureDate(ModuleNumber);
        }

        public override async Task WriteCalibrationDate(DateTime date)
        {
            await Scanner.ScannerComm.WriteCalibrationDate(ModuleNumber, date);
        }

        public override async Task<DateTime> ReadCalibrationDate()
        {
            return await Scanner.ScannerComm.ReadCalibrationDate(ModuleNumber);
        }

        public override async Task WriteCalibrationDueDate(DateTime date)
        {
            await Scanner.ScannerComm.WriteCalibrationDueDate(ModuleNumber, date);
        }

        public override async Task<DateTime> ReadCalibrationDueDate()
        {
            return await Scanner.ScannerComm.ReadCalibrationDueDate(ModuleNumber);
        }

        private async Task SetRange(int rangeNum)
        {
            // Program mode is entered first; the finally block restores Normal mode even when
            // setting the range throws.
            await Comm.RepeatAsync(() =>
                Scanner.ScannerComm.SetProgramMode());

            try
            {
                await Comm.RepeatAsync(() =>
                    Scanner.ScannerComm.SetCurrentRange(ModuleNumber, rangeNum));
            }
            finally
            {
                await Comm.RepeatAsync(() =>
                    Scanner.ScannerComm.SetNormalMode());
            }
        }
    }
}
