/*
 * Converts an email to PDF. It takes the HTML body, or else the plain-text body HTML-encoded,
 * normalizes it, wraps it in a template and renders it with one process-wide wkhtmltopdf
 * converter. A one-slot semaphore lets only one render run in the native library at a time. The
 * in-memory path returns the raw render. The save path watermarks it, optionally embeds the
 * attachments as PDF file attachments, and writes the file under a cleaned folder with a name
 * built from subject, date or sender, made unique. Other helpers merge several PDFs into one
 * watermarked document or embed attachments into existing bytes. Failures other than cancellation
 * come back as an unsuccessful result carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using iTextSharp.text;
using iTextSharp.text.pdf;
using DinkToPdf;
using DinkToPdf.Contracts;
using MboxToPDF.Models;

namespace MboxToPDF.Services
{
    // ================================================================
    //  PDF Converter – powered by DinkToPdf, which wraps wkhtmltopdf
    //
    //  Requires: libwkhtmltox.dll next to MboxToPDF.exe.
    // ================================================================
    public class PdfConverterService : IPdfConverterService
    {
        private readonly IHtmlNormalizerService _normalizer;
        private readonly IEmailTemplateService  _template;
        private readonly IWatermarkService      _watermark;

        private static readonly string DllName = "libwkhtmltox.dll";

        // One shared SynchronizedConverter per process – double-checked locking
        // prevents two threads from racing to construct it simultaneously.
        private static readonly object _converterLock = new object();
        /// <summary>
        /// Created on first use by GetConverter and kept for the life of the process.
        /// </summary>
        private static SynchronizedConverter _converter;

        /// <summary>
        /// Admits one ConvertInternal call at a time into the native converter, across all
        /// instances of this service.
        /// </summary>
        private static readonly SemaphoreSlim _wkhtmlGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Reports one degree of parallelism, matching the single-slot gate.
        /// </summary>
        public int ParallelDegree => 1;

        public bool IsNativeDllAvailable
        {
            get
            {
                // Checks only that the DLL file exists in the application base directory, not that
                // it loads.
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DllName);
                return File.Exists(path);
            }
        }

        public PdfConverterService(
            IHtmlNormalizerService normalizer,
            IEmailTemplateService template,
            IWatermarkService watermark = null)
        {
            _normalizer = normalizer;
            _template   = template;
            // Without an injected watermark service, a default one is built whose license check
            // always reports unlicensed.
            _watermark  = watermark ?? new WatermarkService();
        }

        // ── Converter singleton ────────────────────────────────────────
        private IConverter GetConverter()
        {
            if (_converter != null)
                return _converter;

            lock (_converterLock)
            {
                if (_converter == null)
                    _converter = new SynchronizedConverter(new PdfTools());
            }
            return _converter;
        }

        // ── 1. Email → PDF saved to disk ─────────────────────────────────
        public Task<PdfConversionResult> ConvertEmailToPdfAsync(
            EmailItem email, string outputFolder, string namingFormat,
            bool embedAttachments = true, CancellationToken cancellationToken = default)
        {
            // Runs on the thread pool. The token stops the task only if it is already canceled
            // before the task starts, and after that it is checked only while waiting for the
            // gate.
            return Task.Run(() => ConvertInternal(
                email, outputFolder, namingFormat, true, embedAttachments, cancellationToken), cancellationToken);
        }

        // ── 2. Email → Raw PDF Bytes (No Save, pure memory for UI) ────────
        public Task<PdfConversionResult> ConvertEmailToRawBytesAsync(
            EmailItem email, bool renderAttachments = false, CancellationToken cancellationToken = default)
        {
            // Passes saveFile as false, so no watermark, attachment embedding or disk write
            // happens. renderAttachments reaches only the template.
            return Task.Run(() => ConvertInternal(
                email, null, null, false, renderAttachments, cancellationToken), cancellationToken);
        }

        // ── iTextSharp PDF merge + Watermark ─────────────────────────────
        public byte[] MergeAndWatermark(IEnumerable<byte[]> rawPdfList)
        {
            // Copies every page of each input, in order, into one document through PdfCopy, then
            // watermarks the merged bytes once. Any page numbers the watermark service stamps
            // therefore count across the whole result.
            using (var ms = new MemoryStream())
            {
                var doc = new Document();
                var writer = new PdfCopy(doc, ms);
                doc.Open();

                foreach (var pdfData in rawPdfList)
                {
                    // Null or empty entries are skipped rather than failing the merge.
                    if (pdfData == null || pdfData.Length == 0) continue;
                    using (var reader = new PdfReader(pdfData))
                    {
                        // iTextSharp numbers pages from 1.
                        for (int i = 1; i <= reader.NumberOfPages; i++)
                            writer.AddPage(writer.GetImportedPage(reader, i));
                        reader.Close();
                    }
                }

                // Closing the document finishes writing the PDF into the stream before ToArray
                // reads it.
                doc.Close();
                byte[] mergedPdf = ms.ToArray();
                return _watermark.ApplyWatermark(mergedPdf);
            }
        }

        public byte[] EmbedAttachmentsInPdf(byte[] pdfBytes, IReadOnlyList<EmailAttachment> attachments)
        {
            return EmbedAttachmentList(pdfBytes, attachments);
        }

        // ── Core HTML→PDF conversion ──────────────────────────────────────
        private PdfConversionResult ConvertInternal(
            EmailItem email, string outputFolder, string namingFormat,
            bool saveFile, bool embedAttachments, CancellationToken cancellationToken = default)
        {
            // EmailId is set before the try, so failed results still identify the email.
            var result = new PdfConversionResult { EmailId = email.Id };

            try
            {
                // The missing-DLL check runs on every call and turns into a failed result through
                // the catch below.
                if (!IsNativeDllAvailable)
                    throw new FileNotFoundException(
                        DllName + " not found.\n" +
                        "Run Download-NativeDeps.ps1 or place libwkhtmltox.dll next to MboxToPDF.exe.");

                // The HTML body is preferred. Plain text is HTML-encoded and wrapped in pre, so
                // markup characters print literally and line breaks are kept.
                string rawSource = !string.IsNullOrWhiteSpace(email.BodyHtml)
                    ? email.BodyHtml
                    : "<pre>" + WebUtility.HtmlEncode(email.Body ?? string.Empty) + "</pre>";

                string normalizedBody = _normalizer.Normalize(rawSource);
                // embedAttachments goes to the template as well as deciding below whether files
                // are embedded.
                string fullHtml = _template.Apply(email, normalizedBody, embedAttachments);

                var htmlToPdf = new HtmlToPdfDocument()
                {
                    GlobalSettings =
                    {
                        ColorMode    = ColorMode.Color,
                        Orientation  = Orientation.Portrait,
                        PaperSize    = PaperKind.A4,
                        Margins      = new MarginSettings
                        {
                            Top    = 15, Bottom = 15,
                            Left   = 15, Right  = 15,
                            Unit   = Unit.Millimeters
                        }
                    },
                    Objects =
                    {
                        new ObjectSettings
                        {
                            // JavaScript is off, and load errors for referenced resources are
                            // skipped, so wkhtmltopdf goes on rendering the rest of the page.
                            PagesCount   = true,
                            HtmlContent  = fullHtml,
                            WebSettings  =
                            {
                                DefaultEncoding = "utf-8",
                                LoadImages      = true,
                                EnableJavascript = false,
                                MinimumFontSize = 1
                            },
                            LoadSettings =
                            {
                                JSDelay          = 0,
                                LoadErrorHandling = ContentErrorHandling.Skip
                            }
                        }
                    }
                };

                // Wait sits outside the try, so a canceled wait never releases a slot it did not
                // take.
                _wkhtmlGate.Wait(cancellationToken);
                byte[] pdfBytesRaw;
                try
                {
                    pdfBytesRaw = GetConverter().Convert(htmlToPdf);
                }
                finally
                {
                    _wkhtmlGate.Release();
                }

                // Memory-only results skip the watermark and the attachments, so callers get the
                // bare render.
                if (!saveFile)
                {
                    result.Success    = true;
                    result.PdfBytes   = pdfBytesRaw;
                }
                else
                {
                    // The watermark is applied first and the attachments are embedded into its
                    // output. The same bytes are written to disk and returned in PdfBytes.
                    byte[] finalPdfBytes = _watermark.ApplyWatermark(pdfBytesRaw);

                    // email.Attachments is never null because its setter replaces null with an
                    // empty list.
                    byte[] pdfWithAtt = embedAttachments
                        ? EmbedAttachmentList(finalPdfBytes, email.Attachments)
                        : finalPdfBytes;

                    string folder = SanitizeFolderPath(outputFolder);
                    Directory.CreateDirectory(folder);
                    // .pdf is appended after BuildFileName's 120-character cut, so the file name
                    // is at most 124 characters.
                    string fileName = BuildFileName(email, namingFormat) + ".pdf";
                    // An existing file is not overwritten; a numbered name that was free when
                    // checked is used instead.
                    string safePath = GetUniqueFilePath(folder, fileName);
                    File.WriteAllBytes(safePath, pdfWithAtt);

                    result.Success      = true;
                    result.PdfFilePath   = safePath;
                    result.PdfBytes      = pdfWithAtt;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so callers see it as cancellation, not as a failed
                // result.
                throw;
            }
            catch (Exception ex)
            {
                // Only the message is kept; the exception's type and stack trace are dropped.
                result.Success      = false;
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Returns the input array unchanged when there are no bytes or no attachments. Otherwise
        /// it stamps each attachment that has content as an embedded file, under a cleaned name
        /// that is unique ignoring case.
        /// </summary>
        private static byte[] EmbedAttachmentList(
            byte[] pdfBytes,
            IReadOnlyList<EmailAttachment> attachments)
        {
            if (pdfBytes == null || pdfBytes.Length == 0 || attachments == null || attachments.Count == 0)
            {
                return pdfBytes;
            }

            using (var input = new MemoryStream(pdfBytes))
            using (var output = new MemoryStream())
            {
                using (var reader = new PdfReader(input))
                using (var stamper = new PdfStamper(reader, output))
                {
                    var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var attachment in attachments)
                    {
                        // Null or empty attachments are skipped, so they never use up a name.
                        if (attachment?.ContentBytes == null || attachment.ContentBytes.Length == 0)
                        {
                            continue;
                        }

                        // Cleaning runs before the uniqueness check, so names that differ only in
                        // invalid characters collide. For example, "a:b.txt" and "a?b.txt" both
                        // become a_b.txt, and the second gets a_b_1.txt.
                        string displayName = MakeSafeAttachmentName(attachment.FileName);
                        displayName = MakeUniqueAttachmentDisplayName(displayName, usedNames);
                        // PDF attachments are stored without compression; everything else uses the
                        // default compression.
                        // iTextSharp.LGPLv2.Core throws on a null file path, so the display name is
                        // passed there; with the bytes given, nothing is read from disk.
                        PdfFileSpecification spec = UseRawBytesForEmbeddedAttachment(attachment)
                            ? PdfFileSpecification.FileEmbedded(
                                stamper.Writer,
                                displayName,
                                displayName,
                                attachment.ContentBytes,
                                PdfStream.NO_COMPRESSION)
                            : PdfFileSpecification.FileEmbedded(
                                stamper.Writer,
                                displayName,
                                displayName,
                                attachment.ContentBytes);

                        // The display name is also passed as the attachment's description.
                        stamper.AddFileAttachment(displayName, spec);
                    }
                }

                // ToArray runs after the stamper's using block has closed it, which completes the
                // output PDF.
                return output.ToArray();
            }
        }

        /// <summary>
        /// A name ending in .pdf, in any case, matches first. Otherwise any content type containing
        /// "pdf", such as application/pdf, matches.
        /// </summary>
        private static bool UseRawBytesForEmbeddedAttachment(EmailAttachment attachment)
        {
            string fileName = attachment?.FileName ?? string.Empty;
            if (fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string contentType = attachment?.ContentType ?? string.Empty;
            return contentType.IndexOf("pdf", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Adds the name to usedNames and returns it, trying stem_1, stem_2 and so on after a
        /// clash. For example, report.pdf twice gives report.pdf, then report_1.pdf. Matching
        /// ignores case, so Report.PDF also clashes and becomes Report_1.PDF.
        /// </summary>
        private static string MakeUniqueAttachmentDisplayName(
            string baseName,
            HashSet<string> usedNames)
        {
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = "attachment.bin";
            }

            string candidate = baseName;
            int count = 1;
            string extension = Path.GetExtension(baseName);
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(baseName);
            // A name such as ".txt" has an empty stem, so its suffixed forms become
            // attachment_1.txt.
            if (string.IsNullOrEmpty(fileNameWithoutExtension))
            {
                fileNameWithoutExtension = "attachment";
            }

            while (!usedNames.Add(candidate))
            {
                candidate = $"{fileNameWithoutExtension}_{count}{extension}";
                count++;
            }

            return candidate;
        }

        private static string MakeSafeAttachmentName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return "attachment.bin";
            }

            // GetFileName drops any directory part, so "a\b\c.txt" becomes "c.txt". Invalid
            // characters then turn into '_'.
            fileName = Path.GetFileName(fileName.Trim());
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalid, '_');
            }

            return string.IsNullOrWhiteSpace(fileName) ? "attachment.bin" : fileName;
        }

        /// <summary>
        /// Returns folder\fileName if it is free, else tries "name (1).ext", "name (2).ext" and
        /// upward until a path does not exist.
        /// </summary>
        internal static string GetUniqueFilePath(string folder, string fileName)
        {
            string candidate = Path.Combine(folder, fileName);
            if (!File.Exists(candidate))
                return candidate;

            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);
            int count = 1;
            while (true)
            {
                candidate = Path.Combine(
                    folder,
                    $"{fileNameWithoutExtension} ({count}){extension}");
                if (!File.Exists(candidate))
                    return candidate;
                count++;
            }
        }

        // ── File naming ───────────────────────────────────────────────────
        internal static string BuildFileName(EmailItem email, string namingFormat)
        {
            // A null subject or sender becomes a placeholder, and the date is day-month-year
            // joined by hyphens.
            string safeSubject  = MakeSafe(email.Subject  ?? "NoSubject");
            string safeDate     = email.Date.ToString("dd-MM-yyyy");
            string safeFrom     = MakeSafe(email.FromDisplay ?? "Unknown");

            // Matching is loose and ignores case. Anything starting with "date" puts the date
            // first, anything else containing "sender" gives sender_subject_date, and everything
            // else, null included, gives subject_date.
            string f = (namingFormat ?? "Subject + Date").ToLowerInvariant();
            string result;

            if (f.StartsWith("date"))
                result = safeDate + "_" + safeSubject;
            else if (f.Contains("sender"))
                result = safeFrom + "_" + safeSubject + "_" + safeDate;
            else
                result = safeSubject + "_" + safeDate;

            // The cut can drop the trailing date when the subject is long, as in the subject_date
            // format.
            return result.Length > 120 ? result.Substring(0, 120) : result;
        }

        private static string SanitizeFolderPath(string path)
        {
            // A blank folder means the system temp directory.
            if (string.IsNullOrWhiteSpace(path))
                return Path.GetTempPath();

            var invalid = new HashSet<char>(Path.GetInvalidPathChars());
            var sb = new StringBuilder(path.Length);
            foreach (char c in path)
                sb.Append(invalid.Contains(c) || c < 32 ? '_' : c);
            return sb.ToString();
        }

        private static readonly HashSet<char> _illegalChars =
            new HashSet<char>(Path.GetInvalidFileNameChars());

        /// <summary>
        /// Control characters, invalid file-name characters and spaces become '_', runs of '_'
        /// collapse to one, and underscores at either end are trimmed. For example, "Re: Q1 plan?"
        /// gives "Re_Q1_plan". An empty result gives "NoName".
        /// </summary>
        private static string MakeSafe(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return "NoName";

            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                sb.Append(c < 32 || _illegalChars.Contains(c) ? '_' : c);

            s = sb.ToString();
            s = s.Replace(' ', '_');
            s = Regex.Replace(s, @"_+", "_");
            s = s.Trim('_');
            return string.IsNullOrWhiteSpace(s) ? "NoName" : s;
        }
    }
}
