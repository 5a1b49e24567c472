/*
 * Turns raw scanner output into a ScannerPacket holding a list of ScannerSample records, each with
 * per-A2D transducer channel numbers, readings and an optional IENA or PTP/seconds timestamp. The
 * private constructor forces creation through the static parsers. These cover CR-separated ASCII
 * text, binary streams with optional status and address stamps, a percent variant of each, and two
 * fixed IENA frame layouts. GetBinaryPacketSize tells a caller how many bytes to collect before
 * calling a binary parser. Truncated or malformed input surfaces as an exception from indexing or
 * parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using Ixbelio.Utilities;

namespace Ixbelio.DevicesAsync
{
	public class ScannerPacket : DevicePacket
	{
		/// <summary>
		/// Holds the number of readings per sample; NumberChannels multiplies it by the sample
		/// count, so 4 samples of 8 A2Ds give 32.
		/// </summary>
		private int _numA2Ds;

		private ScannerPacket(bool pressurePercent, TimestampFormat format)
		{
			PressurePercent = pressurePercent;
			TimestampFormat = format;
		}

		public List<ScannerSample> Samples { get; private set; }

		public int NumberChannels
		{
			get
			{
				return NumberSamples * _numA2Ds;
			}
		}

		public int NumberSamples
		{
			get
			{
				return Samples.Count;
			}
		}

		public bool TemperaturePacket { get; private set; }
		public bool PressurePercent { get; private set; }

		public TimestampFormat TimestampFormat { get; private set; }

		/// <summary>
		/// Stays null unless a binary parser reads a status stamp.
		/// </summary>
		public ushort? Status { get; private set; }

		public static ScannerPacket ParseTextPacket(byte[] buffer, bool addressStamp,
		                                            TimestampFormat timestampFormat, int numA2Ds)
		{
			ScannerPacket packet = new ScannerPacket(false, timestampFormat)
			                       	{
			                       		_numA2Ds = numA2Ds,
			                       		Samples = new List<ScannerSample>(),
			                       		TemperaturePacket = false
			                       	};
			// Decodes as ASCII and drops trailing CRs so there is no empty last field. Each
			// CR-delimited field is then one token: an optional address, then the timestamp token
			// or tokens, then one token per A2D.
			string[] splits = new ASCIIEncoding().GetString(buffer).TrimEnd('\r').Split('\r');
			int i = 0;
			packet.Status = null;

			while (i < splits.Length)
			{
				// The address token is skipped, not stored.
				if (addressStamp)
					i++;

				ScannerSample sample = new ScannerSample(numA2Ds);
				if (timestampFormat == TimestampFormat.Iena)
				{
					sample.IenaTime = ulong.Parse(splits[i++]);
				}
				else if (timestampFormat == TimestampFormat.Ptp || timestampFormat == TimestampFormat.Seconds)
				{
					sample.PtpTime_s = int.Parse(splits[i++]);
					sample.PtpTime_ns = int.Parse(splits[i++]);
				}

				for (int j = 0; j < numA2Ds; j++)
				{
					string channelPair = splits[i++];
					// The first two characters are the decimal channel and the rest is the
					// reading, so "05123.4" gives channel 5 and reading 123.4.
					int channel = ((channelPair[0] - '0') * 10) + (channelPair[1] - '0');
					double reading;

					string readingStr = channelPair.Substring(2);
					// A case-insensitive MODMISS marker stores NaN for that A2D.
					if (string.Compare(readingStr, "MODMISS", true) == 0)
					{
						reading = Double.NaN;
					}
					else
					{
						reading = double.Parse(readingStr, NumberStyles.Any, CultureInfo.InvariantCulture);
					}
					sample.Channels[j] = channel;
					sample.Readings[j] = reading;
				}

				// If the token count is not a whole number of samples, splits[i++] runs past the
				// end and throws IndexOutOfRangeException.
				packet.Samples.Add(sample);
			}

			return packet;
		}

		public static ScannerPacket ParseTextPercentPacket(byte[] buffer, bool addressStamp,
												TimestampFormat timestampFormat, int numA2Ds)
		{
			ScannerPacket packet = new ScannerPacket(true, timestampFormat)
			{
				_numA2Ds = numA2Ds,
				Samples = new List<ScannerSample>(),
				TemperaturePacket = false
			};
			string[] splits = new ASCIIEncoding().GetString(buffer).TrimEnd('\r').Split('\r');
			int i = 0;
			packet.Status = null;

			while (i < splits.Length)
			{
				if (addressStamp)
					i++;

				ScannerSample sample = new ScannerSample(numA2Ds);
				if (timestampFormat == TimestampFormat.Iena)
				{
					sample.IenaTime = ulong.Parse(splits[i++]);
				}
				else if (timestampFormat == TimestampFormat.Ptp || timestampFormat == TimestampFormat.Seconds)
				{
					sample.PtpTime_s = int.Parse(splits[i++]);
					sample.PtpTime_ns = int.Parse(splits[i++]);
				}

				for (int j = 0; j < numA2Ds; j++)
				{
					string channelPair = splits[i++];
					int channel = ((channelPair[0] - '0') * 10) + (channelPair[1] - '0');
					double reading;

					string readingStr = channelPair.Substring(2);
					// The percent text format marks a missing reading with MODMS, compared
					// case-insensitively.
					if (string.Compare(readingStr, "MODMS", true) == 0)
					{
						reading = Double.NaN;
					}
					else
					{
						// Readings are integer hundredths, so "0312345" gives channel 3 and 12345
						// / 100.0 = 123.45.
						reading = int.Parse(readingStr) / 100.0;
					}
					sample.Channels[j] = channel;
					sample.Readings[j] = reading;
				}

				packet.Samples.Add(sample);
			}

			return packet;
		}

		public static int GetBinaryPercentPacketSize(bool addressStamp, bool statusStamp, TimestampFormat timestampFormat, int maxA2Ds, int numSensorsPerA2D)
		{
			// Percent binary samples use the same layout as plain binary samples, so the size is
			// computed the same way.
			return GetBinaryPacketSize(addressStamp, statusStamp, timestampFormat, maxA2Ds, numSensorsPerA2D);
		}

		public static int GetBinaryPacketSize(bool addressStamp, bool statusStamp, TimestampFormat timestampFormat, int maxA2Ds, int numSensorsPerA2D)
		{
			int packetSize = 0;
			if (statusStamp)
				packetSize += 2;
			int samplePacketSize = 0;
			if (addressStamp)
				samplePacketSize += 2;

			if (timestampFormat == TimestampFormat.Ptp || timestampFormat == TimestampFormat.Seconds)
				samplePacketSize += 8;
			else if (timestampFormat == TimestampFormat.Iena)
				samplePacketSize += 6;

			// Each A2D takes one channel byte plus a 4-byte float. For example, with status and
			// address stamps, PTP time, 8 A2Ds and 4 samples, a sample is 2 + 8 + 40 = 50 bytes
			// and the packet is 2 + 50 × 4 = 202 bytes.
			samplePacketSize += maxA2Ds * 5;
			packetSize += samplePacketSize * numSensorsPerA2D;

			return packetSize;
		}

		/// <summary>Binary packet, big-endian: [status u16], then per sample [address u16], [time: IENA 6 bytes; Seconds/PTP int32 s + int32 ns], per A2D a channel byte (bit 7: temperature) and a float32.</summary>
		public static ScannerPacket ParseBinaryPacket(byte[] buffer, bool addressStamp, bool statusStamp, TimestampFormat timestampFormat, int maxA2Ds)
		{
			ScannerPacket packet = new ScannerPacket(false, timestampFormat)
			{
				_numA2Ds = maxA2Ds,
				Samples = new List<ScannerSample>(),
				TemperaturePacket = false
			};
			int index = 0;

			if (statusStamp)
			{
				packet.Status = BitConverter.ToUInt16(buffer.ReverseEndian16(index), 0);
				index += 2;
			}

			// Reads samples until the buffer is exhausted; a buffer that is not the status bytes
			// plus whole samples makes a read go past the end.
			while (index < buffer.Length)
			{
				if (addressStamp)
					index += 2;

				ScannerSample sample = new ScannerSample(maxA2Ds);
				if (timestampFormat == TimestampFormat.Iena)
				{
					byte[] buf = new byte[8];
					// Copies the 6 IENA bytes in reverse into the low bytes of an 8-byte buffer
					// with the top two left zero, so ToUInt64 yields a 48-bit value on a
					// little-endian host.
					for (int i = 5; i >= 0; )
					{
						buf[i--] = buffer[index++];
					}
					sample.IenaTime = BitConverter.ToUInt64(buf, 0);
				}
				else if (timestampFormat == TimestampFormat.Ptp || timestampFormat == TimestampFormat.Seconds)
				{
					sample.PtpTime_s = BitConverter.ToInt32(buffer.ReverseEndian32(index), 0);
					index += 4;
					sample.PtpTime_ns = BitConverter.ToInt32(buffer.ReverseEndian32(index), 0);
					index += 4;
				}

				for (int i = 0; i < maxA2Ds; i++)
				{
					int channel = buffer[index++];
					// Bit 7 of the channel byte flags a temperature reading. It marks the whole
					// packet as temperature and is then cleared, so the channel stays within
					// 0-127.
					if ((channel & 0x80) != 0)
					{
						packet.TemperaturePacket = true;
						channel &= 0x7F;
					}
					float reading = BitConverter.ToSingle(buffer.ReverseEndian32(index), 0);
					index += 4;

					sample.Channels[i] = channel;
					sample.Readings[i] = reading;
				}

				packet.Samples.Add(sample);
			}

			return packet;
		}

		public static ScannerPacket ParseBinaryPercentPacket(byte[] buffer, bool addressStamp, bool statusStamp, TimestampFormat timestampFormat, int numA2Ds)
		{
			ScannerPacket packet = new ScannerPacket(true, timestampFormat)
			{
				_numA2Ds = numA2Ds,
				Samples = new List<ScannerSample>(),
				TemperaturePacket = false
			};
			int index = 0;

			if (statusStamp)
			{
				packet.Status = BitConverter.ToUInt16(buffer.ReverseEndian16(index), 0);
				index += 2;
			}

			while (index < buffer.Length)
			{
				if (addressStamp)
					index += 2;

				ScannerSample sample = new ScannerSample(numA2Ds);
				if (timestampFormat == TimestampFormat.Iena)
				{
					byte[] buf = new byte[8];
					for (int i = 5; i >= 0; )
					{
						buf[i--] = buffer[index++];
					}
					sample.IenaTime = BitConverter.ToUInt64(buf, 0);
				}
				else if (timestampFormat == TimestampFormat.Ptp || timestampFormat == TimestampFormat.Seconds)
				{
					sample.PtpTime_s = BitConverter.ToInt32(buffer.ReverseEndian32(index), 0);
					index += 4;
					sample.PtpTime_ns = BitConverter.ToInt32(buffer.ReverseEndian32(index), 0);
					index += 4;
				}

				for (int i = 0; i < numA2Ds; i++)
				{
					// Unlike ParseBinaryPacket, this parser neither tests nor masks bit 7.
					int channel = buffer[index++];
					float reading = BitConverter.ToSingle(buffer.ReverseEndian32(index), 0);
					index += 4;

					sample.Channels[i] = channel;
					// Dividing by 268435456 (2^28) scales the raw value to a fraction; for
					// example, 134217728 becomes 0.5.
					sample.Readings[i] = reading / 268435456.0;
				}
				packet.Samples.Add(sample);
			}

			return packet;
		}

		

		public static ScannerPacket ParseIena8Sample(byte[] buffer, ushort scannerKey, int numA2Ds)
		{
			ScannerPacket packet = new ScannerPacket(false, TimestampFormat.Iena)
			{
				_numA2Ds = numA2Ds,
				Samples = new List<ScannerSample>(),
				TemperaturePacket = false
			};
			// The frame holds a scanner number in bytes 0-1, a time whose bytes sit at offsets
			// 5-10 and readings from byte 14 on.
			ushort scannerNum = BitConverter.ToUInt16(buffer.ReverseEndian16(0), 0);

			ScannerSample sample = new ScannerSample(numA2Ds);
			byte[] buf = new byte[8];
			// buf[0] takes buffer[10] and buf[5] takes buffer[5], which puts buffer[5] in the high
			// byte on a little-endian host.
			for (int i = 0; i < 6; i++)
			{
				buf[i] = buffer[10 - i];
			}
			sample.IenaTime = BitConverter.ToUInt64(buf, 0);

			int index = 8 + 6;
			for (int i = 0; i < numA2Ds; i++)
			{
				// Channels interleave by scanner offset: with 8 A2Ds and scannerNum 2 above
				// scannerKey, A2D 0 is channel 2 and A2D 1 is channel 10. The difference is
				// computed as int, so a scannerKey above scannerNum gives negative channels.
				int channel = i * numA2Ds + (scannerNum - scannerKey);
				double reading = BitConverter.ToSingle(buffer.ReverseEndian32(index), 0);
				index += 4;

				sample.Channels[i] = channel;
				sample.Readings[i] = reading;
			}

			packet.Samples.Add(sample);

			return packet;
		}

		public static ScannerPacket ParseIena64Sample(byte[] buffer, int numA2Ds, int numSensorsPerA2D)
		{
			ScannerPacket packet = new ScannerPacket(false, TimestampFormat.Iena)
			{
				_numA2Ds = numA2Ds,
				Samples = new List<ScannerSample>(),
				TemperaturePacket = false
			};
			ushort scannerNum = BitConverter.ToUInt16(buffer.ReverseEndian16(0), 0);

			byte[] buf = new byte[8];
			for (int i = 0; i < 6; i++)
			{
				buf[i] = buffer[10 - i];
			}
			// This is the shared base time; each sample adds its own 16-bit increment to it.
			ulong baseTime = BitConverter.ToUInt64(buf, 0);

			int index = 8 + 6;
			// After byte 14 come numSensorsPerA2D blocks, each a 2-byte increment followed by
			// numA2Ds floats. With 8 A2Ds and 8 sensors, the frame spans 14 + 8 × 34 = 286 bytes.
			for (int sensor = 0; sensor < numSensorsPerA2D; sensor++)
			{
				ScannerSample sample = new ScannerSample(numA2Ds);
				ushort increment = BitConverter.ToUInt16(buffer.ReverseEndian16(index), 0);
				index += 2;
				sample.IenaTime = baseTime + increment;

				for (int i = 0; i < numA2Ds; i++)
				{
					// The sensor index picks the channel within each A2D's group, so with 8 A2Ds,
					// sensor 3 on A2D 2 gives channel 19.
					int channel = i * numA2Ds + sensor; 
					double reading = BitConverter.ToSingle(buffer.ReverseEndian32(index), 0);
					index += 4;

					sample.Channels[i] = channel;
					sample.Readings[i] = reading;
				}

				packet.Samples.Add(sample);
			}
			return packet;
		}

	}
}
