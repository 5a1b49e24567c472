/*
 * Plots one DAQ device's incoming packets on a time chart, turning each sample's seconds and
 * nanoseconds into a time in seconds. It keeps only the sensors that are checked and whose class
 * matches the chart's unit dimension. AddData is the entry point, and its two plotting methods
 * share one last-plotted time, `_prevTime`, which makes them skip samples that arrive out of
 * order. Nothing is plotted until the chart reports `Initialized`.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using System;
using System.Collections.Generic;

namespace Ixbelio.Daq
{
	public class DaqDataViewModel : DeviceDataViewModel
	{
		/// <summary>
		/// Timestamp in seconds of the last sample accepted by either plotting method; it starts at
		/// 0.
		/// </summary>
		private double _prevTime;

		public DaqDataViewModel(DaqViewModel daqUT, DevicesChartViewModel daqChart, Unit unit)
			: base(unit)
		{
			DaqUT = daqUT;
			DaqUT.Closed += new EventHandler(this.DeviceUTClosed);

			DevicesChart = daqChart;
		}

		public DaqViewModel DaqUT { get; private set; }

		public override DeviceViewModel DeviceUT
		{
			get { return DaqUT; }
		}

		public override void AddData(DevicePacket packet)
		{
			// The direct cast requires every packet passed in to be a DaqPacket. Temperature
			// packets are plotted only on a temperature chart, and output data is then plotted for
			// every packet.
			if (((DaqPacket)packet).TemperaturePacket && this._unit.Dimension == Dimension.Temperature)
			{
				this.AddTemperatureData(packet);
			}
			this.AddOutputData(packet);
		}

		public void AddOutputData(DevicePacket packet)
		{
			DaqPacket daqPacket = packet as DaqPacket;
			if (daqPacket == null || !DevicesChart.Initialized)
				return;

			List<DataPoint> points = new List<DataPoint>(DaqUT.SensorsUT.Count);
			for (int i = 0; i < daqPacket.NumberSamples; i++)
			{
				// For example, 12 seconds and 500000000 nanoseconds give 12.5 s.
				double time_sec = daqPacket.Seconds[i] + daqPacket.Nanoseconds[i] * 1E-9;
				// Samples older than the last plotted time are dropped, but equal times pass here.
				// Several samples carrying the same timestamp are therefore all plotted.
				if (time_sec >= _prevTime)
				{
					foreach (DaqSensorViewModel sensorUT in DaqUT.SensorsUT)
					{
						if (sensorUT.IsChecked)
						{
							SensorClass sensorClass = sensorUT.Channel.Class;
							// A sensor is plotted only when its class matches the chart dimension.
							// A voltage channel on a pressure chart, for example, is skipped.
							if ((sensorClass == SensorClass.Pressure && Unit.Dimension == Dimension.Pressure) ||
								(sensorClass == SensorClass.Temperature && Unit.Dimension == Dimension.Temperature) ||
								(sensorClass == SensorClass.Voltage && Unit.Dimension == Dimension.Voltage))
							{
								int channel_num = sensorUT.Channel.ChannelNumber;
								points.Add(new DataPoint(DaqSciChartViewModel.GetChannelName(sensorUT), time_sec, daqPacket.Values[i][channel_num]));
							}
						}
					}

					_prevTime = time_sec;
				}
			}

			try
			{
				DevicesChart.AddPoints(points);
			}
			catch
			{
				System.Threading.Thread.Sleep(0);
			}
		}

		public void AddTemperatureData(DevicePacket packet)
		{
			DaqPacket daqPacket = packet as DaqPacket;
			if (daqPacket == null || !DevicesChart.Initialized)
				return;

			List<DataPoint> points = new List<DataPoint>(DaqUT.SensorsUT.Count);
			// Only the first timestamp is used, so each temperature packet becomes at most one
			// point per sensor.
			double time_sec = daqPacket.Seconds[0] + daqPacket.Nanoseconds[0] * 1E-9;
			// The test is strict, so a temperature packet with the same time as the previous one
			// adds no points. An empty list is still passed on to the chart.
			if (time_sec > _prevTime)
			{
				foreach (DaqSensorViewModel sensorUT in DaqUT.SensorsUT)
				{
					// Temperatures are read from pressure-class channels, indexed by channel
					// number into `TemperatureValues`.
					if (sensorUT.IsChecked && sensorUT.Channel.Class == SensorClass.Pressure)
					{
						int channel_num = sensorUT.Channel.ChannelNumber;
						points.Add(new DataPoint(DaqSciChartViewModel.GetChannelName(sensorUT), time_sec, daqPacket.TemperatureValues[channel_num]));
					}
				}

				_prevTime = time_sec;
			}

			try
			{
				DevicesChart.AddPoints(points);
			}
			catch
			{
				System.Threading.Thread.Sleep(0);
			}
		}
	}
}
