/*
 * Holds the preview of one attachment as text, an image or a fallback message. The message preview
 * applies only when there is neither text nor an image.
 */
using System.Windows.Media;

namespace MboxToPDF.Models
{
    public class AttachmentPreviewResult
    {
        public EmailAttachment Attachment { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public string TextContent { get; set; }
        public ImageSource ImageSource { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Text made only of whitespace counts as no text preview.
        /// </summary>
        public bool HasTextPreview => !string.IsNullOrWhiteSpace(TextContent);
        public bool HasImagePreview => ImageSource != null;
        public bool HasMessagePreview => !HasTextPreview && !HasImagePreview;
    }
}
