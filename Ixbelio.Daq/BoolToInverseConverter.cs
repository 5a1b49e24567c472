/*
 * Negates a bool in both binding directions; any non-bool value, null included, returns
 * Binding.DoNothing, so the binding leaves its target unchanged.
 */
using System;
using System.Windows.Data;

namespace Ixbelio.Daq {
   class BoolToInverseConverter : IValueConverter {
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
         if (value is bool) return !(bool)value;
         return Binding.DoNothing;
      }

      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
         if (value is bool) return !(bool)value;
         return Binding.DoNothing;
      }
   }
}
