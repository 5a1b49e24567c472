/*
 * Converts an IPAddress to the text a binding shows, and edited text back to an IPAddress.
 */
using System;
using System.Globalization;
using System.Net;
using System.Windows;
using System.Windows.Data;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Converts an IPAddress to and from its text.
    /// </summary>
    public class IPAddressConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IPAddress address;
            // Text that does not parse, or null, gives UnsetValue, so the binding leaves the
            // source address unchanged.
            return IPAddress.TryParse((string)value, out address) ? address : DependencyProperty.UnsetValue;
        }
    }
}
