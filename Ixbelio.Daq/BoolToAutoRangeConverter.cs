/*
 * Maps a nullable bool to a SciChart AutoRange for WPF bindings: true gives Always, false gives
 * Never and null gives Once, and ConvertBack inverts this mapping.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using Abt.Controls.SciChart.Visuals.Axes;

namespace Ixbelio.Daq
{
    class BoolToAutoRangeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool? b = (bool?)value;
            if (b.HasValue)
            {
                if (b.Value == true)
                {
                    return AutoRange.Always;
                }
                else
                    return AutoRange.Never;
            }
            // A null value yields Once, the one AutoRange with no matching bool.
            return AutoRange.Once;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch ((AutoRange)value)
            {
                case AutoRange.Always:
                    return true;
                case AutoRange.Never:
                    return false;
                // Once, or any other mode, converts back to null, so a bound bool? round-trips
                // through Once.
                default:
                    return null;
            }
        }
    }
}
