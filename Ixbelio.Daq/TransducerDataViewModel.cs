/*
 * Plots one transducer's packets on a time chart, with its serial number as the series name. A
 * temperature unit gets one temperature point per packet, and any other unit gets thinned pressure
 * samples.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using System;
using System.Collections.Generic;

namespace Ixbelio.Daq
{
	public class TransducerDataViewModel : DeviceDataViewModel
	{
		public TransducerDataViewModel(TransducerViewModel transducerUT, DevicesChartViewModel transducersChart, Unit unit)
			: base(unit)
		{
			this.TransducerUT = transducerUT;
			this.TransducerUT.Closed += new EventHandler(this.DeviceUTClosed);
			this.DevicesChart = transducersChart;
		}

		public TransducerViewModel TransducerUT { get; private set; }

		public override DeviceViewModel DeviceUT
		{
			get { return TransducerUT; }
		}

		public override void AddData(DevicePacket packet)
		{
			// The unit dimension alone chooses the path; the packet type is checked only inside
			// each method.
			if (this.Unit.Dimension == Dimension.Temperature)
			{
				this.AddTemperatureData(packet);
			}
			else
			{
				this.AddPressureData(packet);
			}
		}

		public void AddPressureData(DevicePacket packet)
		{
			TransducerPacket transducerPacket = packet as TransducerPacket;
			if (transducerPacket == null)
				return;

			List<DataPoint> points = new List<DataPoint>(transducerPacket.NumSamples / 15);
			// Only every 15th sample is plotted. For 100 samples that is indices 0, 15, up to 90,
			// giving 7 points. The 100 / 15 = 6 capacity is only an initial size.
			for (int i = 0; i < transducerPacket.NumSamples; i += 15)
			{
				double time_sec = transducerPacket.Seconds[i] + transducerPacket.Nanoseconds[i] * 1E-9;
				points.Add(new DataPoint(TransducerUT.Transducer.SerialNumber, time_sec, transducerPacket.Values[i]));
			}

			DevicesChart.AddPoints(points);
		}

		public void AddTemperatureData(DevicePacket packet)
		{
			TransducerPacket transducerPacket = packet as TransducerPacket;
			if (transducerPacket == null)
				return;

			// The packet's single temperature value is stamped with its first sample's time.
			double time_sec = transducerPacket.Seconds[0] + transducerPacket.Nanoseconds[0] * 1E-9;
			DevicesChart.AddPoint(new DataPoint(TransducerUT.Transducer.SerialNumber, time_sec, transducerPacket.Temperature.Value));
		}
	}
}
