/*
 * Wraps a single DAQ device as a measurement and passes every measurement, streaming and unit
 * command on to it. Instances are built only through Create. Create awaits the device's
 * initialization, then adds it to the collection and copies its Modbus lock state. Until that has
 * finished, DaqUT and Name would fail.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using System.Threading.Tasks;
using System;
using System.Linq;
using System.Net;

namespace Ixbelio.Daq
{
	public class DaqMeasurementViewModel : DevicesMeasurementViewModel
	{
		/// <summary>
		/// The constructor is private, so callers cannot get an instance before the device has been
		/// initialized and added.
		/// </summary>
		public static async Task<DaqMeasurementViewModel> Create(DaqViewModel daqVM, bool closeOnEmpty)
		{
			var vm = new DaqMeasurementViewModel(daqVM, closeOnEmpty);
			await vm.InitializeAsync(daqVM);
			return vm;
		}
		/// <summary>
		/// Starts with an empty device collection; the DAQ is added later, in InitializeAsync.
		/// </summary>
		private DaqMeasurementViewModel(DaqViewModel daqVM, bool closeOnEmpty, IPAddress hostIP = null)
			: base(closeOnEmpty, new System.Collections.ObjectModel.ObservableCollection<DeviceViewModel>())
		{ }

		private async Task InitializeAsync(DaqViewModel daqVM)
		{
			// The device is initialized before it is added, so the collection never holds an
			// uninitialized DAQ.
			await daqVM.InitializeAsync();
			Add(daqVM);
			this.ModbusLockStatus = daqVM.ModbusLockStatus;
		}

		public DaqViewModel DaqUT
		{
			// `First()` throws on an empty collection. This is only valid once InitializeAsync has
			// added the device.
			get { return this.Collection.First() as DaqViewModel; }
		}

		public override string Name
		{
			get { return this.DaqUT.Daq.SerialNumber; }
		}

		public override async Task MeasureAsync()
		{
			await this.DaqUT.MeasureAsync();
		}

		public override void Update()
		{
			this.DaqUT.Update();
		}

		public override async Task StreamAsync(StreamOutput streamOutput, bool plot, bool streamTemperatures, StreamListener listener, TemperatureUnit tUnit, PressureUnit pUnit)
		{
			await this.DaqUT.StreamAsync(streamOutput, plot, streamTemperatures, listener, tUnit, pUnit);
		}

		public override async Task StreamAsync(StreamOutput streamOutput, bool plot, bool streamTemperatures, StreamListener listener, TimeSpan time, TemperatureUnit tUnit, PressureUnit pUnit)
		{
			await this.DaqUT.StreamAsync(streamOutput, plot, streamTemperatures, listener, time, tUnit, pUnit);
		}

		public override async Task StopStreamAsync()
		{
			await this.DaqUT.StopStreamAsync();
		}

		public override async Task SetPressureUnit(PressureUnit unit)
		{
			await this.DaqUT.SetPressureUnitAsync(unit);
		}

		public override async Task SetTemperatureUnit(TemperatureUnit unit)
		{
			await this.DaqUT.SetTemperatureUnitAsync(unit);
		}

		public override void UpdateDates()
		{
			this.DaqUT.UpdateDates();
		}

		public override async Task UnlockModbus()
		{
			await this.DaqUT.UnlockModbus();
			// The local lock flag is cleared only after the device unlock completes. If the unlock
			// throws, the flag keeps its old value.
			this.ModbusLockStatus = false;
		}
	}
}
