/*
 * Models a multi-module pressure scanner on top of ScannerComm. InitalizeAsync reads the module
 * geometry, the sampling-rate list and current rate, and the temperature sampling time, then
 * builds one ScannerModule per possible slot and totals channels from the present ones. Full scale
 * comes from a single all-channel read that is handed to each present sensor, after which each
 * module builds its own range list. The bindable setters for HighSpeedMode,
 * PressureSamplingRateInd and TemperatureSamplingTime store the value, raise change notification
 * and may start a device write without awaiting it; those writes run between a Program-mode switch
 * and a Normal-mode switch.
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
    /// <summary>
    /// Serves as IHallBlockDevice by exposing its ScannerComm as the hall block comm. Modules and
    /// NumChannels stay null until InitalizeAsync has run.
    /// </summary>
    public class Scanner : CommDevice, IHallBlockDevice
    {
        #region fields

        private List<ScannerModule> _modules;
        /// <summary>
        /// Wraps _modules, so callers see modules as they are added but cannot add or remove any.
        /// </summary>
        private ReadOnlyCollection<ScannerModule> _readOnlyModules;
        /// <summary>
        /// Stays null until InitalizeAsync counts the present modules.
        /// </summary>
        private int? _numChannels;

        #endregion


        public Scanner(ScannerComm comm)
        {
            // The constructor only stores the comm; every device read happens in InitalizeAsync.
            ScannerComm = comm;
        }

        public override async Task InitalizeAsync()
        {
            await base.InitalizeAsync();

            // The geometry is read first because the module loop, MaxChannels, MaxA2Ds and
            // Sensor() all depend on these counts.
            MaxModules = await Comm.RepeatAsync(() => ScannerComm.ReadMaxModules());
            NumA2DsPerModule = await Comm.RepeatAsync(() => ScannerComm.ReadNumA2DsPerModule());
            NumSensorsPerModule = await Comm.RepeatAsync(() => ScannerComm.ReadNumSensorsPerModule());

            // Newer firmware reports its own rate list, sized like the high-speed table. The mode
            // is inferred from whether its first rate matches the first entry of either high-speed
            // table.
            if (FirmwareVersion >= ScannerComm.MinSamplingListVersion)
            {
                PressureSamplingRates = await Comm.RepeatAsync(() =>
                    ScannerComm.GetPressureSamplingRates(true, ScannerComm.PressureSamplingRatesHi.Length));

                _highSpeedMode = PressureSamplingRates[0] == ScannerComm.PressureSamplingRatesHi[0] ||
                    PressureSamplingRates[0] == ScannerComm.PressureSamplingRatesHiEvery[0];

                int rate = await Comm.RepeatAsync(() => ScannerComm.ReadPressureSamplingRate(true));
                // IndexOf yields -1 when the reported rate is not in the list.
                _pressureSamplingRateInd = PressureSamplingRates.IndexOf(rate);
            }
            else
            {
                // Older firmware cannot report a list, so the fixed high-speed table is used and
                // high-speed mode is assumed.
                PressureSamplingRates = ScannerComm.PressureSamplingRatesHi.ToList();

                _highSpeedMode = true;

                int rate = await Comm.RepeatAsync(() => ScannerComm.ReadPressureSamplingRate(false));
                _pressureSamplingRateInd = PressureSamplingRates.IndexOf(rate);
            }

            _temperatureSamplingTime = ScannerComm.TemperatureSamplingTimeToString(await Comm.RepeatAsync(() => ScannerComm.ReadTemperatureSamplingTime()));

            // The count starts at zero so that only present modules add channels; for example 4
            // slots with 3 present and 16 sensors each gives 48.
            _numChannels = 0;

            _modules = new List<ScannerModule>();
            _readOnlyModules = new ReadOnlyCollection<ScannerModule>(_modules);

            // A module is created for every slot, present or not, so Modules[i] always matches
            // slot i and Sensor() can find a module by dividing the channel number.
            for (int i = 0; i < MaxModules; i++)
            {
                ScannerModule module = new ScannerModule(this, i);
                await module.InitalizeAsync();
                _modules.Add(module);

                if (module.IsPresent)
                {
                    _numChannels += NumSensorsPerModule;
                }
            }

            // Reset here because modules only ever set it to true, when one reports more than one
            // range during SetFullScale.
            IsMultiRange = false;

            await SetFullScale();

            UserString = await Comm.RepeatAsync(() => Comm.ReadUserString(0));
            // A first character of 0xFF is treated as no string and replaced by an empty one.
            if (UserString.Length > 0 && UserString[0] == 0xFF)
            {
                UserString = "";
            }

            HasHeater = ScannerFirmwareVersion.HasHeater(FirmwareVersion);
            HasBake = ScannerFirmwareVersion.HasBake(FirmwareVersion);
            HasMotorPurge = ScannerFirmwareVersion.HasMotorPurge(FirmwareVersion);
            HasSolenoidPurge = ScannerFirmwareVersion.HasSolenoidPurge(FirmwareVersion);
            HasSingleCalLine = ScannerFirmwareVersion.HasSolenoidPurge(FirmwareVersion);
            HasHallSensor = FirmwareVersion.HasHallSensor;
            HasLinePressure = ScannerFirmwareVersion.HasLinePressure(FirmwareVersion);
        }

        public int NumSensorsPerModule { get; private set; }

        public int NumA2DsPerModule { get; private set; }

        public int NumSensorsPerA2D
        {
            get
            {
                // Integer division, so any remainder is dropped.
                return NumSensorsPerModule / NumA2DsPerModule;
            }
        }

        public int MaxModules { get; private set; }

        /// <summary>
        /// Counts every slot, including missing modules, unlike NumChannels.
        /// </summary>
        public int MaxChannels
        {
            get
            {
                return MaxModules * NumSensorsPerModule;
            }
        }

        public int MaxA2Ds
        {
            get
            {
                return MaxModules * NumA2DsPerModule;
            }
        }

        protected override bool HasCal
        {
            get { return false; }
        }

        public override bool MultiChannel
        {
            get { return true; }
        }

        public override bool IsMultiRange
        {
            get;
            set;
        }

        public ScannerComm ScannerComm { get; private set; }

        public IHallBlockDeviceComm HallBlockDeviceComm
        {
            get
            {
                return ScannerComm;
            }
        }

        public bool HasHeater { get; private set; }

        public bool HasBake { get; private set; }

        public bool HasMotorPurge { get; private set; }

        public bool HasSolenoidPurge { get; private set; }

        public bool HasHallSensor { get; private set; }

        public bool HasSingleCalLine { get; private set; }

        public bool HasLinePressure { get; private set; }

        public override DeviceComm Comm
        {
            get
            {
                return ScannerComm;
            }
        }

        public override int? NumChannels
        {
            get { return _numChannels; }
        }

        /// <summary>
        /// Gets the modules.
        /// </summary>
        /// <value>The modules.</value>
        public ReadOnlyCollection<ScannerModule> Modules
        {
            get { return _readOnlyModules; }
        }

        public override async Task SetFullScale()
        {
            // One read covers all MaxChannels channels, and the result is indexed by channel
            // number.
            Pressure[] pressures = await Comm.RepeatAsync(() => ScannerComm.ReadFSAllChannels(MaxChannels));

            for (int c = 0; c < MaxChannels; c++)
            {
                ScannerSensor sensorT = Sensor(c);
                
                // Sensors of missing modules come back null and keep their previous FullScale.
                if (sensorT != null)
                {
                    sensorT.FullScale = pressures[c];
                }
            }

            if (Modules != null)
            {
                // Each module then rebuilds its range strings, one after another.
                foreach (ScannerModule scannerModule in Modules)
                {
                    await scannerModule.SetFullScale();
                }
            }
        }

        private bool _highSpeedMode;
        public bool HighSpeedMode
        {
            get
            {
                return _highSpeedMode;
            }
            set
            {
                // An unchanged value returns before notifying or writing to the device.
                if (_highSpeedMode == value)
                {
                    return;
                }

                _highSpeedMode = value;

                NotifyPropertyChanged("HighSpeedMode");

                // On older firmware only the local flag changes.
                if (FirmwareVersion >= ScannerComm.MinSamplingListVersion)
                {
                    // Not awaited, so the setter returns before the device write finishes.
                    NotifyTaskCompletion.Create(
                        SetScannerSpeedMode(value));
                }
            }
        }

        public List<int> PressureSamplingRates { get; private set; }

        private int _pressureSamplingRateInd;
        public int PressureSamplingRateInd
        {
            get
            {
                return _pressureSamplingRateInd;
            }
            set
            {
                if (_pressureSamplingRateInd == value)
                {
                    return;
                }

                _pressureSamplingRateInd = value;

                NotifyPropertyChanged("PressureSamplingRateInd");

                NotifyTaskCompletion.Create(
                    SetPressureSamplingRate(value));
            }
        }

        private string _temperatureSamplingTime;
        public string TemperatureSamplingTime
        {
            get
            {
                return _temperatureSamplingTime;
            }
            set
            {
                if (_temperatureSamplingTime == value)
                {
                    return;
                }

                // The old time is parsed before the field is overwritten so that leaving Oneshot
                // can be detected.
                ScannerTemperatureSamplingTime? origTime =
                    ScannerComm.StringToTemperatureSamplingTime(_temperatureSamplingTime);

                _temperatureSamplingTime = value;

                NotifyPropertyChanged("TemperatureSamplingTime");

                ScannerTemperatureSamplingTime? newTime =
                    ScannerComm.StringToTemperatureSamplingTime(value);

                // A string that does not parse is still stored and notified, but nothing is sent
                // to the device.
                if (newTime != null)
                {
                    // Switching into or out of Oneshot sets reInit, which reloads the
                    // sampling-rate list.
                    bool reInit =
                        (origTime == ScannerTemperatureSamplingTime.Oneshot ||
                        newTime == ScannerTemperatureSamplingTime.Oneshot);

                    NotifyTaskCompletion.Create(
                        SetScannerTemperatureSamplingTime((ScannerTemperatureSamplingTime)newTime, reInit));
                }
            }
        }

        /// <summary>
        /// Sensors the specified channel.  returns null if not present;
        /// </summary>
        /// <param name="channelNum">The channel number.</param>
        /// <returns>null if not present</returns>
        public ScannerSensor Sensor(int channelNum)
        {
            // With 16 sensors per module, channel 37 maps to module 2 and sensor 5.
            int modNum = channelNum / NumSensorsPerModule;

            // Returns null for any channel of a missing module.
            if (!Modules[modNum].IsPresent)
            {
                return null;
            }

            int senNum = channelNum % NumSensorsPerModule;

            return Modules[modNum].Sensors[senNum];
        }

        public async Task SetPressureSamplingRate(int rateInd)
        {
            // An exception from any step propagates, and the steps after it, including the switch
            // back to Normal, do not run.
            await Comm.RepeatAsync(() => ScannerComm.SetMode(ScannerMode.Program));

            await Comm.RepeatAsync(() => ScannerComm.SetPressureSamplingRate(rateInd));

            await Comm.RepeatAsync(() => ScannerComm.SetMode(ScannerMode.Normal));
        }

        public async Task SetScannerTemperatureSamplingTime(
            ScannerTemperatureSamplingTime time, bool newRates)
        {
            await Comm.RepeatAsync(() => ScannerComm.SetMode(ScannerMode.Program));

            await Comm.RepeatAsync(() => ScannerComm.SetTemperatureSamplingTime(time));

            // The rate list is reloaded while the scanner is still in Program mode.
            if (newRates)
            {
                await GetSamplingRates();
            }

            await Comm.RepeatAsync(() => ScannerComm.SetMode(ScannerMode.Normal));
        }

        public async Task SetScannerSpeedMode(bool highSpeed)
        {
            await Comm.RepeatAsync(() => ScannerComm.SetMode(ScannerMode.Program));

            await Comm.RepeatAsync(() => ScannerComm.SetHiLoPressureSamplingRate(highSpeed));

            // The speed mode changes the available rates, so the list is reloaded before Normal
            // mode is restored.
            await GetSamplingRates();

            await Comm.RepeatAsync(() => ScannerComm.SetMode(ScannerMode.Normal));
        }

        public async Task GetSamplingRates()
        {
            // The index is captured before the list is replaced and assigned back afterwards.
            // Because the value is the same, the PressureSamplingRateInd setter returns early,
            // with no notification and no device write.
            int origSampleInd = PressureSamplingRateInd;

            PressureSamplingRates = null;
            PressureSamplingRates = await ScannerComm.GetPressureSamplingRates(true, ScannerComm.PressureSamplingRatesHi.Length);

            // Raised by hand because the auto-property setter does not notify bound views.
            NotifyPropertyChanged("PressureSamplingRates");

            PressureSamplingRateInd = origSampleInd;
        }
    }
}
