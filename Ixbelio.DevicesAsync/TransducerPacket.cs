namespace Ixbelio.DevicesAsync
{
	/// <summary>
	/// A packet a transducer streams, big-endian: int32 number of samples N; per sample a time stamp (IENA: 6-byte count
	/// of microseconds; any other format: int32 s + int32 ns) and a float32 pressure; then a float32 temperature when the
	/// transducer streams PressureAndTemperature.
	/// </summary>
	public class TransducerPacket : DevicePacket
	{
		public double[] Values { get; private set; }
		/// <summary>Temperature; null when the packet has none.</summary>
		public double? Temperature { get; private set; }
		public int[] Seconds { get; private set; }
		public int[] Nanoseconds { get; private set; }
		public int NumSamples { get; private set; }

		/// <summary>Parses a packet laid out as the class summary says, with time stamps in the given format.</summary>
		public static TransducerPacket ParseBinarySample(byte[] packet, TimestampFormat format)
		{
			// The count is taken as given, and the layout assumes exactly n samples follow it.
			int n = ReadInt32(packet, 0), index = 4;
			var transducerPacket = new TransducerPacket { NumSamples = n, Values = new double[n], Seconds = new int[n], Nanoseconds = new int[n] };
			for (int i = 0; i < n; i++)
			{
				if (format == TimestampFormat.Iena)
				{
					long us = 0;
					for (int k = 0; k < 6; k++)
						us = us << 8 | packet[index++];
					transducerPacket.Seconds[i] = (int)(us / 1000000);
					// The remainder is below 1000000, so times 1000 it peaks at 999999000 and
					// stays within int range.
					transducerPacket.Nanoseconds[i] = (int)(us % 1000000) * 1000;
				}
				else
				{
					transducerPacket.Seconds[i] = ReadInt32(packet, index);
					transducerPacket.Nanoseconds[i] = ReadInt32(packet, index + 4);
					index += 8;
				}
				transducerPacket.Values[i] = ReadSingle(packet, index);
				index += 4;
			}
			// Each sample takes 10 bytes in IENA and 12 otherwise; any bytes left after the
			// samples are read as the temperature.
			if (index < packet.Length)
				transducerPacket.Temperature = ReadSingle(packet, index);
			return transducerPacket;
		}
	}
}
