/*
 * Holds hardware view models only for devices that have controllable hardware, and forwards
 * temperature and pressure unit changes to each of them.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;

using Ixbelio.Framework;
using Ixbelio.Measurement;

namespace Ixbelio.Daq
{
	public class HWCollectionViewModel : CollectionViewModel<DeviceHWViewModel>
	{
		#region Constructor
		public HWCollectionViewModel(bool closeOnEmpty)
			: base(closeOnEmpty, new ObservableCollection<DeviceHWViewModel>())
		{
		}
		#endregion

		/// <summary>
		/// Scanners are added only if they have a heater, motor purge, solenoid purge or Hall
		/// sensor, and DAQs only if they have a Hall sensor or purge; any other device type is
		/// ignored.
		/// </summary>
		public async Task AddDevice(DeviceViewModel deviceUT)
		{
			ScannerViewModel scannerUT = deviceUT as ScannerViewModel;
			if (scannerUT != null)
			{
				if (!scannerUT.Scanner.HasHeater &&
					!scannerUT.Scanner.HasMotorPurge &&
					!scannerUT.Scanner.HasSolenoidPurge &&
					!scannerUT.Scanner.HasHallSensor) return;

				ScannerHWViewModel scannerHW = await ScannerHWViewModel.Create(scannerUT);
				Add(scannerHW);
			}
			else
			{
				DaqViewModel daqUT = deviceUT as DaqViewModel;
				if (daqUT != null)
				{
					if (!daqUT.Daq.HasHallSensor && !daqUT.Daq.HasPurge) return;
					DaqHWViewModel daq = await DaqHWViewModel.Create(daqUT);
					Add(daq);
				}
			}
		}

		#region Temp/Pressure Units
		/// <summary>
		/// Awaits each device in turn, so units are applied one device at a time in collection
		/// order, and an exception from one device ends the loop before the rest are updated.
		/// </summary>
		public async Task SetTemperatureUnitAsync(TemperatureUnit temperatureUnit)
		{
			foreach (DeviceHWViewModel device in Collection)
			{
				await device.SetTemperatureUnitAsync(temperatureUnit);
			}
		}

		public async Task SetPressureUnitAsync(PressureUnit pressureUnit)
		{
			foreach (DeviceHWViewModel device in Collection)
			{
				await device.SetPressureUnitAsync(pressureUnit);
			}
		}
		#endregion
	}
}
