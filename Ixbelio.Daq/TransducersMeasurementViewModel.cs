/*
 * Groups TransducerViewModels and fans each operation out to them one device at a time, awaiting
 * each before the next. Streaming skips unchecked transducers, while measuring and stopping call
 * every device and let it decide. A sample-rate command writes SampleRate_kHz to every transducer
 * and is enabled only while a non-null rate is set.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using Ixbelio.Measurement;

namespace Ixbelio.Daq
{
    public class TransducersMeasurementViewModel : DevicesMeasurementViewModel
    {
        private float? _sampleRate_kHz;
        private bool _isSampleRateNull = true;
        private Framework.RelayCommand _setSampleRateCommand;

	    /// <summary>
	    /// The device collection starts empty; transducers are added through AddTransducer.
	    /// </summary>
	    public TransducersMeasurementViewModel(bool closeOnEmpty) : base(closeOnEmpty, new System.Collections.ObjectModel.ObservableCollection<DeviceViewModel>())
	    {
	    }

		public override string Name
	    {
		    // One device gives "1 transducer", three give "3 transducers".
		    get { return string.Format("{0} transducer{1}", DevicesUT.Count, DevicesUT.Count == 1 ? "" : "s"); }
	    }

        public float? SampleRate_kHz
        {
            get { return _sampleRate_kHz; }
            set
            {
                // A null value only marks the rate invalid and does not clear _sampleRate_kHz, so
                // the getter still returns the previous rate.
                if (value != null)
                {
                    _sampleRate_kHz = value;
                    _isSampleRateNull = false;
                }
                else
                    _isSampleRateNull = true;

                NotifyPropertyChanged("SampleRate_kHz");
                // Makes WPF re-evaluate IsValidSampleRate so the command's enabled state follows
                // the new value.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Sets SampleRate_kHz on all transducers.
        /// </summary>
        public ICommand SetSampleRateCommand => _setSampleRateCommand ?? (_setSampleRateCommand = new Framework.RelayCommand(x => SetSampleRateAllTransducers(), x => IsValidSampleRate()));

        public override async Task MeasureAsync()
        {
            // The foreach cast requires every item in DevicesUT to be a TransducerViewModel; any
            // other type throws InvalidCastException.
            foreach (TransducerViewModel transducerVM in DevicesUT)
                await transducerVM.MeasureAsync();
        }

	    public override void Update()
	    {
		    foreach (TransducerViewModel transducerVM in DevicesUT)
			    transducerVM.Update();
	    }

        public override async Task StreamAsync(StreamOutput streamOutput, bool plot, bool streamTemperatures, StreamListener listener, Ixbelio.Measurement.TemperatureUnit tUnit, Ixbelio.Measurement.PressureUnit pUnit)
        {
            foreach (TransducerViewModel transducerVM in DevicesUT)
                if (transducerVM.IsChecked)
                    await transducerVM.StreamAsync(streamOutput, plot, streamTemperatures, listener, tUnit, pUnit);
        }

        public override async Task StreamAsync(StreamOutput streamOutput, bool plot, bool streamTemperatures, StreamListener listener, System.TimeSpan time, Ixbelio.Measurement.TemperatureUnit tUnit, Ixbelio.Measurement.PressureUnit pUnit)
	    {
		    foreach (TransducerViewModel transducerVM in DevicesUT)
		    {
			    if (transducerVM.IsChecked)
					await transducerVM.StreamAsync(streamOutput, plot, streamTemperatures, listener, time, tUnit, pUnit);
		    }
	    }

        /// <summary>
        /// Stop is sent to every transducer, checked or not.
        /// </summary>
        public override async Task StopStreamAsync()
        {
            foreach (TransducerViewModel transducerVM in DevicesUT)
                await transducerVM.StopStreamAsync();
        }

		public async Task AddTransducer(TransducerViewModel transducerVM, Ixbelio.Measurement.PressureUnit pressureUnit, Ixbelio.Measurement.TemperatureUnit temperatureUnit)
	    {
			// Initialization and unit setup finish before the device joins the collection, and
			// SetPressureUnitAsync also takes a fresh reading. Name is then refreshed because the
			// count changed.
			await transducerVM.InitializeAsync();
			await transducerVM.SetPressureUnitAsync(pressureUnit);
		    await transducerVM.SetTemperatureUnitAsync(temperatureUnit);
		    Add(transducerVM);
			NotifyPropertyChanged("Name");
	    }

	    public override async Task SetPressureUnit(PressureUnit unit)
	    {
		    foreach (TransducerViewModel device in DevicesUT)
				await device.SetPressureUnitAsync(unit);
	    }

	    public override async Task SetTemperatureUnit(TemperatureUnit unit)
	    {
		    foreach (TransducerViewModel device in DevicesUT)
				await device.SetTemperatureUnitAsync(unit);
	    }

	    public override void UpdateDates()
	    {
		    foreach (TransducerViewModel device in DevicesUT)
			    device.UpdateDates();
	    }

		private void SetSampleRateAllTransducers()
        {
            foreach (TransducerViewModel device in DevicesUT)
                device.Transducer.SampleRate_kHz = SampleRate_kHz.Value;
        }
   
        private bool IsValidSampleRate()
        {
            return (!_isSampleRateNull);
        }
   
        public override async Task UnlockModbus()
        {
            foreach (TransducerViewModel transducerVM in DevicesUT)
                await transducerVM.UnlockModbus();
     
            // Cleared only after every unlock has finished; an exception from any device stops the
            // loop before this line.
            ModbusLockStatus = false;
        }
    }
}
