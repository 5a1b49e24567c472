/*
 * Feeds raw DAQ sample values into a spectrum view, one point per checked sensor per sample. Each
 * point is routed by channel name to that channel's spectrum buffer. It subscribes to the device's
 * Closed event so it can be torn down with the device.
 */
using DSPLib;
using Ixbelio.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixbelio.Daq
{
	public class DaqFftViewModel : DeviceFftViewModel
	{
		public DaqFftViewModel(DaqViewModel daqUT, DevicesSpectrumViewModel daqSpectrum)
		{
			DaqUT = daqUT;
			DaqUT.Closed += new EventHandler(DeviceUTClosed);

			DevicesSpectrum = daqSpectrum;
		}

		public DaqViewModel DaqUT { get; private set; }

		public override DeviceViewModel DeviceUT
		{
			get { return DaqUT; }
		}

		public override void AddData(DevicesAsync.DevicePacket packet)
		{
			DevicesAsync.DaqPacket daqPacket = packet as DevicesAsync.DaqPacket;
			if (daqPacket == null || !this.DevicesSpectrum.Initialized)
				return;

			List<DataPoint> points = new List<DataPoint>(DaqUT.SensorsUT.Count);
			// Points are built sample by sample, so each channel receives its values in
			// acquisition order.
			for (int i = 0; i < daqPacket.NumberSamples; i++)
			{
				foreach (DaqSensorViewModel sensorUT in DaqUT.SensorsUT)
				{
					if (sensorUT.IsChecked)
					{
						int channel_num = sensorUT.Channel.ChannelNumber;
						// The X value is 0 because the spectrum uses only the values in order, not
						// their times.
						points.Add(new DataPoint(DaqSciChartViewModel.GetChannelName(sensorUT), 0, daqPacket.Values[i][channel_num]));
					}
				}
			}

			try
			{
				DevicesSpectrum.AddPoints(points);
			}
			catch
			{
				System.Threading.Thread.Sleep(0);
			}
		}
	}
}
