using System;
using Ixbelio.Utilities;

namespace Ixbelio.DevicesAsync
{
	public static class Timestamp
	{
		private static string[] _timestampFormats;

		/// <summary>
		/// Returns the array of available timestamp descriptions
		/// 
		/// These need to be in sync with Common.TimestampFormat enumeration
		/// </summary>
		/// <remarks>
		/// This member was originally a field but has been turned into
		/// a property to faciliate lazy initialization.  This, in turn,
		/// allows the dependency between static fields to be tolerable.
		/// </remarks>
		public static string[] TimestampFormats
		{
			get
			{
				// This is not locked: concurrent first reads may each build an array, but the
				// contents are identical.
				if (_timestampFormats == null)
				{
					_timestampFormats = new string[Enum.GetValues(typeof (TimestampFormat)).Length];
					foreach (TimestampFormat en in Enum.GetValues(typeof (TimestampFormat)))
					{
						// Indexing by the integer value requires TimestampFormat values to run
						// 0..N-1 without gaps, or this throws.
						_timestampFormats[(int) en] = en.GetEnumDescription();
					}
				}
				return _timestampFormats;
			}
		}
	}
}
