using System.Linq;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// A packet a DAQ streams, big-endian: int32 number of samples N, int32 temperature flag (1: a temperature row follows
    /// the samples), int32 time base in seconds; then N rows (and the temperature row), each an int32 time in ns after the
    /// time base and a float32 per channel (maxChannels of them): 12 + rows * (4 + 4 * maxChannels) bytes.
    /// </summary>
    public class DaqPacket : DevicePacket
    {
        /// <summary>Values[sample][channel].</summary>
        public double[][] Values { get; private set; }
        /// <summary>Temperature per channel; null when the packet has no temperature row.</summary>
        public double[] TemperatureValues { get; private set; }
        public int[] Seconds { get; private set; }
        public int[] Nanoseconds { get; private set; }
        public int NumberSamples { get; private set; }
        public bool TemperaturePacket { get; private set; }

        /// <summary>Parses a packet laid out as the class summary says.</summary>
        public static DaqPacket ParseBinaryAllSample(byte[] packet, int maxChannels)
        {
            // For example, with maxChannels 8 a row is 36 bytes. Ten samples plus a temperature
            // row then take 12 + 11 * 36 = 408 bytes.
            int n = ReadInt32(packet, 0), s = ReadInt32(packet, 8), row = 4 + 4 * maxChannels;
            var daqPacket = new DaqPacket { NumberSamples = n, TemperaturePacket = ReadInt32(packet, 4) == 1, Values = new double[n][], Seconds = new int[n], Nanoseconds = new int[n] };
            for (int i = 0; i < n; i++)
            {
                int ns = ReadInt32(packet, 12 + i * row);
                // Nanosecond offsets of a second or more carry into Seconds. For example,
                // 1500000000 ns adds 1 s and leaves 500000000. A negative offset leaves a negative
                // remainder.
                daqPacket.Seconds[i] = s + ns / 1000000000;
                daqPacket.Nanoseconds[i] = ns % 1000000000;
                daqPacket.Values[i] = ReadRow(packet, 16 + i * row, maxChannels);
            }
            // The temperature row sits after the N sample rows. Its 4-byte time field is skipped,
            // not read.
            if (daqPacket.TemperaturePacket)
                daqPacket.TemperatureValues = ReadRow(packet, 16 + n * row, maxChannels);
            return daqPacket;
        }

        private static double[] ReadRow(byte[] packet, int index, int count)
        {
            return Enumerable.Range(0, count).Select(c => (double)ReadSingle(packet, index + 4 * c)).ToArray();
        }
    }
}
