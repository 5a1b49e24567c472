/*
 * Wraps one scanner view model as a measurement that the shared measurement base can drive,
 * forwarding every measure, stream, unit, date and Modbus call to that scanner. Instances come
 * only from Create. Create builds the object with an empty device collection, initializes the
 * scanner view model, adds it to the collection and copies its Modbus lock status. ScannerUT, and
 * every override that uses it, depends on that collection entry, so none of them can be used until
 * Create has finished.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using System.Linq;

namespace Ixbelio.Daq
{
    public class ScannerMeasurementViewModel : DevicesMeasurementViewModel
    {
        /// <summary>
        /// The constructor is private, so this is the only way to get an instance, and awaiting it
        /// ensures the collection already holds the scanner.
        /// </summary>
        public static async Task<ScannerMeasurementViewModel> Create(ScannerViewModel scannerVM, bool closeOnEmpty)
        {
            var vm = new ScannerMeasurementViewModel(scannerVM.Scanner, closeOnEmpty);
            await vm.InitializeAsync(scannerVM);
            return vm;
        }
        private ScannerMeasurementViewModel(Scanner scanner, bool closeOnEmpty)
            : base(closeOnEmpty, new ObservableCollection<DeviceViewModel>())
        {
            
        }
        private async Task InitializeAsync(ScannerViewModel scannerVM)
        {
            await scannerVM.InitialiezAsync();
            // The scanner is initialized before it is added, so it joins the collection with its
            // module and sensor view models already built and its configured channels already
            // checked.
            Add(scannerVM);
            ModbusLockStatus = scannerVM.ModbusLockStatus;
        }

        public ScannerViewModel ScannerUT
        { 
            get { 
                // First throws if the collection is still empty, and the cast gives null if the
                // first item is not a ScannerViewModel.
                return Collection.First() as ScannerViewModel; 
            } 
        }

        public override string Name
        {
            get
            {
                return ScannerUT.Scanner.SerialNumber;
            }
        }

        public override async Task MeasureAsync()
        {
            await ScannerUT.MeasureAsync();
        }

        public override void Update()
        {
            ScannerUT.Update();
        }

        public override async Task StreamAsync(StreamOutput streamOutput,
            bool plot, bool streamTemperatures, StreamListener listener, TemperatureUnit tUnit, PressureUnit pUnit)
        {
            await ScannerUT.StreamAsync(streamOutput, plot, streamTemperatures, listener, tUnit, pUnit);
        }

        public override async Task StreamAsync(StreamOutput streamOutput,
            bool plot, bool streamTemperatures, StreamListener listener, System.TimeSpan time, TemperatureUnit tUnit, PressureUnit pUnit)
        {
            await ScannerUT.StreamAsync(streamOutput, plot, streamTemperatures, listener, time, tUnit, pUnit);
        }

        public override async Task StopStreamAsync()
        {
            await ScannerUT.StopStreamAsync();
        }

        public override async Task SetPressureUnit(PressureUnit unit)
        {
            await ScannerUT.SetPressureUnitAsync(unit);
        }

        public override async Task SetTemperatureUnit(TemperatureUnit unit)
        {
            await ScannerUT.SetTemperatureUnitAsync(unit);
        }

        public override void UpdateDates()
        {
            ScannerUT.UpdateDates();
        }

        public override async Task UnlockModbus()
        {
            await ScannerUT.UnlockModbus();
            // The lock flag is cleared only after the awaited unlock returns, so an exception from
            // the device leaves the previous status in place.
            ModbusLockStatus = false;
        }
    }
}
