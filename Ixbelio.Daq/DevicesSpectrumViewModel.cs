/*
 * Base for spectrum views that turns streamed sample values into FFT magnitude plots. Each channel
 * name keys a chart series and a Spectrum buffer. AddPoint pushes a value into its buffer, and
 * when the buffer's AddPoint returns true, the series is cleared and redrawn from the FFT
 * magnitudes. The AC-couple setting hides the first frequency bin in both the plot and MinFreq,
 * and it is stored in application settings. Subclasses decide which devices and channels get
 * series.
 */
using Abt.Controls.SciChart;
using Abt.Controls.SciChart.Model.DataSeries;
using Abt.Controls.SciChart.Visuals.RenderableSeries;
using Ixbelio.Framework;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using DSPLib;
using Ixbelio.Daq.Properties;

namespace Ixbelio.Daq
{
	public abstract class DevicesSpectrumViewModel : CollectionViewModel<DeviceFftViewModel>
	{
		/// <summary>
		/// Next index into the shared channel palette, counting every new series name ever added.
		/// </summary>
		private int _color;
		private Random _random = new Random();
		/// <summary>
		/// Both dictionaries use the same channel names as keys. AddSeries fills both, but removing
		/// a series and removing a spectrum are separate calls.
		/// </summary>
		private Dictionary<string, IChartSeriesViewModel> _seriesViewModels;
		private Dictionary<string, Spectrum> _spectrums;
		private string _xtitle;
		private string _ytitle;
		private bool? _autorange = true;

		public DevicesSpectrumViewModel(bool closeOnEmpty, ObservableCollection<DeviceFftViewModel> devicesFft)
			: base(closeOnEmpty, devicesFft)
		{
			_seriesViewModels = new Dictionary<string, IChartSeriesViewModel>();
			SeriesViewModels = new ObservableCollection<IChartSeriesViewModel>();
			_spectrums = new Dictionary<string, Spectrum>();
		}

		public ReadOnlyObservableCollection<DeviceFftViewModel> DevicesFft
		{
			get { return Collection; }
		}

		public DeviceFftViewModel FindDevice(DeviceViewModel deviceUT)
		{
			return DevicesFft.Where(d => d.DeviceUT.Equals(deviceUT)).FirstOrDefault();
		}

		public virtual bool Initialized
		{
			get { return true; }
		}

		public ObservableCollection<IChartSeriesViewModel> SeriesViewModels { get; private set; }

		public double MaxFreq
		{
			get
			{
				// Falls back to 10 Hz when there are no spectra.
				if (_spectrums == null || _spectrums.Count == 0)
					return 10;

				return _spectrums.SelectMany(s => s.Value.FFTFreq_Hz).Max();
			}
		}

		public double MinFreq
		{
			get
			{
				if (ACCouple)
				{
					if (_spectrums == null || _spectrums.Count == 0)
						return 10;

					// `Skip(1)` ignores each spectrum's first frequency bin, matching the plot
					// when AC coupling is on.
					return _spectrums.SelectMany(s => s.Value.FFTFreq_Hz.Skip(1)).Min();
				}
				else
					return 0;
			}
		}

		public void AddPoint(DataPoint point)
		{
			// Throws if no spectrum exists for the point's name.
			Spectrum spectrum = _spectrums[point.Name];

			// The series is redrawn in full, not appended to, whenever the spectrum reports true.
			if (spectrum.AddPoint(point.Value))
			{
				IXyDataSeries<double, double> dataSeries = (IXyDataSeries<double, double>)_seriesViewModels[point.Name].DataSeries;
				dataSeries.Clear();
				double[] magnitude = DSPLib.DSP.ConvertComplex.ToMagnitude(spectrum.FFTValues);
				if (ACCouple)
					dataSeries.Append(spectrum.FFTFreq_Hz.Skip(1), magnitude.Skip(1));
				else
					dataSeries.Append(spectrum.FFTFreq_Hz, magnitude);
			}
		}

		public void AddPoints(IList<DataPoint> points)
		{
			foreach (DataPoint point in points)
				AddPoint(point);
		}

		protected void AddSeries(string name, double frequency_Hz)
		{
			XyDataSeries<double, double> dataSeries = new XyDataSeries<double, double>();
			dataSeries.SeriesName = name;
			Color color;
			// Re-adding an existing name keeps its color and replaces the old series.
			if (_seriesViewModels.ContainsKey(name))
			{
				color = _seriesViewModels[name].RenderSeries.SeriesColor;
				RemoveSeries(name);
			}
			else
			{
				int color_id = _color++;
				// Palette colors are used first. Beyond the palette, each channel gets random
				// values from 0 to 254.
				if (color_id < DevicesSciChartViewModel.ChannelColors.Length)
					color = DevicesSciChartViewModel.ChannelColors[color_id].Color;
				else
					color = Color.FromRgb((byte)(_random.Next(255)), (byte)(_random.Next(255)), (byte)(_random.Next(255)));
			}

			FastLineRenderableSeries renderableSeries = new FastLineRenderableSeries() { SeriesColor = color };

			ChartSeriesViewModel seriesViewModel = new ChartSeriesViewModel(dataSeries, renderableSeries);

			_seriesViewModels.Add(name, seriesViewModel);
			SeriesViewModels.Add(seriesViewModel);

			// Any existing spectrum for the name is dropped, so the buffer starts empty.
			if (_spectrums.ContainsKey(name))
			{
				RemoveSpectrum(name);
			}
			Spectrum newSpectrum = new Spectrum(frequency_Hz, 1);
			_spectrums.Add(name, newSpectrum);
		}

		protected void RemoveSeries(string name)
		{
			IChartSeriesViewModel seriesViewModel = _seriesViewModels[name];
			_seriesViewModels.Remove(name);
			SeriesViewModels.Remove(seriesViewModel);
		}

		protected void RemoveSpectrum(string name)
		{
			Spectrum existingSpectrum = _spectrums[name];
			_spectrums.Remove(name);
		}

		protected void InitializeSpectrum(string name, double frequency_Hz)
		{
			// The name must already have a spectrum, because RemoveSpectrum's indexer throws
			// otherwise.
			RemoveSpectrum(name);
			Spectrum newSpectrum = new Spectrum(frequency_Hz, 1);
			_spectrums.Add(name, newSpectrum);
		}

		public string XTitle
		{
			get { return _xtitle; }
			set
			{
				if (_xtitle == value)
					return;
				_xtitle = value;
				NotifyPropertyChanged("XTitle");
			}
		}

		public string YTitle
		{
			get { return _ytitle; }
			set
			{
				if (_ytitle == value)
					return;
				_ytitle = value;
				NotifyPropertyChanged("YTitle");
			}
		}

		public bool? AutoRange
		{
			get { return _autorange; }
			set
			{
				if (_autorange == value)
					return;
				_autorange = value;
				NotifyPropertyChanged("AutoRange");
			}
		}

		public bool ACCouple
		{
			// Saved to settings on every set, so the choice is shared by all spectrum views.
			get { return Settings.Default.spectrumACCouple; }
			set
			{
				Settings.Default.spectrumACCouple = value;
				NotifyPropertyChanged("ACCouple");
				Settings.Default.Save();
			}
		}

		public abstract DeviceFftViewModel AddDevice(DeviceViewModel deviceUT);

		public abstract void RemoveDevice(DeviceViewModel deviceUT, bool closing);

		public abstract void InitializeSpectrums();
	}
}
