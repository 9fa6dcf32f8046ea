/*
 * WPF binding converter that turns an EmailItem into the brush for its first named attachment,
 * through GetFirstFileName and BadgeBrush. Any other bound value gets the default brush, and
 * converting back throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MboxToPDF.Models;

namespace MboxToPDF.Views.Controls
{
    public sealed class EmailItemAttachmentBadgeBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not EmailItem email)
            {
                return AttachmentChipAppearance.BadgeBrush(string.Empty);
            }

            string name = AttachmentChipAppearance.GetFirstFileName(email);
            return AttachmentChipAppearance.BadgeBrush(name);
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
