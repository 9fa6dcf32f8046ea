/*
 * Builds the attachment chip caption from the first named attachment and the count from
 * TotalAttachmentCount. It returns an empty string for non-emails, for emails without attachments,
 * and for a zero count.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MboxToPDF.Models;

namespace MboxToPDF.Views.Controls
{
    /// <summary>Primary attachment file name plus (optional) " + N attachments" for additional parts.</summary>
    public sealed class EmailItemAttachmentChipCaptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not EmailItem email || !email.HasAttachments)
            {
                return string.Empty;
            }

            int total = AttachmentChipAppearance.TotalAttachmentCount(email);
            if (total <= 0)
            {
                return string.Empty;
            }

            string primary = AttachmentChipAppearance.GetFirstFileName(email);
            // Attachments that all lack names still produce a caption, using the word "Attachment"
            // as its base.
            string baseName = string.IsNullOrEmpty(primary) ? "Attachment" : primary;

            if (total <= 1)
            {
                return baseName;
            }

            // The named attachment is already shown, so only the rest are counted. A total of 3
            // gives "a.pdf + 2 attachments", and a total of 2 gives the singular "a.pdf + 1
            // attachment".
            int extra = total - 1;
            string more = extra == 1 ? "+ 1 attachment" : $"+ {extra} attachments";
            return $"{baseName} {more}";
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
