using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;
using MboxToPDF.Models;

namespace MboxToPDF.Services
{
    /// <summary>
    /// Previews, opens and saves one attachment for the preview's Attachments tab.
    /// </summary>
    public class AttachmentPreviewService
    {
        private const int MaxPreviewChars = 200_000;

        private static readonly string[] TextExtensions =
            { ".txt", ".csv", ".log", ".json", ".xml", ".htm", ".html", ".md", ".eml" };

        private static readonly string[] ImageExtensions =
            { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".ico" };

        /// <summary>
        /// Text wins, then a picture WPF can decode, else a message that there is no preview.
        /// </summary>
        public AttachmentPreviewResult CreatePreview(EmailAttachment attachment)
        {
            byte[] bytes = attachment.ContentBytes ?? Array.Empty<byte>();
            string type = attachment.ContentType ?? string.Empty;
            string ext = Path.GetExtension(attachment.FileName ?? string.Empty).ToLowerInvariant();
            var result = new AttachmentPreviewResult
            {
                Attachment = attachment,
                Title      = attachment.FileName,
                Summary    = (string.IsNullOrWhiteSpace(type) ? "Unknown type" : type) + " · " + attachment.SizeDisplay,
            };

            if (type.StartsWith("text/", StringComparison.OrdinalIgnoreCase) || TextExtensions.Contains(ext))
            {
                string text = Encoding.UTF8.GetString(bytes);
                result.TextContent = text.Length > MaxPreviewChars
                    ? text.Substring(0, MaxPreviewChars) + "\n\n… (preview cut here; open or save the file to see all of it)"
                    : text;
            }
            else if (type.StartsWith("image/", StringComparison.OrdinalIgnoreCase) || ImageExtensions.Contains(ext))
            {
                result.ImageSource = DecodeImage(bytes);
            }

            if (!result.HasTextPreview && !result.HasImagePreview)
                result.Message = "There is no preview for this type of file. Open it with its program or save it.";
            return result;
        }

        /// <summary>
        /// Writes the bytes into a folder of its own under the temp path, named as the parser makes
        /// names safe, and opens the file with the shell.
        /// </summary>
        public void OpenWithDefaultApp(EmailAttachment attachment)
        {
            string folder = Path.Combine(Path.GetTempPath(), "MboxToPDF-attachments", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, MboxParserService.SanitizeAttachmentFileName(attachment.FileName));
            File.WriteAllBytes(path, attachment.ContentBytes ?? Array.Empty<byte>());
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        public void SaveToFile(EmailAttachment attachment, string path)
        {
            File.WriteAllBytes(path, attachment.ContentBytes ?? Array.Empty<byte>());
        }

        /// <summary>
        /// Null when the bytes are not a picture WPF can decode; the message is shown instead.
        /// </summary>
        private static BitmapImage DecodeImage(byte[] bytes)
        {
            try
            {
                var image = new BitmapImage();
                using (var stream = new MemoryStream(bytes))
                {
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                }
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }
    }
}
