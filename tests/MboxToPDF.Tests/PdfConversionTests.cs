/*
 * Renders emails from TestSupport.LoadedEmail to PDF with PdfConverterService and reads the output
 * back with PdfPig. The checks cover text, page numbering, the watermark and embedded attachments.
 * The WatermarkService gets a licence check that returns false, so a single converted file is
 * expected to carry the watermark, while raw conversion for merging is expected to carry none. The
 * tests also cover file naming, numbered names when a file already exists, and
 * HtmlNormalizerService stripping a full HTML document down to its body content.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MboxToPDF.Models;
using MboxToPDF.Services;
using UglyToad.PdfPig;
using Xunit;

namespace MboxToPDF.Tests
{
    /// <summary>
    /// A PDF per email and one merged PDF, rendered by the DinkToPdf stand-in through wkhtmltopdf.
    /// </summary>
    public class PdfConversionTests
    {
        // Built as MainViewModel builds it, for a copy that is not licensed.
        private readonly PdfConverterService _pdf = new PdfConverterService(
            new HtmlNormalizerService(), new EmailTemplateService(), new WatermarkService(() => false));

        /// <summary>
        /// The text of every page, with the reader's word gaps made single spaces.
        /// </summary>
        private static string Text(byte[] pdf)
        {
            using var doc = PdfDocument.Open(pdf);
            // Collapsing every whitespace run lets phrases such as "Alice Smith" or "1/1" match
            // however the reader spaced the words.
            return Regex.Replace(string.Join("\n", doc.GetPages().Select(p => p.Text)), @"\s+", " ");
        }

        [Fact]
        public async Task ConvertEmailToPdfAsync_writes_a_watermarked_numbered_pdf_with_its_attachments()
        {
            string folder = TestSupport.NewFolder();
            var email = TestSupport.LoadedEmail("Quarterly figures");

            var first = await _pdf.ConvertEmailToPdfAsync(email, folder, "Subject + Date (dd-mm-yyyy)", embedAttachments: true);

            Assert.True(first.Success, first.ErrorMessage);
            // The subject's space becomes an underscore and the date is appended day-month-year.
            Assert.Equal(Path.Combine(folder, "Quarterly_figures_07-01-2025.pdf"), first.PdfFilePath);
            byte[] bytes = File.ReadAllBytes(first.PdfFilePath);
            string text = Text(bytes);
            Assert.Contains("Quarterly figures", text);
            Assert.Contains("Alice Smith", text);
            Assert.Contains("Body of Quarterly figures", text);
            // The copy is unlicensed, so the watermark text appears on the page.
            Assert.Contains("MibeTra", text);
            // Pages are numbered "page/total": a one-page email shows 1/1.
            Assert.Contains("1/1", text);
            using (var doc = PdfDocument.Open(bytes))
            {
                // With embedAttachments, the attachment goes in as an embedded file holding its
                // original bytes.
                Assert.True(doc.Advanced.TryGetEmbeddedFiles(out var files));
                var file = Assert.Single(files);
                Assert.Equal("attached notes", Encoding.UTF8.GetString(file.Bytes.ToArray()));
            }

            // The same email again never overwrites the first file.
            var second = await _pdf.ConvertEmailToPdfAsync(email, folder, "Subject + Date (dd-mm-yyyy)");
            // The second conversion gets " (1)" before the extension, and the first file is still
            // there.
            Assert.Equal(Path.Combine(folder, "Quarterly_figures_07-01-2025 (1).pdf"), second.PdfFilePath);
            Assert.True(File.Exists(first.PdfFilePath));
        }

        [Fact]
        public void File_names_follow_the_naming_format()
        {
            // Leading and trailing spaces, a slash and a double space test how the subject is
            // cleaned.
            var email = TestSupport.LoadedEmail(" Budget / Plan  Q1 ");

            // After trimming, each run of spaces and slashes collapses to one underscore.
            Assert.Equal("Budget_Plan_Q1_07-01-2025", PdfConverterService.BuildFileName(email, "Subject + Date (dd-mm-yyyy)"));
            // The format text is still recognised with its odd spacing, and the date comes first.
            Assert.Equal("07-01-2025_Budget_Plan_Q1", PdfConverterService.BuildFileName(email, "Date (dd-mm-yyyy)+ Subject "));
            // The sender format puts the sender's name first and still appends the date.
            Assert.Equal("Alice_Smith_Budget_Plan_Q1_07-01-2025", PdfConverterService.BuildFileName(email, "Sender + Subject"));
        }

        [Fact]
        public async Task Merged_pdf_holds_every_email_numbered_across_the_merge()
        {
            var a = TestSupport.LoadedEmail("First email");
            var b = TestSupport.LoadedEmail("Second email", index: 1);

            // Raw conversion returns bytes without writing a file, so PdfFilePath stays null.
            var rawA = await _pdf.ConvertEmailToRawBytesAsync(a, renderAttachments: true);
            var rawB = await _pdf.ConvertEmailToRawBytesAsync(b, renderAttachments: true);
            Assert.True(rawA.Success, rawA.ErrorMessage);
            Assert.Null(rawA.PdfFilePath);
            Assert.DoesNotContain("MibeTra", Text(rawA.PdfBytes));

            // The null entry is skipped, so the merge holds just the two one-page emails.
            byte[] merged = _pdf.MergeAndWatermark(new[] { rawA.PdfBytes, null, rawB.PdfBytes });
            merged = _pdf.EmbedAttachmentsInPdf(merged, a.Attachments.Concat(b.Attachments).ToList());

            string text = Text(merged);
            Assert.Contains("First email", text);
            Assert.Contains("Second email", text);
            // Numbering counts across the whole merge: the first email's page reads 1/2, not 1/1.
            Assert.Contains("1/2", text.Substring(0, text.IndexOf("Second email")));
            Assert.Contains("2/2", text);
            using var doc = PdfDocument.Open(merged);
            Assert.Equal(2, doc.NumberOfPages);
            Assert.True(doc.Advanced.TryGetEmbeddedFiles(out var files));
            // Both emails carry an attachment named notes.txt, so the second one is embedded as
            // notes_1.txt. The ordinal sort makes the comparison independent of the order of
            // embedding.
            Assert.Equal(new[] { "notes.txt", "notes_1.txt" }, files.Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void Normalize_keeps_the_body_and_its_styles_and_drops_scripts_and_head_tags()
        {
            string html = "<!DOCTYPE html><html><head><title>T</title><meta charset=\"utf-8\">" +
                          "<style>p{color:red}</style><script>alert(1)</script></head>" +
                          "<body onload=\"x()\"><p>Hello</p><script src=\"a.js\"></script></body></html>";

            // Keeps the style block from the head and the body's inner content. The title, meta,
            // scripts, the doctype and the body's attributes are dropped.
            string normalized = new HtmlNormalizerService().Normalize(html);

            Assert.Equal("<style>p{color:red}</style><p>Hello</p>", normalized);
            // Whitespace-only input gives an empty string.
            Assert.Equal("", new HtmlNormalizerService().Normalize("  "));
        }
    }
}
