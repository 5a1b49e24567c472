/*
 * Drives one DAQ device in the view: it discovers its sensors, polls their readings, configures
 * and runs streaming, and keeps a tri-state check-all flag in step with the per-sensor boxes.
 * InitializeAsync starts LoadSensors. While any channel still reports Reserved, LoadSensors shows
 * a readiness count and re-runs itself from a one-second timer. Once the device is ready, it
 * builds the sensor lists and takes a first measurement. Streaming goes through SetStream, which
 * programs the device in a fixed order and registers this object with a StreamListener, after
 * which packets arrive in ParsePacket and feed the stream output, the charts and the FFT view.
 * Update and ParsePacket share a lock-guarded flag that copies one packet's values into the sensor
 * readings.
 */
using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Measurement;
using Ixbelio.WpfControls;
using System.Timers;
using System.Net;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Media.Imaging;
using Ixbelio.Utilities;
using System.Windows.Threading;

namespace Ixbelio.Daq
{
    public class DaqViewModel : DeviceViewModel, IStreamParser, IDisposable
    {
        /// <summary>
        /// Host address that Ethernet devices are told to stream to in SetStream.
        /// </summary>
        private readonly IPAddress _hostIP;
        private StreamListener _listener;

        private System.Timers.Timer _pendingTimer;
        /// <summary>
        /// Set by Update and cleared by ParsePacket, each under _updateLock; while it is set, the
        /// next parsed packet is copied into the sensor outputs.
        /// </summary>
        public bool _updatePending = false;

        public ObservableCollection<DaqSensorViewModel> SensorsUT { get; private set; }
        public ObservableCollection<DaqSensorViewModel> SensorsGUIOnly { get; private set; }
        /// <summary>
        /// Builds a new collection on every read, with real sensors first and GUI-only placeholders
        /// after. The setter ignores its value and only raises a change notification.
        /// </summary>
        public ObservableCollection<DaqSensorViewModel> SensorsUTAll
        {
            get
            {
                var sensorsAll = new ObservableCollection<DaqSensorViewModel>();
                sensorsAll.Clear();
                foreach(var sensor in SensorsUT)
                    sensorsAll.Add(sensor);
                foreach(var sensor in SensorsGUIOnly)
                    sensorsAll.Add(sensor);
                return sensorsAll;
            }
            set { NotifyPropertyChanged("SensorsUTAll"); }
        }
        
        public DaqViewModel(Daq daq, DeviceGroupViewModel group, IPAddress hostIP = null)
            :base(daq, group)
        {
            _hostIP = hostIP;
            // Chart data is added later by InitCharts, keyed by dimension.
            this.DeviceDatas.Clear();
            this.SensorsUT = new ObservableCollection<DaqSensorViewModel>();
            this.SensorsGUIOnly = new ObservableCollection<DaqSensorViewModel>();
        }

        public async Task InitializeAsync()
        {
            // MaxReady starts one above the channel count; the not-ready branch of LoadSensors
            // lowers it once it can count channels without sensors.
            IsReady = false;
            MaxReady = this.Daq.MaxChannels.Value + 1;
            await LoadSensors();
        }

