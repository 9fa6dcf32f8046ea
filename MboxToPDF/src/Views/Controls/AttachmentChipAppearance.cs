/*
 * Maps an email's attachments to what an attachment chip shows: the first usable file name, a
 * total count, and a short badge label and badge brush chosen from the file extension. The
 * converters in this folder call GetFirstFileName first and pass its result to BadgeLabel or
 * BadgeBrush. An email without any named attachment therefore ends up with the empty-name
 * fallbacks.
 */
using System;
using System.IO;
using System.Windows.Media;
using MboxToPDF.Models;

namespace MboxToPDF.Views.Controls
{
    /// <summary>Badge text and brush for attachment chips (extension-based, list row + preview).</summary>
    internal static class AttachmentChipAppearance
    {
        /// <summary>
        /// Returns the trimmed name of the first attachment whose name is not null or whitespace,
        /// skipping null entries. It returns an empty string when there are no attachments or none
        /// is named. Example: names [null, "  ", " a.pdf "] give "a.pdf".
        /// </summary>
        public static string GetFirstFileName(EmailItem? e)
        {
            if (e?.Attachments == null || e.Attachments.Count == 0)
            {
                return string.Empty;
            }

            foreach (EmailAttachment a in e.Attachments)
            {
                if (a != null && !string.IsNullOrWhiteSpace(a.FileName))
                {
                    return a.FileName.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reports the larger of the stored AttachmentCount and the attachment list's size, so
        /// whichever is bigger wins. It returns 0 whenever HasAttachments is false, whatever the
        /// other two values are. Example: a stored count of 3 with 1 listed item gives 3.
        /// </summary>
        public static int TotalAttachmentCount(EmailItem? e)
        {
            if (e == null || !e.HasAttachments)
            {
                return 0;
            }

            int fromFlag = e.AttachmentCount;
            int fromList = e.Attachments?.Count ?? 0;
            return Math.Max(fromFlag, fromList);
        }

        public static string BadgeLabel(string fileName)
        {
            // Path.GetExtension keeps the dot, so it is stripped and the rest upper-cased;
            // "report.Docx" yields "DOCX". A name with no extension, or an empty name, gets the
            // FILE label.
            string ext = Path.GetExtension(fileName)?.TrimStart('.').ToUpperInvariant() ?? string.Empty;
            if (string.IsNullOrEmpty(ext))
            {
                return "FILE";
            }

            switch (ext)
            {
                case "PDF":
                    return "PDF";
                case "DOC":
                case "DOCX":
                    return "DOC";
                case "XLS":
                case "XLSX":
                case "CSV":
                    return "XLS";
                case "PPT":
                case "PPTX":
                    return "PPT";
                case "PNG":
                case "JPG":
                case "JPEG":
                case "GIF":
                case "BMP":
                case "WEBP":
                case "SVG":
                    return "IMG";
                case "ZIP":
                case "RAR":
                case "7Z":
                    return "ZIP";
                case "TXT":
                    return "TXT";
                case "HTML":
                case "HTM":
                    return "WEB";
                default:
                    // Unknown extensions are shown as themselves, cut to four characters:
                    // "MARKDOWN" becomes "MARK", while "MD" stays "MD".
                    return ext.Length > 4 ? ext.Substring(0, 4) : ext;
            }
        }

        /// <summary>
        /// Uses the same extension families as BadgeLabel, lower-cased, but svg, txt, htm and html
        /// have no case here and fall to the default colour. A new brush is created on every call.
        /// </summary>
        public static SolidColorBrush BadgeBrush(string fileName)
        {
            string ext = (Path.GetExtension(fileName) ?? string.Empty).TrimStart('.').ToLowerInvariant();
            Color c;
            switch (ext)
            {
                case "pdf":
                    c = Color.FromRgb(211, 47, 47);
                    break;
                case "doc":
                case "docx":
                    c = Color.FromRgb(26, 115, 232);
                    break;
                case "xls":
                case "xlsx":
                case "csv":
                    c = Color.FromRgb(15, 157, 88);
                    break;
                case "ppt":
                case "pptx":
                    c = Color.FromRgb(217, 48, 37);
                    break;
                case "png":
                case "jpg":
                case "jpeg":
                case "gif":
                case "bmp":
                case "webp":
                    c = Color.FromRgb(244, 180, 0);
                    break;
                case "zip":
                case "rar":
                case "7z":
                    c = Color.FromRgb(121, 85, 72);
                    break;
                default:
                    c = Color.FromRgb(95, 99, 104);
                    break;
            }

            return new SolidColorBrush(c);
        }
    }
}
