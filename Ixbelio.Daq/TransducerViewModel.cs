/*
 * Presents one pressure transducer, either read on demand or streamed over UDP. InitializeAsync,
 * ReadPressure and MeasureAsync fetch single readings through the transducer's comm object,
 * retrying each read and falling back to NaN. StreamAsync sets _streamOutput, configures the
 * Ethernet device and registers it with a StreamListener. The listener then hands each UDP packet
 * to ParsePacket, which forwards it to the stream output and to every chart in DeviceDatas. Update
 * and ParsePacket share the _updatePending flag, so the UI pressure changes only when a refresh
 * was requested.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using System.Windows.Media.Imaging;

using Ixbelio.Measurement;
using Ixbelio.DevicesAsync;

namespace Ixbelio.Daq
{
    public sealed class TransducerViewModel : DeviceViewModel, IStreamParser
    {
        /// <summary>
        /// Written to the device as the stream destination in SetStream; it is null when the
        /// constructor gets no address.
        /// </summary>
        private readonly IPAddress _hostIP;
        private StreamListener _listener;
        private readonly object _updateLock = new object();
        /// <summary>
        /// Set by Update under _updateLock and cleared by ParsePacket after one sample is applied,
        /// so each Update call refreshes Pressure from at most one packet.
        /// </summary>
        private bool _updatePending;
        public Pressure Pressure { get; private set; }
        public bool IsChecked { get; set; }

        public TransducerViewModel(Transducer transducer, DeviceGroupViewModel group, IPAddress hostIP = null) 
            : base(transducer, group)
        {
            _hostIP = hostIP;
            IsChecked = true;
            // Starts with no charts, so charts exist only once InitCharts adds them during a
            // plotted stream.
            DeviceDatas.Clear();
        }

        public async Task InitializeAsync()
        {
            try
            {
                // Each of the three reads is retried through RepeatAsync; a DeviceResultException
                // from any of them skips the rest and goes to the catch.
                var pressure = await Transducer.TransducerComm.RepeatAsync(() => Transducer.TransducerComm.ReadPressure());
                var unit = await Transducer.TransducerComm.RepeatAsync(() => Transducer.TransducerComm.ReadPressureUnit());
                var type = await Transducer.TransducerComm.RepeatAsync(() => Transducer.TransducerComm.ReadPressureType());
                Pressure = new Pressure(pressure, unit, type);
            }
            catch (DeviceResultException)
            {
                // Pressure still gets a value on failure: NaN, with Psi and Absolute as
                // placeholder unit and type.
                Pressure = new Pressure(double.NaN, PressureUnit.Psi, PressureType.Absolute);
            }
        }

        public Transducer Transducer { get { return (Transducer)Device; } }

        public double PressureValue
        {
            get { return Pressure.Value; }
            set
            {
                // Pressure is replaced, not changed in place, and the current unit and type are
                // carried over.
                Pressure = new Pressure(value, Pressure.PressureUnit, Pressure.Type);
                NotifyPropertyChanged("Pressure");
            }
        }

        public async Task ReadPressure()
        {
            double value;
            try
            {
                value = await Transducer.TransducerComm.RepeatAsync(() => Transducer.TransducerComm.ReadPressure());
            }
            catch (DeviceResultException)
            {
                value = double.NaN;
            }
            // Unit and type come from the Transducer's current settings, not from the device as in
            // InitializeAsync, so a unit change shows up here.
            Pressure = new Pressure(value, Transducer.PressureUnit, Transducer.Sensor.FullScale.Type);
            NotifyPropertyChanged("Pressure");
        }

        public void SetPressureValue(double pressure)
        {
            PressureValue = pressure;
        }

        public async Task MeasureAsync()
        {
            // An unchecked transducer keeps its last Pressure.
            if (IsChecked)
                await ReadPressure();
        }

        public void ParsePacket(UdpReceiveResult packet)
        {
            var transducerPacket = TransducerPacket.ParseBinarySample(packet.Buffer, TimestampFormat.UdpStreaming);

            if (_streamOutput != null) _streamOutput.WritePacket(this, transducerPacket);

            // Every chart receives every packet, whether or not a UI refresh is pending.
            foreach (var deviceData in DeviceDatas)
                deviceData.Value.AddData(transducerPacket);

            if (_updatePending)
            {
                // The first value of the packet is taken as the pressure sample.
                SetPressureValue(transducerPacket.Values[0]);
                lock (_updateLock)
                {
                    _updatePending = false;
                }
            }
        }
        
        public void Update()
        {
            lock (_updateLock)
            {
                _updatePending = true;
            }
        }

        private async Task SetStream(bool streamTemperatures, StreamListener listener)
        {            
            // Unchecked transducers are neither configured nor registered with the listener.
            if (!IsChecked)
                return;

            _listener = listener;
            var ethernetComm = Transducer.TransducerComm as EthernetTransducerComm;
            // Device setup order: stream mode, destination port and address, packet format, back
            // to run mode, then a comm reset.
            await ethernetComm.RepeatAsync(() => ethernetComm.SetMode(TransducerMode.Stream));
            await ethernetComm.RepeatAsync(() => ethernetComm.SetStreamPort(_listener.ListenPort));
            await ethernetComm.RepeatAsync(() => ethernetComm.SetStreamAddress(_hostIP));
            if (streamTemperatures)
                await ethernetComm.RepeatAsync(() => ethernetComm.SetFormat(TransducerStreamFormat.PressureAndTemperature));
            else
                await ethernetComm.RepeatAsync(() => ethernetComm.SetFormat(TransducerStreamFormat.PressureOnly));
            await ethernetComm.RepeatAsync(() => ethernetComm.SetMode(TransducerMode.Run));
            await ethernetComm.RepeatAsync(() => Transducer.TransducerComm.CommReset(4000));
            
            // Registered only after configuration, so the listener passes packets from this
            // device's endpoint to this parser.
            _listener.AddListener(ethernetComm.EndPoint, this);
        }

        public override async Task StreamAsync(StreamOutput streamOutput, bool plot, bool withTemperatures, 
            StreamListener listener, Ixbelio.Measurement.TemperatureUnit tUnit, Ixbelio.Measurement.PressureUnit pUnit)
        {
            _streamOutput = streamOutput;
			await SetStream(withTemperatures, listener);
            if (_streamOutput != null) _streamOutput.AddDevice(this, null);
            // The open-ended stream passes 1 as the chart time range.
            if (plot) InitCharts(withTemperatures, 1, tUnit, pUnit);
            await EthernetCommands.StreamPressures(Transducer.TransducerComm as EthernetTransducerComm);
        }

        public override async Task StreamAsync(StreamOutput streamOutput, bool plot, bool withTemperatures, 
            StreamListener listener, System.TimeSpan time, Ixbelio.Measurement.TemperatureUnit tUnit, Ixbelio.Measurement.PressureUnit pUnit)
        {
            _streamOutput = streamOutput;
			await SetStream(withTemperatures, listener);
			if (_streamOutput != null) _streamOutput.AddDevice(this, null);
			// Duration is rounded to whole seconds, e.g. 2.6 s gives 3; Math.Round rounds halves
			// to even, so 2.5 s gives 2.
			var seconds = (int)Math.Round(time.TotalSeconds);
            if (plot) InitCharts(withTemperatures, seconds, tUnit, pUnit);
            await (Transducer.TransducerComm as EthernetTransducerComm).StreamPressures(seconds);
        }

        public override async Task StopStreamAsync()
        {
            var ethernetComm = Transducer.TransducerComm as EthernetTransducerComm;
            if (ethernetComm != null)
            {
                // A duration of 0 ends the device's stream, and the endpoint is then removed from
                // the listener.
                await ethernetComm.StreamPressures(0);
                if (_listener != null)
                    _listener.RemoveListener(ethernetComm.EndPoint);
            }
        }

        public override async Task SetPressureUnitAsync(PressureUnit unit)
        {
	        // The local unit is set before the device is updated, and MeasureAsync then rereads so
	        // Pressure shows the new unit.
	        Transducer.PressureUnit = unit;
            await Transducer.SetPressureUnitAsync(unit);
            await MeasureAsync();
        }

	    public override async Task SetTemperatureUnitAsync(TemperatureUnit unit)
	    {
		    Transducer.TemperatureUnit = unit;
			await Transducer.SetTemperatureUnitAsync(unit);
	    }

	    public override void UpdateDates()
	    {
			NotifyPropertyChanged("CalExpired");
	    }

	    public override object Thumbnail { get { return MainViewModel.TransducerThumbnail; } }

        public TransducerDataViewModel PlotDeviceData(int timeRange, Unit unit)
        {
            return MainViewModel.PlotDevice(this, timeRange, unit) as TransducerDataViewModel;        
        }

        public bool SampleRateSet { get; set; }
        public bool CornerFreqSet { get; set; }

		private void InitCharts(bool withTemperatures, int seconds, TemperatureUnit tUnit, PressureUnit pUnit)
		{
			// Charts are added only if missing, so a later stream reuses them; ClearData then
			// empties their data for the given units.
			if (withTemperatures && !DeviceDatas.ContainsKey(Dimension.Temperature))
			{
				var chart = PlotDeviceData(seconds, tUnit);
				chart.DevicesChart.ItemRemoved += PlotRemoved;
				DeviceDatas.Add(Dimension.Temperature, chart);
			}
			if (!DeviceDatas.ContainsKey(Dimension.Pressure))
			{
				var chart = PlotDeviceData(seconds, pUnit);
				chart.DevicesChart.ItemRemoved += PlotRemoved;
				DeviceDatas.Add(Dimension.Pressure, chart);
			}
			ClearData(tUnit, pUnit);
		}
   
    }
}
