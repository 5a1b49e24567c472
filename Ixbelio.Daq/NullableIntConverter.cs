/*
 * Lets a text binding edit a nullable int: values pass to the view unchanged. On the way back,
 * text that parses gives an int and anything else gives null.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Ixbelio.Daq
{
    public class NullableIntConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
        object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
        {
            // For example, "42" gives 42, while "4.2" or empty text gives null and clears the
            // bound value.
            if (!int.TryParse(value.ToString(), out int ans))
                return null;
            return ans;
        }
    }
}
