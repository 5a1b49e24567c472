/*
 * Shows an element only when its bound value is non-null: null gives Collapsed, which also frees
 * its layout space, and anything else gives Visible.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Ixbelio.Daq
{
    public class NullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
        object parameter, System.Globalization.CultureInfo culture)
        {
            return value == null ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
        {
            return Visibility.Collapsed;
        }
    }
}
