/*
 * Shows the FFT spectra for at most one DAQ device, with one series and one spectrum buffer per
 * checked sensor. The channel names come from DaqSciChartViewModel so that incoming points find
 * their series. The sample rate is converted from kHz to Hz for each spectrum. The remembered
 * device `_daqUT` is required by InitializeSpectrums and is cleared on removal.
 */
using Abt.Controls.SciChart.Utility.Mouse;
using Abt.Controls.SciChart.Visuals.Axes;
using Ixbelio.DevicesAsync;
using System;
using System.Linq;

namespace Ixbelio.Daq
{
	public class DaqSpectrumViewModel : DevicesSpectrumViewModel
	{
		/// <summary>
		/// Set at the end of AddDaq and cleared at the end of RemoveDaq.
		/// </summary>
		private DaqViewModel _daqUT;

		public DaqSpectrumViewModel(bool closeOnEmpty)
			: base(closeOnEmpty, new System.Collections.ObjectModel.ObservableCollection<DeviceFftViewModel>())
		{ }

		private DaqFftViewModel DaqFft
		{
			get
			{
				if (this.DevicesFft.Count <= 0)
					return null;
				// `Single()` throws if more than one FFT model is present.
				return (this.DevicesFft.Single() as DaqFftViewModel);
			}
		}

		public override string Name
		{
			get
			{
				if (DaqFft == null)
					return "DAQ";
				return this.DaqFft.DaqUT.Daq.SerialNumber;
			}
		}

		public override DeviceFftViewModel AddDevice(DeviceViewModel deviceUT)
		{
			if (FindDevice(deviceUT) != null)
			{
				throw new ArgumentException("Device already exists", "deviceUT");
			}
			else
			{
				this.AddDaq(deviceUT as DaqViewModel);
				return this.DaqFft;
			}
		}

		public override void RemoveDevice(DeviceViewModel deviceUT, bool closing)
		{
			if (FindDevice(deviceUT) == null)
			{
				throw new ArgumentException("Device does not exists", "deviceUT");
			}
			else
			{
				this.RemoveDaq(deviceUT as DaqViewModel);
				NotifyPropertyChanged("Name");
			}
		}

		private void AddDaq(DaqViewModel daqUT)
		{
			Add(new DaqFftViewModel(daqUT, this));
			NotifyPropertyChanged("Name");
			foreach (DaqSensorViewModel sensorUT in DaqFft.DaqUT.SensorsUT)
			{
				if (sensorUT.IsChecked)
					AddSeries(DaqSciChartViewModel.GetChannelName(sensorUT), daqUT.Daq.SampleRate_kHz * 1000);
			}
			this._daqUT = daqUT;
		}

		public override void InitializeSpectrums()
		{
			// Requires a device to have been added, because `_daqUT` is null before AddDaq and
			// after RemoveDaq.
			foreach (DaqSensorViewModel sensorUT in _daqUT.SensorsUT)
			{
				if (sensorUT.IsChecked)
					InitializeSpectrum(DaqSciChartViewModel.GetChannelName(sensorUT), _daqUT.Daq.SampleRate_kHz * 1000);
			}
		}

		private void RemoveDaq(DaqViewModel daqUT)
		{
			// `First()` throws if the device has no FFT model here. RemoveDevice checks for this
			// first.
			DeviceFftViewModel sensorSpectrumViewModel = DevicesFft.Where(t => t.DeviceUT == daqUT).First();
			base.Remove(sensorSpectrumViewModel);
			NotifyPropertyChanged("Name");
			foreach (DaqSensorViewModel sensorUT in daqUT.SensorsUT)
			{
				if (sensorUT.IsChecked)
				{
					string name = DaqSciChartViewModel.GetChannelName(sensorUT);
					RemoveSeries(name);
					// The series and the spectrum buffer share the channel name, so both are
					// removed together.
					RemoveSpectrum(name);
				}
			}
			_daqUT = null;
		}
	}
}
