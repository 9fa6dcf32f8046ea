using MboxToPDF.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MboxToPDF.Services
{
    public interface IPdfConverterService
    {
        /// <summary>
        /// Attachments are embedded by default here, unlike the raw-bytes path.
        /// </summary>
        Task<PdfConversionResult> ConvertEmailToPdfAsync(EmailItem email, string outputFolder, string namingFormat, bool embedAttachments = true, CancellationToken cancellationToken = default);

        /// <summary>
        /// Converts an email to raw PDF bytes without writing a file.
        /// </summary>
        Task<PdfConversionResult> ConvertEmailToRawBytesAsync(EmailItem email, bool renderAttachments = false, CancellationToken cancellationToken = default);
        /// <summary>
        /// Joins raw PDFs into one document and watermarks the result.
        /// </summary>
        byte[] MergeAndWatermark(IEnumerable<byte[]> rawPdfList);

        byte[] EmbedAttachmentsInPdf(byte[] pdfBytes, IReadOnlyList<EmailAttachment> attachments);

        /// <summary>
        /// Reports whether the native PDF renderer library could be used.
        /// </summary>
        bool IsNativeDllAvailable { get; }

        /// <summary>Number of parallel PDF-rendering workers.</summary>
        int ParallelDegree { get; }
    }
}
