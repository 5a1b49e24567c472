/*
 * Picks a text colour from a fail flag for WPF bindings: true gives a red brush and false a black
 * one. The bound value must be a bool, because it is unboxed directly.
 */
namespace Ixbelio.Daq
{
    using System;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Media;

    public class FailConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
        object parameter, System.Globalization.CultureInfo culture)
        {
            bool b = (bool)value;
            if (b)
            {
                return Brushes.Red;
            }
            return Brushes.Black;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
        {
            // Any brush converts back to false.
            return false;
        }
    }
}
