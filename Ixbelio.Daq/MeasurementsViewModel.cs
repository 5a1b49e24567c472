using Ixbelio.Framework;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;

namespace Ixbelio.Daq
{
    /// <summary>
    /// View model of the Meaurements window.
    /// </summary>
    public class MeasurementsViewModel : WindowCollectionViewModel<DevicesMeasurementViewModel>
    {
        #region Fields

        private RelayCommand _unlockModbusCommand;
        private RelayCommand _startStreamCommand;
        private RelayCommand _stopStreamCommand;
        /// <summary>
        /// Ticks every second. It is restarted only after each tick's reading has completed.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private StreamListener _listener;
        private StreamOutput _output;
        private bool _isStreaming;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementsViewModel"/> class.
        /// </summary>
        /// <param name="closeOnEmpty">If <c>true</c>, close the window when the collection becomes empty.</param>
        public MeasurementsViewModel(bool closeOnEmpty)
            : base(closeOnEmpty, new MeasurementCollectionViewModel(closeOnEmpty))
        {
            this.Name = "Devices - Ixbelio DAQ";
            // When a tab closes, its devices go back to Found so they can be opened again.
            MeasurementCollection.ItemAdded += (s, e) => e.Item.Closed += (item, a) =>
            {
                foreach (var device in ((DevicesMeasurementViewModel)item).DevicesUT)
                    device.Status = DeviceStatus.Found;
            };
            _timer.Tick += TimerTick;
            _timer.Start();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets the measurement collection.
        /// </summary>
        public MeasurementCollectionViewModel MeasurementCollection
        {
            get { return base.Collection as MeasurementCollectionViewModel; }
        }

        /// <summary>
        /// Unlocks the modbus.
        /// </summary>
        public System.Windows.Input.ICommand UnlockModbusCommand
        {
            get
            {
                if (_unlockModbusCommand == null)
                    _unlockModbusCommand = new RelayCommand(x => UnlockModbus(),
                                                            x => MeasurementCollection.SelectedDevicesMeasurement != null && MeasurementCollection.SelectedDevicesMeasurement.ModbusLockStatus);

                return _unlockModbusCommand;
            }
        }

        /// <summary>
        /// Gets or sets whether a stream runs until stopped (else for StreamTime_s); only Ethernet devices can be stopped.
        /// </summary>
        public bool StreamForever { get; set; } = true;

        public int StreamTime_s { get; set; } = 10;

        public bool IsStreaming
        {
            get { return _isStreaming; }
            private set
            {
                _isStreaming = value;
                NotifyPropertyChanged();
                WindowController.RefreshCommandStatus();
            }
        }

        public ICommand StartStreamCommand => _startStreamCommand ?? (_startStreamCommand = new RelayCommand(x => NotifyTaskCompletion.Create(StartStreamAsync()),
            x => !IsStreaming && MeasurementCollection.Count > 0 && (!StreamForever || MeasurementCollection.DevicesMeasurement.All(m => m.IsFullDuplex))));

        public ICommand StopStreamCommand => _stopStreamCommand ?? (_stopStreamCommand = new RelayCommand(x => MeasurementCollection.StopStream(), x => IsStreaming));

        #endregion Properties

        /// <summary>
        /// Stops the readings and the stream, and closes the measurements: their devices can be opened again.
        /// </summary>
        public override void CloseViewModel(object sender, EventArgs e)
        {
            // The timer is stopped first so no reading starts while the window closes.
            _timer.Stop();
            if (IsStreaming)
                MeasurementCollection.StopStream();
            // The list is copied before closing, so closing measurements never changes the
            // sequence being looped over.
            var measurements = MeasurementCollection.DevicesMeasurement.ToList();
            base.CloseViewModel(sender, e);
            foreach (var measurement in measurements)
                measurement.CloseCommand.Execute(null);
        }

        #region Private Methods

        /// <summary>
        /// Unlocks the modbus.
        /// </summary>
        private void UnlockModbus()
        {
            if (MeasurementCollection.SelectedDevicesMeasurement == null)
            {
                return;
            }

            if (MeasurementCollection.SelectedDevicesMeasurement is ScannerMeasurementViewModel)
            {
                WindowController.Show(new UnlockModbusScannerViewModel((ScannerMeasurementViewModel)MeasurementCollection.SelectedDevicesMeasurement));
            }
        }

        /// <summary>
        /// Live readings each second: read by command, or while streaming from the next packet.
        /// </summary>
        private async void TimerTick(object sender, EventArgs e)
        {
            // Stopped during the reading so a slow read cannot overlap the next tick.
            _timer.Stop();
            // Any exception from a reading is swallowed, so one failed tick does not stop the
            // polling.
            try
            {
                if (IsStreaming)
                    MeasurementCollection.Update();
                else
                    await MeasurementCollection.MeasureAsync();
            }
            catch
            {
            }
            // A closed window stops polling here.
            if (IsOpen)
                _timer.Start();
        }

        /// <summary>
        /// Streams the devices, to a directory of CSV files or an xlsx file as UserOptions.StreamOutput says;
        /// the stream ends when the listener times out (the devices stopped).
        /// </summary>
        private async Task StartStreamAsync()
        {
            var temperature = UserOptions.StreamTemperature;
            var csv = UserOptions.StreamOutput == StreamOutputFile.Csv;
            // Cleared so a stream without a file does not reuse the previous stream's output.
            _output = null;
            if (UserOptions.StreamOutput != StreamOutputFile.None)
            {
                var path = StreamPath(csv);
                // A cancelled dialog means no stream starts, and IsStreaming stays false.
                if (path == null)
                    return;
                _output = csv ? (StreamOutput)new CsvDirectoryOutput(temperature, path) : new XlsxOutput(temperature, path);
            }
            _listener = new StreamListener(UserOptions.StreamPort);
            // Runs on the UI thread because EndStream raises property changes. The listener check
            // keeps a timeout from an earlier stream's listener from ending the current one.
            _listener.TimedOut += (s, e) => WindowController.Dispatch(() => { if (s == _listener) EndStream(); });
            // Set before the stream starts, so Start is disabled and Stop is enabled during
            // startup.
            IsStreaming = true;
            try
            {
                await MeasurementCollection.Stream(StreamForever, TimeSpan.FromSeconds(StreamTime_s), UserOptions.StreamPlot, temperature,
                    _output, _listener, MeasurementCollection.TemperatureUnit, MeasurementCollection.PressureUnit);
            }
            catch
            {
                // On failure all streams are stopped and the listener and output released. The
                // exception is then rethrown to the caller.
                MeasurementCollection.StopStream();
                EndStream();
                throw;
            }
        }

        private void EndStream()
        {
            // Requires a listener, so it may run only once per stream.
            _listener.Dispose();
            _listener = null;
            _output?.Dispose();
            IsStreaming = false;
        }

        /// <summary>
        /// Asks for the stream's directory (CSV) or file (xlsx), in the default directory if set; null if cancelled.
        /// </summary>
        private static string StreamPath(bool directory)
        {
            var dlg = WindowController.CreateFileDialog(FileDialogType.Save);
            dlg.Title = "Stream to";
            dlg.Filter = "Excel file|*.xlsx";
            dlg.DefaultExt = "xlsx";
            if (UserOptions.StreamSetDefaultDir)
                dlg.InitialDirectory = UserOptions.StreamDefaultDir;
            // Only a true dialog result gives a path; false or null returns null.
            return (directory ? WindowController.ShowFolderDialog(dlg) : WindowController.ShowFileDialog(dlg)) == true ? dlg.FileName : null;
        }

        #endregion Private Methods
    }
}
