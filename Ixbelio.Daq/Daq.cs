using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Measurement;
using System.Timers;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Multichannel device whose connected channels are exposed as DaqSensor objects after
    /// InitializeSensors.
    /// </summary>
    public abstract class Daq : CommDevice
    {
        #region member variables

        private List<DaqSensor> _sensors;
        private int _numChannels;
        private ReadOnlyCollection<DaqSensor> _readOnlySensors;
        private string[] _sensorSNList;

        #endregion

        public Daq(DaqComm comm)
            : base()
        {
            DaqComm = comm;
        }

        #region Properties

        /// <summary>
        /// Gets the maximum number of channels for the device
        /// </summary>
        public int? MaxChannels { get; private set; }

        /// <summary>
        /// Gets the number of connected channels
        /// </summary>
        public override int? NumChannels { get { return _numChannels; } }

        /// <summary>
        /// Gets the communications object
        /// </summary>
        public DaqComm DaqComm { get; private set; }

        /// <summary>
        /// Gets the communication object
        /// </summary>
        public override DeviceComm Comm { get { return DaqComm; } }

        /// <summary>
        /// Gets whether the sensor has a purge valve
        /// </summary>
        public bool HasPurge { get; private set; }

        /// <summary>
        /// Gets whether the sensor has a line motor
        /// </summary>
        public bool HasLineMotor { get; private set; }

        /// <summary>
        /// Gets whether the has an IDRC Hall sensor
        /// </summary>
        public bool HasHallSensor { get; private set; }

        protected override bool HasCal { get { return false; } }

        #endregion

        #region ICalibratable

        /// <summary>
        /// Gets the individual sensors from this device
        /// </summary>
        public ReadOnlyCollection<DaqSensor> Sensors { get { return _readOnlySensors; } }

        /// <summary>
        /// Gets whether the device is multichannel
        /// </summary>
        public override bool MultiChannel { get { return true; } }

        /// <summary>
        /// Calls the set full scale method for each individual sensor
        /// </summary>
        public override async Task SetFullScale()
        {
            // Sensors is null until InitializeSensors has run.
            foreach (DaqSensor sensor in Sensors)
                await sensor.SetFullScale();
        }

        /// <summary>
        /// Gets or sets the flag indicating multiple ranges are being used
        /// </summary>
        public override bool IsMultiRange { get; set; }

        #endregion

        #region Sample Rate

        private int _sampleRateInd;
        /// <summary>
        /// Gets or sets the sample rate index
        /// </summary>
        public int SampleRateInd 
        {
            get { return _sampleRateInd; }
            set
            {
                // If there is a change, update device
                if (_sampleRateInd == value)
                    return;
                _sampleRateInd = value;
                NotifyPropertyChanged("SampleRateInd");
                NotifyPropertyChanged("SampleRate_kHz");

                // The device write starts without being awaited. The setter notifies and returns
                // before the device is updated.
                NotifyTaskCompletion.Create(SetSamplingRate(value));
            }
        }

        /// <summary>
        /// Sets the sampling rate on the sensor
        /// </summary>
        /// <param name="rateInd">The sampling rate index</param>
        public async Task SetSamplingRate(int rateInd)
        {
            // write to device
            await Comm.RepeatAsync(() => DaqComm.SetProgramMode());
            await Comm.RepeatAsync(() => DaqComm.SetPressureSamplingRate(rateInd));
            await Comm.RepeatAsync(() => DaqComm.SetNormalMode());
        }

        /// <summary>
        /// Gets the sample rate
        /// </summary>
        public float SampleRate_kHz 
        {
            get
            {
                // The index must lie within SampleRates_kHz. An index of -1 throws here.
                return SampleRates_kHz[SampleRateInd];
            } 
        }

        /// <summary>
        /// Gets or sets a list of possible sampling rates
        /// </summary>
        public List<float> SampleRates_kHz { get; private set; }

        #endregion

        #region Methods

        #region Initialize

        public override async Task InitalizeAsync()
        {
            // Must run first: it connects and reads FirmwareVersion, which the motor and Hall
            // flags below depend on.
            await base.InitalizeAsync();

            // get maximum channels - figure out how many channels are connected
            MaxChannels = await Comm.RepeatAsync(() => DaqComm.ReadMaxChannels());

            // zero channels to start
            _numChannels = 0; 
            // get the serial numbers for each channel on the sensor
            _sensorSNList = await Comm.RepeatAsync(() => DaqComm.ReadAllChannelsSerialNum(MaxChannels.Value));

            // Determine how many channels are connected by looking for all serial number values
            foreach (string serialNum in this._sensorSNList)
            {
                // Note: Missing Channels will have an SN of "Missing"
                if (serialNum != "Missing")
                    _numChannels++;
            }

            // The rate list is read before the current rate so the index lookup below has a list
            // to search.
            SampleRates_kHz = await DaqComm.GetPressureSamplingRates(() => DaqComm.Stream.ReconnectAsync());
            float sr = await Comm.RepeatAsync(() => DaqComm.ReadPressureSamplingRate_kHz());
            // IndexOf uses exact float equality and gives -1 when the rate read back is not in the
            // list. Setting the backing field directly avoids a device write and notifications.
            _sampleRateInd = SampleRates_kHz.IndexOf(sr);

            // get user string
            UserString = await Comm.RepeatAsync(() => ((DeviceComm)DaqComm).ReadUserString(0));
            if (UserString.Length > 0 && UserString[0] == 255)
                UserString = "";

            IsMultiRange = false;

            HasHallSensor = FirmwareVersion.HasHallSensor;
            HasPurge = FirmwareVersion.HasMotors;
            if (HasPurge)
            {
                try
                {
                    // A device with motors that answers with a result error is assumed to have a
                    // line motor.
                    HasLineMotor = await Comm.RepeatAsync(() => ((KipsComm)Comm).GetLineMotor());
                }
                catch (DeviceResultException)
                {
                    HasLineMotor = true;
                }
            }
            else
                HasLineMotor = false;
        }

        /// <summary>
        /// Initializes the communication to each individual channel of pressue sensors
        /// </summary>
        public async Task InitializeSensors()
        {
            // Intialize Each sensor
            _sensors = new List<DaqSensor>();
            // ch advances for every slot, including "Missing" ones, so each sensor keeps its
            // physical channel index. For example, {A, Missing, B} gives channels 0 and 2.
            int ch = 0;
            foreach (string sn in this._sensorSNList)
            {
                // Needs _sensorSNList from InitalizeAsync, so InitalizeAsync must have completed
                // first.
                if (sn != "Missing")
                {
                    // create the sensor; don't connect (since the device is connected already)
                    DaqSensor sensor = new DaqSensor(this, ch, false);
                    // initalize the sensor object
                    await sensor.InitalizeAsync();
                    // Don't add if communication failed
                    if (sensor.SerialNumber != null)
                        _sensors.Add(sensor);
                }
                // Keep track of the channel number
                ch++;
            }
            // Create a read only collection for access
            _readOnlySensors = new ReadOnlyCollection<DaqSensor>(_sensors);
        }
        #endregion

        #endregion
    }
}
