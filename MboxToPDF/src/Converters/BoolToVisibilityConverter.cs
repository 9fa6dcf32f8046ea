/*
 * Maps a bool to Visible or Collapsed for WPF bindings, and an "Invert" parameter flips the
 * result; ConvertBack reports whether the value is Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MboxToPDF.Converters
{
    /// <summary>
    /// True → Visible, False → Collapsed. Pass ConverterParameter="Invert" to
    /// flip the polarity.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a boxed bool, including null, counts as false.
            bool boolValue = value is bool b && b;
            bool invert = parameter is string s &&
                          string.Equals(s, "Invert", StringComparison.OrdinalIgnoreCase);
            // XOR flips only when inverted: false with "Invert" gives Visible, true gives
            // Collapsed.
            return (boolValue ^ invert) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is Visibility v && v == Visibility.Visible;
    }
}
