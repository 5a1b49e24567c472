/*
 * Drives one scanner. It builds the module view models and measures pressures and temperature on
 * command. It also streams samples over UDP, parsing each packet into the stream output, the
 * charts and, when a refresh is pending, the sensor view models. A channel number maps to a module
 * and a sensor through NumSensorsPerModule. To stream, SetStream configures the device and
 * registers this object as the packet parser for the scanner's endpoint, and then streaming
 * starts. StopStreamAsync stops streaming and unregisters the parser. Update and ParsePacket share
 * a pending flag that limits sensor refreshes to one per request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Measurement;
using System.Linq;
using Ixbelio.Utilities;

namespace Ixbelio.Daq
{
    public class ScannerViewModel : DeviceViewModel, IStreamParser
    {
        /// <summary>
        /// Counts every received packet so that the first two can be skipped.
        /// </summary>
        private int _packetCnt;
        private readonly IPAddress _hostIP;
        private StreamListener _listener;

        public List<ScannerModuleViewModel> ModulesUT { get; private set; }
        /// <summary>
        /// Update sets this flag, and ParsePacket clears it when it applies the next pressure
        /// packet, so each Update causes at most one sensor refresh.
        /// </summary>
        public bool _updatePending = false;
        public object _updateLock = new object();
        /// <summary>
        /// hostIP is sent to the scanner as the stream destination in SetStream. DeviceDatas is
        /// emptied so that no charts exist until InitCharts adds them.
        /// </summary>
        public ScannerViewModel(Scanner scanner, DeviceGroupViewModel group, IPAddress hostIP = null)
            : base(scanner, group)
        {
            _hostIP = hostIP;
            DeviceDatas.Clear();
            ModulesUT = new List<ScannerModuleViewModel>();
        }
        public async Task InitialiezAsync()
        {
            // Every module gets the same ShowUser value, which is true if any module has a user
            // string.
            bool hasUserString = false;
            ModulesUT.Clear();
            foreach (ScannerModule module in Scanner.Modules)
            {
                ModulesUT.Add(await ScannerModuleViewModel.Create(module));
                if (module.HasUserString) hasUserString = true;
            }
            foreach (ScannerModuleViewModel m in ModulesUT)
            {
                m.ShowUser = hasUserString;
            }
            // Each channel number in the array the scanner reports marks its sensor as checked.
            // For example, the entries {0,1},{16,17} check those four sensors. The loops use the
            // array's own lower and upper bounds.
            int[,] scannerToDaqChannels = await Scanner.ScannerComm.ReadChannels(Scanner.MaxA2Ds);
            int ySize = scannerToDaqChannels.GetUpperBound(0);
            int xSize = scannerToDaqChannels.GetUpperBound(1);

            for (int y = scannerToDaqChannels.GetLowerBound(0);
                y <= ySize; y++)
            {
                for (int x = scannerToDaqChannels.GetLowerBound(1);
                    x <= xSize; x++)
                {
                    int ch = scannerToDaqChannels[y, x];
                    var sensor = SensorUnderTest(ch);
                    if (sensor != null) sensor.IsChecked = true;
                }
            }
        }
        private Temperature _temperature;
        public Temperature Temperature
        {
            get
            {
                return _temperature;
            }
            set
            {
                if (_temperature == value) return;
                _temperature = value;
                NotifyPropertyChanged("Temperature");
            }
        }
        public Scanner Scanner { get { return (Scanner)Device; } }
        public ScannerSensorViewModel SensorUnderTest(int channelNum)
        {
            // Integer division picks the module and the remainder picks its sensor. For example,
            // with 16 sensors per module, channel 37 maps to module 2, sensor 5. An absent module
            // returns null.
            int moduleNum = (channelNum / Scanner.NumSensorsPerModule);
            if (!ModulesUT[moduleNum].IsPresent) return null;
            return ModulesUT[moduleNum]
                .SensorsUT[channelNum % Scanner.NumSensorsPerModule];
        }
        public async Task MeasureAsync()
        {
            // One retried read returns all channels. Only sensors that are present, enabled and
            // checked are updated, using the scanner's current pressure unit and each sensor's
            // full-scale type.
            var allChannelPressures = await Scanner.ScannerComm.RepeatAsync(() =>
                Scanner.ScannerComm.ReadPressureAllChannels(Scanner.MaxChannels));
            for (int i = 0; i < Scanner.MaxChannels; i++)
            {
                var sensorUt = SensorUnderTest(i);
                if (sensorUt != null && sensorUt.Channel.IsEnabled && sensorUt.IsChecked)
                {
                    sensorUt.Pressure = new Pressure(allChannelPressures[i],
                        sensorUt.Channel.Scanner.PressureUnit, sensorUt.Channel.FullScale.Type);
                }
            }
        }
        public async Task MeasureTemperatureAsync()
        {
            // Scanners without a heater fail here, before any device command is sent.
            if(!Scanner.HasHeater) throw new InvalidOperationException("Scanner does not have a heater");
            var temperature = await Scanner.ScannerComm.RepeatAsync(() =>
                Scanner.ScannerComm.ReadReferenceTemperature());
            Temperature = new Temperature(temperature, Scanner.TemperatureUnit);
        }

        /// <summary>
        /// The array is indexed by channel number and must have at least MaxChannels entries. Only
        /// present, checked sensors take a value.
        /// </summary>
        public void SetPressureValue(double[] pressures)
        {
            for (int i = 0; i < Scanner.MaxChannels; i++)
            {
                var sensorUt = SensorUnderTest(i);
                if (sensorUt != null && sensorUt.IsChecked)
                    sensorUt.SetPressureValue(pressures[i]);
            }
        }

        public void ParsePacket(UdpReceiveResult packet)
        {
            // The counter increments on every call, so the first two packets are dropped before
            // any parsing.
            if (_packetCnt++ < 2) return; //skip first two packets
            var scannerPacket = ScannerPacket.ParseBinaryPacket(packet.Buffer, false, false,
                        TimestampFormat.Seconds, Scanner.MaxA2Ds);
            if (_streamOutput != null)
                _streamOutput.WritePacket(this, scannerPacket);
            foreach (var plot in DeviceDatas)
            {
                plot.Value.AddData(scannerPacket);
            }
            // Only non-temperature packets refresh the sensors. The flag is cleared before the
            // refresh is built, so an Update that arrives meanwhile is served by a later packet.
            if (_updatePending && !scannerPacket.TemperaturePacket)
            {
                lock (_updateLock)
                {
                    _updatePending = false;
                }
                var pressures = new double[Scanner.MaxChannels];
                foreach (var scannerSample in scannerPacket.Samples)
                {
                    for (int i = 0; i < Scanner.MaxA2Ds; i++)
                    {
                        // Reading slot i belongs to channel Channels[i]. When a packet holds
                        // several samples, a later sample overwrites an earlier one for the same
                        // channel, so each channel keeps its last reading.
                        pressures[scannerSample.Channels[i]] = scannerSample.Readings[i];
                    }
                }
                SetPressureValue(pressures);
            }
        }

        public void Update()
        {
            lock (_updateLock)
            {
                _updatePending = true;
            }
        }

        private string GetChannelsList()
        {
            // Returns "*" when every present sensor is checked, and otherwise a comma-separated
            // list of the checked channels. For example, if 0 and 2 are checked and 1 is not, the
            // result is "0,2". Absent modules never clear the all flag.
            bool all = true;
            var sb = new StringBuilder();
            for (int i = 0; i < Scanner.MaxChannels; i++)
            {
                var sensorUt = SensorUnderTest(i);
                if (sensorUt != null && sensorUt.IsChecked)
                {
                    if (sb.Length > 0) sb.Append(",");
                    sb.Append(i.ToString());
                }
                else if (sensorUt != null) all = false;
            }
            if (!all) return sb.ToString();
            return "*";

        }
        /// <summary>
        /// Puts the scanner into command mode, points its stream at the listener port and host
        /// address, and sets the stamps, format and channels. It then sets sampling as the default
        /// mode and returns the scanner's stream channel mapping.
        /// </summary>
        private async Task<int[,]> SetStream(bool streamTemperatures, 
            StreamListener listener)
        {
            _listener = listener;
            var ethernetComm = Scanner.ScannerComm as IEthernetDeviceComm;
            await Scanner.ScannerComm.SetMode(ScannerMode.Command);
            await ethernetComm.SetStreamPort(listener.ListenPort);
            await ethernetComm.SetStreamAddress(_hostIP);
            await Scanner.ScannerComm.SetSyncStamp(false);
            await Scanner.ScannerComm.SetSyncStamp(true);
            await Scanner.ScannerComm.SetAddressStamp(false);
            await Scanner.ScannerComm.SetStatusStamp(StatusStamp.None);
            await Scanner.ScannerComm.SetTimeStamp(TimestampFormat.Seconds);
            if (streamTemperatures)
            {
                await Scanner.ScannerComm.SetFormat(ScannerStreamFormat.BinaryWithTemperatures);
            }
            else
            {
                await Scanner.ScannerComm.SetFormat(ScannerStreamFormat.Binary);
            }

            var selectedChannels = GetChannelsList();
            var streamingChannels =
                await Scanner.ScannerComm.SetChannels(selectedChannels, Scanner.MaxA2Ds);
            await Scanner.ScannerComm.SetDefaultMode(ScannerMode.Sampling);
            // Registering last means packets from this endpoint reach ParsePacket only after the
            // configuration is complete.
            listener.AddListener(ethernetComm.EndPoint, this);

            return streamingChannels;
        }
        public override async Task StreamAsync(StreamOutput streamOutput, bool plot,
            bool withTemperatures, StreamListener listener, TemperatureUnit tUnit, PressureUnit pUnit)
        {
            // ParsePacket reads this field for every packet; null means packets are not written to
            // any output.
            _streamOutput = streamOutput;
            var streamingChannels = await SetStream(withTemperatures, listener);
            if (_streamOutput != null)
            {
                _streamOutput.AddDevice(this, streamingChannels);
            }
            if (plot)
            {
                // The untimed stream gives its charts a time range of 1.
                if (plot) InitCharts(withTemperatures, 1, tUnit, pUnit);
            }
            await EthernetCommands.StreamPressures(Scanner.ScannerComm as EthernetScannerComm);
        }

        public override async Task StreamAsync(StreamOutput streamOutput, bool plot,
            bool withTemperatures, StreamListener listener, TimeSpan time, TemperatureUnit tUnit, PressureUnit pUnit)
        {
            _streamOutput = streamOutput;
            var streamingChannels = await SetStream(withTemperatures, listener);
            if (_streamOutput != null)
            {
                _streamOutput.AddDevice(this, streamingChannels);
            }
            // The duration is rounded to whole seconds with banker's rounding, for example 2.5 s
            // becomes 2 and 90.6 s becomes 91. The result sets both the chart range and the stream
            // length.
            int seconds = (int)Math.Round(time.TotalSeconds);
            if (plot)
            {
                if (plot) InitCharts(withTemperatures, seconds, tUnit, pUnit);
            }
            await Scanner.ScannerComm.StreamPressures(seconds);
        }

		public override async Task StopStreamAsync()
		{
			// Only an Ethernet comm is stopped here. A disposed comm is ignored, so the listener
			// is still removed.
			if (Scanner.ScannerComm is EthernetScannerComm ethernetComm)
			{
				try
				{
					await Scanner.ScannerComm.StreamPressures(0);
				}
				catch (ObjectDisposedException)
				{
					// just ignore it if the comm has already been disposed
				}
				if (_listener != null)
				{
					_listener.RemoveListener(ethernetComm.EndPoint);
				}
			}
		}

        public override async Task SetPressureUnitAsync(PressureUnit unit)
        {
            // The local unit is stored first because MeasureAsync builds each Pressure from
            // Scanner.PressureUnit, so the re-read shows values in the new unit.
            Scanner.PressureUnit = unit;
            await Scanner.SetPressureUnitAsync(unit);
            await MeasureAsync();
        }

        public override async Task SetTemperatureUnitAsync(TemperatureUnit unit)
        {
            Scanner.TemperatureUnit = unit;
            await Scanner.SetTemperatureUnitAsync(unit);
        }

        public override void UpdateDates()
        {
            foreach (var module in ModulesUT)
            {
                module.UpdateDates();
            }
        }

        public override object Thumbnail
        {
            get { return MainViewModel.ScannerThumbnail; }
        }

        public ScannerDataViewModel PlotDeviceData(int timeRange, Unit unit)
        {
            return MainViewModel.PlotDevice(this, timeRange, unit) as ScannerDataViewModel;
        }

        public bool PressureRateSet { get; set; }
        public bool TempTimeSet { get; set; }

        /// <summary>
        /// Each chart is created at most once per dimension and hooked to PlotRemoved. A
        /// temperature chart is created only when temperatures are streamed. ClearData runs on
        /// every call with the current units.
        /// </summary>
        private void InitCharts(bool withTemperatures, int seconds, TemperatureUnit tUnit, PressureUnit pUnit)
        { 
            if (withTemperatures && !DeviceDatas.ContainsKey(Dimension.Temperature))
            {
                var plot = PlotDeviceData(seconds, tUnit);
                plot.DevicesChart.ItemRemoved += PlotRemoved;
                DeviceDatas.Add(Dimension.Temperature, plot);
            }

            if (!DeviceDatas.ContainsKey(Dimension.Pressure))
            {
                var plot = PlotDeviceData(seconds, pUnit);
                plot.DevicesChart.ItemRemoved += PlotRemoved;
                DeviceDatas.Add(Dimension.Pressure, plot);
            }

            ClearData(tUnit, pUnit);
        }
    }
}
