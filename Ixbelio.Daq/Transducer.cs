/*
 * Models a single-channel pressure transducer. Initialization reads the sampling rate, the filter
 * setting and the user string, then creates and initializes its sensor. The sample-rate and
 * corner-frequency setters store the new value and send it to the device. Each write switches the
 * device to command mode, sets the value and switches back to sampling. Those writes are started
 * from the setter without being awaited. The list of available corner frequencies depends on the
 * current sample rate, so changing the rate also changes what each corner-frequency index refers
 * to.
 */
using System;
using System.Threading.Tasks;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using System.Collections.Generic;
using Ixbelio.Measurement;

namespace Ixbelio.Daq
{
    public class Transducer : CommDevice
    {
        private float _samplingRate_kHz;
        private int _cornerFrequencyInd;

        public Transducer(TransducerComm comm)
        {
            TransducerComm = comm;
        }
        public TransducerSensor Sensor { get; private set; }
        public override async Task InitalizeAsync()
        {
            await base.InitalizeAsync();
            _samplingRate_kHz = await Comm.RepeatAsync(() => TransducerComm.ReadPressureSamplingRate_kHz());
            // The filter read takes SampleRate_kHz, so the rate must be read first. A null result
            // leaves the index at its previous value.
            var freq_percent = await Comm.RepeatAsync(() => TransducerComm.ReadFilterFrequency(SampleRate_kHz));
            if (freq_percent.HasValue) _cornerFrequencyInd = (int)freq_percent.Value;
            UserString = await Comm.RepeatAsync(() => TransducerComm.ReadUserString(0));
            // A user string whose first character is 0xFF is treated as empty.
            if (UserString.Length > 0 && UserString[0] == 0xFF) UserString = "";
            Sensor = new TransducerSensor(this);
            await Sensor.InitializeAsync();

        }

        protected override bool HasCal { get { return true; } }
        public override bool MultiChannel
        {
            get { return false; }
        }

        public TransducerComm TransducerComm { get; private set; }

        public override DeviceComm Comm { get { return TransducerComm; } }

        public IList<int> CornerFrequencies_Hz
        {
            get
            {
                return TransducerFilter.GetFilterFrequencies_Hz(SampleRate_kHz);
            }
        }

        public float SampleRate_kHz
        {
            get { return _samplingRate_kHz; }
            set
            {
                if (_samplingRate_kHz == value) return;
                // The equality check compares the raw value. The stored rate is clamped to 0.1–25
                // kHz and rounded to one decimal, for example 30 becomes 25, 0.05 becomes 0.1 and
                // 12.34 becomes 12.3.
                if (value < .1f)
                    value = .1f;
                else if (value > 25)
                    value = 25;
                _samplingRate_kHz = (float)Math.Round(value, 1);
                NotifyPropertyChanged("SampleRate_kHz");
                var prev = CornerFrequencyInd;
                NotifyPropertyChanged("CornerFrequencies_Hz");
                if(prev > 0) CornerFrequencyInd = prev;
                // The device write is started here but not awaited by the setter.
                NotifyTaskCompletion.Create(SetSampleRate(_samplingRate_kHz));
            }
        }

        public int CornerFrequencyInd
        {
            get { return _cornerFrequencyInd; }
            set
            {
                if (_cornerFrequencyInd == value) return;
                _cornerFrequencyInd = value;
                NotifyPropertyChanged("CornerFrequencyInd");
                // The index is cast directly to the filter enum, so index values must match that
                // enum's values.
                var freq_percent = (TransducerFilterFrequencyPercent)value;
                NotifyTaskCompletion.Create(SetCornerFrequency(freq_percent));
            }
        }

        public int CornerFrequency
        {
            // This throws if the index falls outside the frequency list for the current sample
            // rate.
            get { return CornerFrequencies_Hz[_cornerFrequencyInd]; }
        }

        public override int? NumChannels
        {
            get { return 1; }
        }

        public override async Task SetFullScale()
        {
            await Sensor.SetFullScale();
        }
        /// <summary>
        /// Each step is retried. The rate is written while the device is in command mode, and
        /// sampling mode is restored afterwards.
        /// </summary>
        public async Task SetSampleRate(float rate_kHz)
        {
            await Comm.RepeatAsync(() => TransducerComm.SetMode(TransducerMode.Command));
            await Comm.RepeatAsync(() => TransducerComm.SetPressureSamplingRate(rate_kHz));
            await Comm.RepeatAsync(() => TransducerComm.SetMode(TransducerMode.Sampling));
        }
        public async Task SetCornerFrequency(TransducerFilterFrequencyPercent freq_percent)
        {
            await Comm.RepeatAsync(() => TransducerComm.SetMode(TransducerMode.Command));
            await Comm.RepeatAsync(() => TransducerComm.SetFilter(freq_percent));
            await Comm.RepeatAsync(() => TransducerComm.SetMode(TransducerMode.Sampling));
        }

    }
}
