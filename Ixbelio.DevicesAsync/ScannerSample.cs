namespace Ixbelio.DevicesAsync
{
	public class ScannerSample
	{
		/// <summary>
		/// Channel is purposefully an int.  This is the "Transducer" channel and
		/// doesn't equate to A2D.  For instance some S4 scanners have 32 A2Ds but
		/// can be configured via A2D mapping to report transducers 1-96.
		/// </summary>
		public int[] Channels { get; private set; }

		/// <summary>
		/// Depending on PressurePercent, this is either the scaled value (0-1.0) or full resolution
		/// 29-bit value (0-268435456 (2^28))
		/// </summary>
		public double[] Readings { get; private set; }
		public ulong IenaTime { get; set; }

		public int PtpTime_s { get; set; }
		public int PtpTime_ns { get; set; }

		/// <summary>
		/// Both arrays get numSensors entries; Readings[i] belongs to Channels[i].
		/// </summary>
		public ScannerSample(int numSensors)
		{
			Channels = new int[numSensors];
			Readings = new double[numSensors];
		}
	}
}
