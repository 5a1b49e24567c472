using System.Collections.Generic;
using System.Linq;
using Ixbelio.Utilities;

namespace Ixbelio.DevicesAsync
{
	public static class TransducerFilter
	{
		private static int[] _filterFrequencies_percent;

		/// <summary>
		/// Array of valid TransducerFilterFrequency percentages
		/// 
		/// These need to be in sync with Common.TransducerFilterFrequency enumeration
		/// </summary>
		/// <remarks>
		/// This member was originally a field but has been turned into
		/// a property to faciliate lazy initialization.  This, in turn,
		/// allows the dependency between static fields to be tolerable.
		/// </remarks>
		public static int[] FilterFrequencies_percent
		{
			get
			{
				if (_filterFrequencies_percent == null)
				{
					_filterFrequencies_percent = new int[typeof(TransducerFilterFrequencyPercent).GetEnumValues().Length];
					foreach (TransducerFilterFrequencyPercent en in typeof(TransducerFilterFrequencyPercent).GetEnumValues())
					{
						// This requires the enum's integer values to run 0..N-1 without gaps,
						// matching the list index used by GetFilterFrequencyPercent.
						_filterFrequencies_percent[(int)en] = en.GetEnumValue();
					}
				}
				return _filterFrequencies_percent;
			}
		}

		public static IList<int> GetFilterFrequencies_Hz(float samplingRate_kHz)
		{
			// percent/100 of kHz*1000 is percent*kHz*10; for example, 25 at 2.5 kHz gives 625 Hz.
			// The cast truncates fractions.
			return FilterFrequencies_percent.Select(f => (int) (f*samplingRate_kHz*10)).ToList();
		}

		public static TransducerFilterFrequencyPercent? GetFilterFrequencyPercent(int frequency_Hz, float samplingRate_kHz)
		{
			// Only an exact match on the truncated Hz values is found; a value off by rounding
			// returns null.
			int frequencyIndex = GetFilterFrequencies_Hz(samplingRate_kHz).IndexOf(frequency_Hz);
			if (frequencyIndex < 0)
			{
				return null;
			}
			return (TransducerFilterFrequencyPercent) frequencyIndex;
		}

		public static int FrequencyHz(TransducerFilterFrequencyPercent frequencyPercent, int samplingRate)
		{
			// samplingRate is in Hz and integer division truncates; for example, 25 percent of
			// 1001 gives 250.
			return frequencyPercent.GetEnumValue() * samplingRate / 100;
		}
	}
}
