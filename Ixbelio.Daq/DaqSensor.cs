/*
 * Models one channel of a Daq as a sensor that can be calibrated. InitalizeAsync reads the
 * channel's identity, calibration dates and sensor type over the parent's DaqComm, then
 * SetFullScale fills Ranges from the device. Every device call passes ChannelNumber and goes
 * through Comm.RepeatAsync. RangeNum picks the entry of Ranges shown as Range, and a user change
 * to it is written back to the device by SetRange; the _settingFS flag stops SetFullScale's
 * read-back of the active range from being written again. A channel built as missing has no Daq
 * and holds one placeholder range.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using Ixbelio.Framework;

namespace Ixbelio.Daq
{
    public class DaqSensor : CalDevice
    {
        /// <summary>
        /// Backing field of MinFS; the missing-channel constructor sets it to null.
        /// </summary>
        private Measurement.Measurement _minFS;
        /// <summary>
        /// True only while SetFullScale rebuilds Ranges, so the RangeNum setter does not send the
        /// active range it just read back to the device.
        /// </summary>
        private bool _settingFS;
        /// <summary>
        /// Range uses this value as an index into Ranges.
        /// </summary>
        private int _rangeNum;
        public bool _checkable = true;
        public bool _supportsMultiRange = true;

        /// <summary>
        /// With isMissing false, only Daq, ChannelNumber and an empty Ranges are set, and the rest
        /// comes from InitalizeAsync. With isMissing true, Daq stays null and the sensor is
        /// disabled and not checkable. Ranges then holds one 0 to 0 psi range numbered 0, so Range
        /// has something to return at RangeNum 0.
        /// </summary>
        public DaqSensor(Daq daq, int channelNum, bool isMissing = false)
        {
            if (!isMissing)
            {
                Daq = daq;
                ChannelNumber = channelNum;
                Ranges = new ObservableCollection<MeasurementRange>();
                _checkable = true;
            }
            else
            {
                ChannelNumber = channelNum;
                PressureType = Measurement.PressureType.Unknown;
                Class = SensorClass.NA;
                IsEnabled = false;
                _minFS = null;
                Ranges = new ObservableCollection<MeasurementRange>();
                Ranges.Add(new MeasurementRange(new Measurement.Measurement(0, PressureUnit.Psi),
                                                new Measurement.Measurement(0, PressureUnit.Psi),
                                                0, 3));
                _checkable = false;
            }
        }

        /// <summary>
        /// Reads in a fixed order and stops early for a missing channel: a serial number containing
        /// "missing" in any letter case sets SerialNumber to null and leaves every later property
        /// unread. Text fields whose first character is 0xFF become empty strings. SetFullScale
        /// runs last because it branches on Class and builds pressures with PressureType, both read
        /// just before it.
        /// </summary>
        public async Task InitalizeAsync()
        {
            SerialNumber = await Comm.RepeatAsync(() => DaqComm.ReadChannelSerialNum(ChannelNumber));

            if (SerialNumber.Length > 0 && SerialNumber[0] == 0xFF)
                SerialNumber = "";

            if (SerialNumber.ToLower().Contains("missing"))
            {
                SerialNumber = null;
                return;
            }

            PartNumber = await Comm.RepeatAsync(() => DaqComm.ReadChannelPartNum(ChannelNumber));

            if (PartNumber.Length > 0 && PartNumber[0] == 0xFF)
                PartNumber = "";

            // A DeviceResultException on either of the next two reads leaves that date null
            // instead of failing the whole initialization; other exceptions still propagate.
            try
            {
                ManufactureDate = await Comm.RepeatAsync(() => DaqComm.ReadManufactureDate(ChannelNumber));
            }
            catch (Ixbelio.DevicesAsync.DeviceResultException)
            {
                ManufactureDate = null;
            }
            try
            {
                CalDate = await Comm.RepeatAsync(() => DaqComm.ReadCalibrationDate(ChannelNumber));
            }
            catch (Ixbelio.DevicesAsync.DeviceResultException)
            {
                CalDate = null;
            }

            // Unlike the two reads above, this catch takes any exception, so every failure leaves
            // CalDueDate null.
            try
            {
                CalDueDate = await Comm.RepeatAsync(() => DaqComm.ReadCalibrationDueDate(ChannelNumber));
            }
            catch
            {
                CalDueDate = null;
            }

            // PriorCalDate starts equal to the calibration date just read, null included.
            PriorCalDate = CalDate;

            UserString = await Comm.RepeatAsync(() => DaqComm.ReadUserString(ChannelNumber, 0));

            if (UserString.Length > 0 && UserString[0] == 0xFF)
                UserString = "";

            var sensType = await Comm.RepeatAsync(() => DaqComm.ReadSensorType(ChannelNumber));
            Class = sensType.Class;

            // A voltage channel's serial number is replaced by a fixed label after the real one
            // was read.
            if (Class == SensorClass.Voltage)
                SerialNumber = "Voltage channel";

            PressureType = sensType.PressureType;

            await SetFullScale();
        }

        public int ChannelNumber { get; private set; }
        public Daq Daq { get; private set; }
        /// <summary>
        /// Returns the same DaqComm, so Comm.RepeatAsync and the DaqComm calls inside it act on one
        /// object.
        /// </summary>
        public DeviceComm Comm { get { return DaqComm; } }

        public bool Checkable
        {
            get { return _checkable; }
            set
            {
                _checkable = value;
                NotifyPropertyChanged("Checkable");
            }
        }

        public SensorClass Class { get; private set; }
        public PressureType PressureType { get; private set; }
        /// <summary>
        /// For example, SealedGauge gives "Sealed Gauge", Absolute gives "Absolute", and Unknown
        /// falls back to the class name, such as "Voltage".
        /// </summary>
        public string Type
        {
            get
            {
                return PressureType == PressureType.SealedGauge
                            ? "Sealed Gauge"
                            : PressureType != PressureType.Unknown
                                ? PressureType.ToString()
                                : Class.ToString();
            }
        }

        /// <summary>
        /// Any PressureType value not listed keeps "White".
        /// </summary>
        public string Color
        {
            get
            {
                var color = "White";
                switch (PressureType)
                {
                    case PressureType.Absolute: color = "LightBlue"; break;
                    case PressureType.Compound: color = "Plum"; break;
                    case PressureType.Gauge: color = "DarkGray"; break;
                    case PressureType.SealedGauge: color = "Aquamarine"; break;
                    case PressureType.Differential: color = "Khaki"; break;
                    case PressureType.Unknown: color = "IndianRed"; break;
                }
                return color;
            }
        }

        public Measurement.Measurement MinFS
        {
            get { return _minFS; }
            set
            {
                _minFS = value;
                NotifyPropertyChanged("MinFS");
            }
        }

        public bool IsEnabled { get; set; }
        public ObservableCollection<MeasurementRange> Ranges { get; private set; }

        /// <summary>
        /// Null when RangeNum is negative or Ranges is empty; otherwise RangeNum is taken as a
        /// position in Ranges.
        /// </summary>
        public MeasurementRange Range
        {
            get
            {
                if (RangeNum >= 0 && Ranges.Count != 0)
                    return Ranges[RangeNum];
                else
                    return null;
            }
        }

        /// <summary>
        /// Notifies RangeNum and Range on every set, even when the value is unchanged. The device
        /// write starts only when the value changed and SetFullScale is not running, and it is not
        /// awaited: it is handed to NotifyTaskCompletion.Create.
        /// </summary>
        public int RangeNum
        {
            get { return _rangeNum; }
            set
            {
                var valueChanged = false;
                if (value != _rangeNum)
                    valueChanged = true;
                _rangeNum = value;
                NotifyPropertyChanged("RangeNum");
                NotifyPropertyChanged("Range");
                if (valueChanged && !_settingFS)
                    NotifyTaskCompletion.Create(SetRange(value));
            }
        }

        /// <summary>
        /// False for a missing channel, whose Daq is null.
        /// </summary>
        public bool IsMultiRange => Daq != null && Daq.IsMultiRange;

        public bool SupportsMultiRange
        {
            get { return _supportsMultiRange; }
            set
            {
                _supportsMultiRange = value;
                NotifyPropertyChanged("SupportsMultiRange");
            }
        }

        /// <summary>
        /// Only temperature channels report no full scale; SetFullScale also leaves Ranges
        /// untouched for any class other than Voltage or Pressure.
        /// </summary>
        public bool HasFullScale => Class != SensorClass.Temperature;

        /// <summary>
        /// Rebuilds Ranges from the device's range list and selects the active range. If any step
        /// fails, the catch clears the partial list, sets SupportsMultiRange false and falls back
        /// to one range from ReadFS; an error from that read propagates after _settingFS is
        /// cleared. More than one span sets Daq.IsMultiRange true, and nothing here sets it back to
        /// false.
        /// </summary>
        public async Task SetFullScale()
        {
            if (Class == SensorClass.Voltage)
            {
                try
                {
                    _settingFS = true;
                    Ranges.Clear();
                    var fsRanges = await Comm.RepeatAsync(() => DaqComm.ReadChanVRanges(ChannelNumber));
                    if (fsRanges.Spans.Count > 1)
                        Daq.IsMultiRange = true;
                    foreach (var range in fsRanges.Spans)
                    {
                        var minFS = new Voltage(range.Min, VoltageUnit.Volt);
                        var maxFS = new Voltage(range.Max, VoltageUnit.Volt);
                        Ranges.Add(new MeasurementRange(minFS, maxFS, range.Num, 3));
                    }
                    var activeRange = await Comm.RepeatAsync(() => DaqComm.ReadChanActiveVRange(ChannelNumber));
                    // A null Num leaves RangeNum as it was.
                    if (activeRange.Num != null)
                        RangeNum = activeRange.Num.Value;
                }
                catch
                {
                    // The fallback voltage range is symmetric: a ReadFS of 10 gives -10 V to 10 V,
                    // numbered 0.
                    SupportsMultiRange = false;
                    Ranges.Clear();
                    var fs = await Comm.RepeatAsync(() => DaqComm.ReadFS(ChannelNumber));
                    var minFS = new Voltage(-fs, VoltageUnit.Volt);
                    var maxFS = new Voltage(fs, VoltageUnit.Volt);
                    Ranges.Add(new MeasurementRange(minFS, maxFS, 0, 3));
                }
                finally
                {
                    _settingFS = false;
                }
            }
            else if (Class == SensorClass.Pressure)
            {
                try
                {
                    _settingFS = true;
                    Ranges.Clear();
                    var fsRanges = await Comm.RepeatAsync(() => DaqComm.ReadSensorPRanges(ChannelNumber));
                    if (fsRanges.Spans.Count > 1)
                        Daq.IsMultiRange = true;
                    foreach (var range in fsRanges.Spans)
                    {
                        // Pressure ranges use the parent Daq's PressureUnit and this channel's
                        // PressureType, and pass 2 as the last argument where voltage ranges pass
                        // 3.
                        var minFS = new Pressure(range.Min, Daq.PressureUnit, PressureType);
                        var maxFS = new Pressure(range.Max, Daq.PressureUnit, PressureType);
                        Ranges.Add(new MeasurementRange(minFS, maxFS, range.Num, 2));
                    }
                    var activeRange = await Comm.RepeatAsync(() => DaqComm.ReadSensorActivePRange(ChannelNumber));
                    if (activeRange.Num != null)
                        RangeNum = activeRange.Num.Value;
                }
                catch
                {
                    // The fallback pressure range starts at zero: a ReadFS of 100 gives 0 to 100
                    // in Daq.PressureUnit, numbered 0.
                    SupportsMultiRange = false;
                    Ranges.Clear();
                    var fs = await Comm.RepeatAsync(() => DaqComm.ReadFS(ChannelNumber));
                    var minFS = new Pressure(0, Daq.PressureUnit, PressureType);
                    var maxFS = new Pressure(fs, Daq.PressureUnit, PressureType);
                    Ranges.Add(new MeasurementRange(minFS, maxFS, 0, 2));
                }
                finally
                {
                    _settingFS = false;
                }
            }
        }

        public DaqComm DaqComm
        {
            get { return Daq.DaqComm; }
        }

        /// <summary>
        /// The date reads and writes below pass ChannelNumber and retry through RepeatAsync, but
        /// unlike InitalizeAsync they let exceptions reach the caller.
        /// </summary>
        public override async Task<DateTime> ReadManufactureDate()
        {
            return await Comm.RepeatAsync(() => DaqComm.ReadManufactureDate(ChannelNumber));
        }
        public override async Task WriteCalibrationDate(DateTime date)
        {
            await Comm.RepeatAsync(() => DaqComm.WriteCalibrationDate(ChannelNumber, date));
        }
        public override async Task<DateTime> ReadCalibrationDate()
        {
            return await Comm.RepeatAsync(() => DaqComm.ReadCalibrationDate(ChannelNumber));
        }
        public override async Task WriteCalibrationDueDate(DateTime date)
        {
            await Comm.RepeatAsync(() => DaqComm.WriteCalibrationDueDate(ChannelNumber, date));
        }
        public override async Task<DateTime> ReadCalibrationDueDate()
        {
            return await Comm.RepeatAsync(() => DaqComm.ReadCalibrationDueDate(ChannelNumber));
        }

        /// <summary>
        /// Writes the range between SetProgramMode and SetNormalMode, and the finally returns the
        /// device to normal mode even when the write fails. Voltage channels use the voltage range
        /// command and every other class uses the pressure one.
        /// </summary>
        private async Task SetRange(int rangeNum)
        {
            await Comm.RepeatAsync(() => DaqComm.SetProgramMode());
            try
            {
                if (Class == SensorClass.Voltage)
                {
                    await Comm.RepeatAsync(() => DaqComm.SetChanActiveVRange(ChannelNumber, rangeNum));
                }
                else
                {
                    await Comm.RepeatAsync(() => DaqComm.SetSensorActivePRange(ChannelNumber, rangeNum));
                }
            }
            finally
            {
                await Comm.RepeatAsync(() => DaqComm.SetNormalMode());
            }
        }
    }
}
