using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using MaterialDesignThemes.Wpf;

namespace MboxToPDF.Converters
{
    /// <summary>
    /// File name string → a MaterialDesign PackIconKind chosen by extension, so
    /// the attachments panel can show a type-appropriate icon next to each
    /// file name instead of one undifferentiated paper clip.
    /// </summary>
    [ValueConversion(typeof(string), typeof(PackIconKind))]
    public class FileNameToAttachmentIconKindConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-string value becomes an empty extension and gets the generic icon;
            // lowercasing makes ".PDF" match ".pdf".
            string ext = Path.GetExtension(value as string ?? string.Empty).ToLowerInvariant();
            // Only the final extension counts, so "report.pdf.zip" shows the archive icon.
            return ext switch
            {
                ".pdf" => PackIconKind.FilePdfBox,
                ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp" or ".tif" or ".tiff"
                       => PackIconKind.FileImage,
                ".zip" or ".rar" or ".7z" => PackIconKind.FolderZip,
                ".doc" or ".docx" => PackIconKind.FileWord,
                ".xls" or ".xlsx" => PackIconKind.FileExcel,
                ".ppt" or ".pptx" => PackIconKind.FilePowerpoint,
                ".txt" or ".csv" or ".log" => PackIconKind.FileDocument,
                ".eml" or ".msg" => PackIconKind.Email,
                _ => PackIconKind.FileOutline,
            };
        }

        /// <summary>
        /// One-way only; binding this in TwoWay mode throws on write-back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