        /// <summary>
        /// Latches: once true it stays true, because later calls skip the Reserved test. If reading
        /// sensor types throws, it keeps its previous value.
        /// </summary>
        private bool isReady = false;
        private async Task LoadSensors()
        {
            try
            {
                try
                {
                    // A channel whose sensor type reads as Reserved means the device is not ready
                    // yet; the check is repeated from the timer armed in the else branch.
                    if((await this.Daq.DaqComm.ReadSensorTypeAllChannels(this.Daq.MaxChannels.Value)).Where(st => st.Class == SensorClass.Reserved).Count() != 0 && !isReady)
                    {
                        isReady = false;
                    }
                    else
                        isReady = true;
                }
                catch { }

                if(isReady)
                {
                    // Stops the polling timer left by earlier not-ready passes.
                    if(_pendingTimer != null)
                    {
                        _pendingTimer.Dispose();
                    }

                    await this.Daq.InitializeSensors();

                    this.SensorsUT.Clear();
                    this.SensorsGUIOnly.Clear();

                    int[] channelArray = new int[this.Daq.NumChannels.Value];

                    // Each sensor's view model is created with its own device read, then
                    // subscribed so later check changes update _numChecked.
                    for (int i = 0; i < this.Daq.Sensors.Count; i++)
                    {
                        DaqSensor sensor = this.Daq.Sensors[i];
                        var sensorUT = await DaqSensorViewModel.Create(sensor);
                        sensorUT.CheckedChanged += new EventHandler<ParameterEventArgs<bool>>(SensorCheckedChanged);
                        SensorsUT.Add(sensorUT);
                        channelArray[i] = sensor.ChannelNumber;
                    }
                    // Counts afresh because the IsChecked changes made during creation happened
                    // before subscription.
                    _numChecked = SensorsUT.Count(s => s.IsChecked);

                    // Every channel number from 0 to MaxChannels-1 that has no real sensor gets a
                    // placeholder built without device access, so the view shows every channel.
                    // Placeholders are not subscribed and never affect _numChecked.
                    if(  this.SensorsUT.Count() < Daq.MaxChannels)
                    {
                        for(int i = 0; i <  Daq.MaxChannels; i++)
                        {
                            if(this.SensorsUT.All(p => p.Channel.ChannelNumber != i))
                            {
                                var guiOnlySensor = await DaqSensorViewModel.Create(new DaqSensor(null, i, true), true);
                                SensorsGUIOnly.Add(guiOnlySensor);
                                guiOnlySensor.IsChecked = false;
                            }
                        }
                    }

                    NotifyPropertyChanged("SensorsUT");
                    NotifyPropertyChanged("SensorsGUIOnly");
                    NotifyPropertyChanged("SensorsUTAll");

                    // Up to ten measurement attempts, 500 ms apart. The filter swallows every
                    // failure except a TimeoutException on the tenth attempt, which escapes to the
                    // outer catch. Any other failure on the last attempt ends the loop with meas
                    // false and IsReady left false.
                    bool meas = false;
                    for(int count = 0; count < 10 && !meas; count++)
                    {
                        try
                        {
                            await MeasureAsync();
                            meas = true;

                            this.IsReady = isReady;
                        }
                        catch(Exception ex) when (count < 9 || !(ex is TimeoutException)) { await Task.Delay(500); }
                    }
                    if(!meas)
                        return;
                }
                else
                {
                    // Not ready: computes progress for the view. With 8 channels, 2 reading
                    // NoSensor and 3 Reserved, MaxReady is 6 and NumReady is 3. Read errors are
                    // ignored so the timer still starts.
                    if ( this.Daq.MaxChannels > 0)
                    {
                        try
                        {
                            int numReady;
                            var st = await this.Daq.DaqComm.ReadSensorTypeAllChannels(this.Daq.MaxChannels.Value);
                            numReady = st.Where(s => s.Class == SensorClass.Reserved).Count();

                            var res = await this.Daq.DaqComm.ReadSensorTypeAllChannels(this.Daq.MaxChannels.Value);
                            var nonConnect = res.Where(s => s.Class == SensorClass.NoSensor).Count();
                            MaxReady = this.Daq.MaxChannels.Value - nonConnect;
                            NumReady = MaxReady - numReady;
                        }
                        catch(Exception) { }
                    }

                    // Each not-ready pass arms a new one-second timer that re-runs LoadSensors.
                    _pendingTimer = new System.Timers.Timer() { Interval = 1000 };
                    _pendingTimer.Elapsed += _pendingTimer_Elapsed;
                    _pendingTimer.Start();
                }
            }
            catch(TimeoutException tex)
            {
                // A timeout here means the device stopped answering: after the error box the
                // application restarts itself and shuts down this instance.
                var msg = string.Format("Ixbelio DAQ has lost connection with the device.", Environment.NewLine);
                WindowController.Show(new MessageViewModel(msg, "Error", MessageButtons.OKCancel, MessageIcon.Error), true);
                System.Windows.Forms.Application.Restart();
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Stops the timer first so each timer triggers a single reload, then hands LoadSensors to
        /// WindowController.Dispatch.
        /// </summary>
        private void _pendingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _pendingTimer.Stop();
            WindowController.Dispatch(async () => { await LoadSensors(); });
        }

        public Daq Daq => (Daq)this.Device;

        bool _isReady { get; set; }
        public bool IsReady
        {
            get { return _isReady; }
            set { _isReady = value; NotifyPropertyChanged("IsReady"); }
        }

        int _numReady;
        public int NumReady
        {
            get { return _numReady; }
            set { _numReady = value; NotifyPropertyChanged("NumReady"); }
        }

        int _maxReady;
        public int MaxReady
        {
            get { return _maxReady; }
            set { _maxReady = value; NotifyPropertyChanged("MaxReady"); }
        }

        /// <summary>
        /// Indexes SensorsUT by list position, which follows the order of Daq.Sensors.
        /// </summary>
        public DaqSensorViewModel SensorUnderTest(int channelNum) => SensorsUT[channelNum];

        /// <summary>
        /// _numChecked counts checked real sensors, _checking suppresses that counting while
        /// CheckAll sets every sensor, and _isChecked is true, false, or null for a mix.
        /// </summary>
        int _numChecked = 0;
        bool _checking = false;
        bool? _isChecked = true;
        /// <summary>
        /// Setting the current value does nothing. Setting null reaches CheckAll, which ignores it,
        /// so only true or false change the sensors.
        /// </summary>
        public bool? IsChecked
        {
            get { return _isChecked; }
            set
            {
                if(value == this._isChecked)
                    return;

                CheckAll(value);
                NotifyPropertyChanged("IsChecked");
            }
        }
      
        /// <summary>
        /// Skips devices with no channels. The all-channel read is indexed by each sensor's channel
        /// number, and only enabled, checked sensors get new values, in the device's current units.
        /// </summary>
        public async Task MeasureAsync()
        {
            double[] values;

            if(this.Daq.MaxChannels == 0)
                return;

            values = await this.Daq.DaqComm.RepeatAsync<double[]>(() =>
                {
                    return this.Daq.DaqComm.ReadOutputAllChannels((int)this.Daq.MaxChannels);
                });

                foreach (DaqSensorViewModel sensorUT in SensorsUT)
                {
                    if (sensorUT.Channel.IsEnabled && sensorUT.IsChecked)
                    {
                        if (sensorUT.Channel.Class == SensorClass.Voltage)
                            sensorUT.Output = new Voltage(values[sensorUT.Channel.ChannelNumber], VoltageUnit.Volt);
                        else if (sensorUT.Channel.Class == SensorClass.Temperature)
                            sensorUT.Output = new Temperature(values[sensorUT.Channel.ChannelNumber], this.Device.TemperatureUnit);
                        else
                            sensorUT.Output = new Pressure(values[sensorUT.Channel.ChannelNumber], this.Device.PressureUnit, sensorUT.Channel.PressureType);
                    }
                }
        }

        /// <summary>
        /// Expects one value per channel number, so the array must reach the highest channel number
        /// in SensorsUT. Unlike MeasureAsync, it updates every sensor, checked or not.
        /// </summary>
        public void SetOutputValue(double[] pressures)
        {
            foreach (DaqSensorViewModel sensorUT in SensorsUT)
                sensorUT.SetOutputValue(pressures[sensorUT.Channel.ChannelNumber]);
        }

        /// <summary>
        /// Parses a packet holding samples for every channel and forwards it to the stream writer,
        /// each chart and the FFT view. When Update has asked for it, the first sample row also
        /// becomes the sensors' displayed values, once per request.
        /// </summary>
        public void ParsePacket(UdpReceiveResult packet)
        {
            var daqPacket = DaqPacket.ParseBinaryAllSample(packet.Buffer, this.Daq.MaxChannels.Value);

            if(_streamOutput != null)
                _streamOutput.WritePacket(this, daqPacket);

            foreach (var deviceData in DeviceDatas)
                deviceData.Value.AddData(daqPacket);
                    
            if(DeviceFft != null)
                DeviceFft.AddData(daqPacket);

            if(_updatePending)
            {
                lock(_updateLock)
                {
                    _updatePending = false;
                }

                SetOutputValue(daqPacket.Values[0]);
            }
        }

        public object _updateLock = new object();
        /// <summary>
        /// Only raises the flag; the values change on the next packet that ParsePacket handles.
        /// </summary>
        public void Update()
        {
            lock(_updateLock)
            {
                _updatePending = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        private bool disposedValue = false;
        /// <summary>
        /// Disposes the pending timer at most once; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!disposedValue)
            {
                if(disposing)
                {
                    if(_pendingTimer != null)
                        _pendingTimer.Dispose();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Steps run in this order, each retried through RepeatAsync: program mode, transport
        /// setup, stream format, single-channel default mode, then for Ethernet a comm reset with
        /// 4000, and finally listener registration. For serial links the packet size is 12 plus 4
        /// bytes and 4 per channel for each sample, so 10 samples on 8 channels give 12 + 10 × 36 =
        /// 372, or 12 + 11 × 36 = 408 when temperatures count one extra sample.
        /// </summary>
        private async Task<DaqSensorViewModel[]> SetStream(bool streamTemperatures, StreamListener listener, bool withTemperatures)
        {
            _listener = listener;
            int packetSize = 0;

            await this.Daq.DaqComm.RepeatAsync(async () => { await this.Daq.DaqComm.SetProgramMode(); });
            // Ethernet devices are told where to send the stream: the listener's port and the host
            // address given to the constructor.
            if(this.Daq.DaqComm is IEthernetDeviceComm)
            {
                var ethernetComm = this.Daq.DaqComm as IEthernetDeviceComm;
                await this.Daq.DaqComm.RepeatAsync(() =>
                    {
                        return EthernetCommands.SetStreamPort(ethernetComm, this._listener.ListenPort);
                    });
                await this.Daq.DaqComm.RepeatAsync(() =>
                    {
                        return EthernetCommands.SetStreamAddress(ethernetComm, this._hostIP);
                    });
            }
            else if(this.Daq.DaqComm is ISerialDeviceComm)
            {
                var numSamples = await this.Daq.DaqComm.RepeatAsync(() =>
                    {
                        return this.Daq.DaqComm.GetSamplesPerPacket();
                    });
                    if(withTemperatures)
                        packetSize = 12 + (numSamples + 1) * (4 + (4 * this.Daq.MaxChannels.Value));
                    else
                        packetSize = 12 + numSamples * (4 + (4 * this.Daq.MaxChannels.Value));

            }

            if(streamTemperatures)
            {
                await this.Daq.DaqComm.RepeatAsync(async () =>
                    {
                        await this.Daq.DaqComm.SetFormat(DaqStreamFormat.WithTemperatures);
                    });
            }
            else
            {
                await this.Daq.DaqComm.RepeatAsync(async () =>
                    {
                        await this.Daq.DaqComm.SetFormat(DaqStreamFormat.WithoutTemperatures);
                    });
            }

            await this.Daq.DaqComm.RepeatAsync(async () =>
                {
                    await this.Daq.DaqComm.SetDefaultMode(DaqMode.SingleChannel);
                });

            if(this.Daq.DaqComm is IEthernetDeviceComm) 
            {
                await this.Daq.DaqComm.RepeatAsync(async () =>
                    {
                        await this.Daq.DaqComm.CommReset(4000);
                    });
            }

            if(this.Daq.DaqComm is IEthernetDeviceComm)
                _listener.AddListener((Daq.DaqComm as IEthernetDeviceComm).EndPoint, this);
            else if(this.Daq.DaqComm is ISerialDeviceComm)
                _listener.AddListener(this.Daq.DaqComm as ISerialStreamerDeviceComm, this, packetSize);
            
            // Returns the sensors that will carry data, for registration with the stream output.
            return SensorsUT.Where(s => s.Channel.IsEnabled && s.IsChecked).ToArray();
        }

        /// <summary>
        /// Starts an open-ended stream with a one-second chart range. Both StreamAsync overloads
        /// pass withTemperatures to SetStream for both the format and the packet size.
        /// </summary>
        public override async Task StreamAsync(StreamOutput streamOutput, bool plot, bool withTemperatures, StreamListener listener, TemperatureUnit tUnit, PressureUnit pUnit)
        {
            _streamOutput = streamOutput;
            var enabled = await SetStream(withTemperatures, listener, withTemperatures);

            if(_streamOutput != null)
                _streamOutput.AddDevice(this, enabled);

            if(plot)
                InitCharts(withTemperatures, 1, tUnit, pUnit);

            await EthernetCommands.StreamPressures(this.Daq.DaqComm);
        }

        /// <summary>
        /// Timed stream: the duration is rounded to whole seconds, so 2.6 s becomes 3, and that
        /// count sets both the chart range and the stream length.
        /// </summary>
        public override async Task StreamAsync(StreamOutput streamOutput, bool plot, bool withTemperatures, StreamListener listener, TimeSpan time, TemperatureUnit tUnit, PressureUnit pUnit)
        {
            _streamOutput = streamOutput;
            var seconds = (int)Math.Round(time.TotalSeconds);
            var enabled = await SetStream(withTemperatures, listener, withTemperatures);

            if(_streamOutput != null)
                _streamOutput.AddDevice(this, enabled);

            if(plot)
                InitCharts(withTemperatures, seconds, tUnit, pUnit);

            await this.Daq.DaqComm.StreamPressures(seconds);
        }

        /// <summary>
        /// Sends a stream request of zero, ignoring ObjectDisposedException from a comm that is
        /// already torn down. It then removes the Ethernet endpoint from the listener.
        /// </summary>
        public override async Task StopStreamAsync()
        {
            var ethernetComm = this.Daq.DaqComm as IEthernetDeviceComm;        
            try { await this.Daq.DaqComm.StreamPressures(0); }
            catch(ObjectDisposedException) { }         
            if(ethernetComm != null)
            {
                if(_listener != null)
                    _listener.RemoveListener(ethernetComm.EndPoint);
            }
        }

        /// <summary>
        /// The unit is stored locally at once. The device is changed and re-read only when ready,
        /// with a 500 ms pause before the new reading.
        /// </summary>
        public override async Task SetPressureUnitAsync(PressureUnit unit)
        {
            this.Daq.PressureUnit = unit;
            if(IsReady)
            {        
                await this.Daq.SetPressureUnitAsync(unit);
                await Task.Delay(500);
                await MeasureAsync();
            }
        }

        /// <summary>
        /// Works like SetPressureUnitAsync but re-reads without a pause.
        /// </summary>
        public override async Task SetTemperatureUnitAsync(TemperatureUnit unit)
        {
            this.Daq.TemperatureUnit = unit;
            if(IsReady)
            {
                await this.Daq.SetTemperatureUnitAsync(unit);
                await MeasureAsync();
            }
        }

        public override void UpdateDates()
        {
            foreach(var sensorUT in SensorsUT)
                sensorUT.UpdateDates();
        }

        /// <summary>
        /// KDaq devices get their own thumbnail; every other Daq uses the other one.
        /// </summary>
        public override object Thumbnail
        {
            get { return (this.Daq is KDaq) ? MainViewModel.KDaqThumbnail : MainViewModel.KipsThumbnail; }
        }

        public DaqDataViewModel PlotDeviceData(int timeRange, Unit unit)
        {
            return MainViewModel.PlotDevice(this, timeRange, unit) as DaqDataViewModel;
        }

        public bool PressureRateSet { get; set; }
        public bool TempTimeSet { get; set; }

        /// <summary>
        /// Keeps the tri-state check-all value in step with the per-sensor boxes. With 4 sensors, 0
        /// checked gives false, 4 gives true and 3 gives null. It writes the field directly so the
        /// IsChecked setter, and with it CheckAll, is not run.
        /// </summary>
        private void SensorCheckedChanged(object sender, ParameterEventArgs<bool> e)
        {
            if(_checking)
                return;

            if(e.Parameter) { _numChecked++;}
            else { _numChecked--; }

            if(_numChecked == 0)
                this._isChecked = false;
            else if(_numChecked == SensorsUT.Count)
                this._isChecked = true;
            else
                this._isChecked = null;

            NotifyPropertyChanged("IsChecked");
        }
        /// <summary>
        /// Raises _checking around the loop so SensorCheckedChanged ignores the per-sensor events,
        /// then sets the count in one step afterwards.
        /// </summary>
        private void CheckAll(bool? isChecked)
        {
            if(isChecked == null)
                return;

            _checking = true;
            foreach(var sensor in SensorsUT)
                sensor.IsChecked = (bool)isChecked;
            _checking = false;

            _isChecked = (bool)isChecked;
            NotifyPropertyChanged("IsChecked");

            _numChecked = (bool)isChecked ? SensorsUT.Count : 0;
        }

        /// <summary>
        /// Creates at most one chart per dimension, and only for checked sensors. Pressure sensors
        /// get a pressure chart, and voltage sensors a voltage chart. Temperature sensors get a
        /// temperature chart, as do pressure sensors when temperatures are streamed. Each new
        /// chart's ItemRemoved is wired to PlotRemoved before ClearData is called with the given
        /// units.
        /// </summary>
        private void InitCharts(bool withTemperatures, int seconds, TemperatureUnit tUnit, PressureUnit pUnit)
        {
            foreach (DaqSensorViewModel sensorUT in SensorsUT)
            {
                if (sensorUT.IsChecked)
                {
                    if ((sensorUT.Channel.Class == SensorClass.Pressure) && !DeviceDatas.ContainsKey(Dimension.Pressure))
                    {
                        var deviceData = PlotDeviceData(seconds, pUnit);
                        deviceData.DevicesChart.ItemRemoved += new EventHandler<CollectionEventArgs<DeviceDataViewModel>>(PlotRemoved);
                        DeviceDatas.Add(Dimension.Pressure, deviceData);

                    }
                    if((withTemperatures && sensorUT.Channel.Class == SensorClass.Pressure) || sensorUT.Channel.Class == SensorClass.Temperature)
                    {
                        if(!DeviceDatas.ContainsKey(Dimension.Temperature))
                        {
                            var deviceData = PlotDeviceData(seconds, tUnit);
                            deviceData.DevicesChart.ItemRemoved += new EventHandler<CollectionEventArgs<DeviceDataViewModel>>(PlotRemoved);
                            DeviceDatas.Add(Dimension.Temperature, deviceData);
                        }
                    }
                    if (sensorUT.Channel.Class == SensorClass.Voltage && !DeviceDatas.ContainsKey(Dimension.Voltage))
                    {
                        var deviceData = PlotDeviceData(seconds, VoltageUnit.Volt);
                        deviceData.DevicesChart.ItemRemoved += new EventHandler<CollectionEventArgs<DeviceDataViewModel>>(PlotRemoved);
                        DeviceDatas.Add(Dimension.Voltage, deviceData);
                    }
                }
            }

            ClearData(tUnit, pUnit);
        }
    }    
}
