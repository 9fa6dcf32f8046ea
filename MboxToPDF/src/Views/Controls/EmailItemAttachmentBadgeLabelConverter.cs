/*
 * WPF binding converter that turns an EmailItem into the badge text for its first named
 * attachment, through GetFirstFileName and BadgeLabel. Any value that is not an EmailItem gets
 * "FILE", the same text BadgeLabel returns for an empty name.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MboxToPDF.Models;

namespace MboxToPDF.Views.Controls
{
    public sealed class EmailItemAttachmentBadgeLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not EmailItem email)
            {
                return "FILE";
            }

            string name = AttachmentChipAppearance.GetFirstFileName(email);
            return AttachmentChipAppearance.BadgeLabel(name);
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
