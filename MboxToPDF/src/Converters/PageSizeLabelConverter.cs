using System;
using System.Globalization;
using System.Windows.Data;

namespace MboxToPDF.Converters
{
    /// <summary>
    /// Bridges an int page size (-1 = All, otherwise a count) and its
    /// "All / 10 / 25 / 50" label, in both directions.
    /// </summary>
    [ValueConversion(typeof(int), typeof(string))]
    public class PageSizeLabelConverter : IValueConverter
    {
        /// <summary>
        /// A null value gives an empty label rather than throwing.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is int i && i == -1 ? "All" : value?.ToString() ?? string.Empty;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unparsable text and non-string values both fall back to a page size of 10, never to
            // All.
            if (value is string s)
                return s == "All" ? -1 : (int.TryParse(s, out int n) ? n : 10);
            return 10;
        }
    }
}
