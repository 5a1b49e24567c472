/*
 * Drives a time chart for at most one DAQ device in a single unit. When a device is added, it
 * creates the data model that feeds points and one series per matching checked sensor. The same
 * channel-name format is used for series, for data points and by the spectrum views. The chart
 * title comes from the device's serial number, or from the device type when no data is attached.
 * It also remembers the device so the spectrum window can be opened from the chart.
 */
using Abt.Controls.SciChart.Utility.Mouse;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using System;
using System.Linq;
using System.Text;

namespace Ixbelio.Daq
{
	/// <summary>
	/// View model that contains and manipulates data for a Ixbelio KDAQ device
	/// </summary>
	public class DaqSciChartViewModel : DevicesSciChartViewModel
	{
		/// <summary>
		/// The DAQ currently shown. It is set after its series exist and cleared on removal, and is
		/// used for the title fallback and ShowSpectrums.
		/// </summary>
		private DaqViewModel _daqUT;

		public DaqSciChartViewModel(Unit unit, int timeRange, bool closeOnEmpty)
			: base(unit, timeRange, closeOnEmpty, new System.Collections.ObjectModel.ObservableCollection<DeviceDataViewModel>())
		{ }

		private DaqDataViewModel DaqData
		{
			get
			{
				if (DevicesData.Count <= 0)
					return null;
				// `Single()` throws if more than one data model is present. The chart is expected
				// to hold at most one.
				return (DevicesData.Single() as DaqDataViewModel);
			}
		}

		public override string Name
		{
			get
			{
				StringBuilder title = new StringBuilder();
				if (DaqData == null)
				{
					// When no data model is attached, the title falls back to the device type of
					// any remembered DAQ, and to "KDAQ" when there is none.
					if (_daqUT?.Daq is Kips)
					{
						title.Append("KIPS");
					}
					else
					{
						title.Append("KDAQ");
					}
				}
				else
				{
					title.Append(DaqData.DaqUT.Daq.SerialNumber);
				}

				// Pressure charts show only the name. Other dimensions append the dimension text,
				// for example "KDAQ" followed by a space and the voltage display text.
				if (Unit.Dimension != Dimension.Pressure)
					title.AppendFormat(" {0}", this.Unit.DimensionDisplay);

				return title.ToString();
			}
		}

		public override bool SupportsSpectrum
		{
			get { return Unit.Dimension == Dimension.Pressure; }
		}

		/// <summary>
		/// Adds a new DaqViewModel whos data will be displayed on the graph
		/// </summary>
		private void AddDaq(DaqViewModel daqUT)
		{
			Add(new DaqDataViewModel(daqUT, this, Unit));
			NotifyPropertyChanged("Name");

			foreach (DaqSensorViewModel sensorUT in DaqData.DaqUT.SensorsUT)
			{
				if (sensorUT.IsChecked)
				{
					SensorClass sensorClass = sensorUT.Channel.Class;
					// Temperature charts also take pressure-class sensors, matching the data
					// model, which plots their temperature readings.
					if ((Unit.Dimension == Dimension.Pressure && sensorClass == SensorClass.Pressure) ||
						(Unit.Dimension == Dimension.Temperature && (sensorClass == SensorClass.Pressure || sensorClass == SensorClass.Temperature)) ||
						(Unit.Dimension == Dimension.Voltage && sensorClass == SensorClass.Voltage))
					{
						AddSeries(GetChannelName(sensorUT));
					}
				}
			}
			SetAxesLabels();
			_daqUT = daqUT;
		}

		/// <summary>
		/// Removes the given DaqViewModel from the graph
		/// </summary>
		private void RemoveDaq(DaqViewModel daqUT)
		{
			// `First()` throws if no data model matches this device and unit. RemoveDevice checks
			// for this first.
			DeviceDataViewModel daqData = DevicesData.Where(t => t.DeviceUT == daqUT && t.Unit == Unit).First();
			Remove(daqData);
			NotifyPropertyChanged("Name");
			// Series names are rebuilt from the sensors that are checked at removal time.
			foreach (DaqSensorViewModel sensorUT in daqUT.SensorsUT)
				if (sensorUT.IsChecked)
					RemoveSeries(GetChannelName(sensorUT));
		}

		public override DeviceDataViewModel AddDevice(DeviceViewModel deviceUT)
		{
			if (FindDevice(deviceUT, Unit) != null)
			{
				throw new ArgumentException("Device already exists", "deviceUT");
			}
			else
			{
				AddDaq(deviceUT as DaqViewModel);
				return DaqData;
			}
		}

		public override void RemoveDevice(DeviceViewModel deviceUT, bool closing)
		{
			if (FindDevice(deviceUT, Unit) == null)
			{
				throw new ArgumentException("Device does not exists", "deviceUT");
			}
			else
			{
				RemoveDaq(deviceUT as DaqViewModel);
				NotifyPropertyChanged("Name");
				_daqUT = null;
			}
		}

		public static string GetChannelName(DaqSensorViewModel sensorUT)
		{
			// Channel 3 with device name "P1" gives "Ch03: P1"; the number is zero-padded to two
			// digits.
			return string.Format("Ch{0:D2}: {1}", sensorUT.Channel.ChannelNumber, sensorUT.Channel.DeviceName);
		}

		public override void SetAxesLabels()
		{
			this.XTitle = "Time [s]";
			this.YTitle = string.Format("{0} [{1}]", Unit.DimensionDisplay, Unit);
		}

		/// <summary>
		/// Opens the Spectrums window if not already open
		/// </summary>
		protected override void ShowSpectrums()
		{
			// Opens the FFT window only once per device; nothing happens when there is no device.
			if (_daqUT != null && _daqUT.DeviceFft == null)
				_daqUT.PlotDeviceFft();
		}
	}
}
