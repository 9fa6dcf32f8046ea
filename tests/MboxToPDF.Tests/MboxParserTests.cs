/*
 * Parses the TestSupport sample mbox, or a hand-written one, with MboxParserService. Then it
 * checks the header-only pass and the on-demand body loads that fill in an email later. ParseAsync
 * yields EmailItem objects with an index, the source path, flags and an attachment count, but no
 * bodies. LoadEmailBodyAsync, LoadBodyBatchAsync and StreamingBatchConvertAsync go back to the
 * same file and fill only the emails passed in, each located by its MessageIndex. The tests check
 * that both passes count attachments the same way and that a missing file gives a failed result,
 * not an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MboxToPDF.Models;
using MboxToPDF.Services;
using Xunit;

namespace MboxToPDF.Tests
{
    /// <summary>
    /// Opening an MBOX file, and the body loading behind the preview of an email.
    /// </summary>
    public class MboxParserTests
    {
        private readonly MboxParserService _parser = new MboxParserService();

        [Fact]
        public async Task ParseAsync_maps_every_message_in_file_order()
        {
            string path = TestSupport.WriteSampleMbox();

            var result = await _parser.ParseAsync(path);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal("Gmail", result.DetectedFormat);
            // MessageIndex is zero-based in file order, and every email gets a distinct Id.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, result.Emails.Select(e => e.MessageIndex));
            Assert.Equal(5, result.Emails.Select(e => e.Id).Distinct().Count());
            Assert.All(result.Emails, e => Assert.Equal(path, e.SourceFilePath));
            // The first pass reads headers only; every body waits for a later load.
            Assert.All(result.Emails, e => Assert.False(e.IsBodyLoaded));

            var labelled = result.Emails[0];
            // The first sample email carries a label, which becomes its FolderName, and it is
            // starred and unread.
            Assert.Equal("Archived", labelled.FolderName);
            Assert.True(labelled.IsStarred);
            Assert.False(labelled.IsRead);

            var plain = result.Emails[1];
            Assert.Equal("alice@example.com", plain.From);
            Assert.Equal("Alice Smith", plain.FromName);
            Assert.Equal("bob@example.com, carol@example.com", plain.To);
            Assert.Equal("dave@example.com", plain.Cc);
            Assert.Equal("Plain hello", plain.Subject);
            // The header's UTC instant is converted to local time, so the expected value goes
            // through the same conversion.
            Assert.Equal(new DateTimeOffset(2025, 1, 7, 10, 0, 0, TimeSpan.Zero).LocalDateTime, plain.Date);
            Assert.Null(plain.FolderName);
            // X-Mozilla-Status 0005: read (1) and flagged (4).
            Assert.True(plain.IsRead);
            Assert.True(plain.IsStarred);
            // One header hash is collected, from the DKIM-Signature header. Its value is compared
            // as an opaque string.
            var hash = Assert.Single(plain.HashValues);
            Assert.Equal("DKIM-Signature", hash.HeaderName);
            Assert.Equal("47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=", hash.Value);

            var withAttachment = result.Emails[2];
            Assert.True(withAttachment.HasAttachments);
            Assert.Equal(1, withAttachment.AttachmentCount);
            // The count is known after the header pass, but the attachment list stays empty until
            // the body loads.
            Assert.Empty(withAttachment.Attachments);

            // An email with no Date header gets DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, result.Emails[3].Date);
            Assert.Equal("Café menu", result.Emails[4].Subject);
            // The encoded subject and sender name come out decoded, with their accents.
            Assert.Equal("Zoé", result.Emails[4].FromName);

            // Folder counts: "all" holds all 5, "inbox" holds 4, and the one left over is the
            // Archived email.
            Assert.Equal(5, result.FolderCounts["all"]);
            Assert.Equal(4, result.FolderCounts["inbox"]);
            Assert.Equal(1, result.FolderCounts["Archived"]);
        }

        [Fact]
        public async Task ParseAsync_counts_attachments_as_the_body_loader_does()
        {
            // A named PDF with no Content-Disposition counts; an inline image does not.
            string path = Path.Combine(TestSupport.NewFolder(), "Scans.mbox");
            // One message in mbox framing, split into three parts: plain text, a PDF with only a
            // name parameter, and a PNG marked inline.
            File.WriteAllText(path,
                "From scan@example.com Mon Jan  6 09:00:00 2025\n" +
                "From: scan@example.com\nSubject: Scan\nMIME-Version: 1.0\n" +
                "Content-Type: multipart/mixed; boundary=\"b\"\n\n" +
                "--b\nContent-Type: text/plain\n\nSee the scan.\n" +
                "--b\nContent-Type: application/pdf; name=\"scan.pdf\"\n\n%PDF-1.4\n" +
                "--b\nContent-Type: image/png\nContent-Disposition: inline; filename=\"logo.png\"\n\nPNG\n" +
                "--b--\n");

            var email = Assert.Single((await _parser.ParseAsync(path)).Emails);

            Assert.True(email.HasAttachments);
            Assert.Equal(1, email.AttachmentCount);
            // The full body load agrees with the header pass: only scan.pdf is an attachment.
            await _parser.LoadEmailBodyAsync(path, email);
            Assert.Equal("scan.pdf", Assert.Single(email.Attachments).FileName);
        }

        [Fact]
        public async Task ParseAsync_of_a_missing_file_fails_with_its_message()
        {
            // A missing path gives a failed result with a fixed message and an empty list, not an
            // exception.
            var result = await _parser.ParseAsync(Path.Combine(TestSupport.NewFolder(), "gone.mbox"));

            Assert.False(result.Success);
            Assert.Equal("MBOX file not found.", result.ErrorMessage);
            Assert.Empty(result.Emails);
        }

        [Fact]
        public async Task LoadEmailBodyAsync_fills_the_email_at_its_index()
        {
            string path = TestSupport.WriteSampleMbox();
            var emails = (await _parser.ParseAsync(path)).Emails;
            // Index 2 is the sample email with the report.txt attachment.
            var email = emails[2];

            await _parser.LoadEmailBodyAsync(path, email);

            Assert.True(email.IsBodyLoaded);
            // Both the HTML and the plain-text bodies are filled from the one message.
            Assert.Contains("<b>report</b>", email.BodyHtml);
            Assert.Contains("See the", email.Body);
            var attachment = Assert.Single(email.Attachments);
            Assert.Equal("report.txt", attachment.FileName);
            Assert.Equal("text/plain", attachment.ContentType);
            // The attachment bytes come back decoded, exactly as the sample wrote them.
            Assert.Equal("Report line one\n", Encoding.UTF8.GetString(attachment.ContentBytes));
            // RawHeaders is keyed by header name.
            Assert.Equal("Report attached", email.RawHeaders["Subject"]);
            // Loading one email leaves its neighbours unloaded.
            Assert.False(emails[1].IsBodyLoaded);
        }

        [Fact]
        public async Task LoadBodyBatchAsync_fills_only_the_emails_given()
        {
            string path = TestSupport.WriteSampleMbox();
            var emails = (await _parser.ParseAsync(path)).Emails;

            // Only emails 1 and 4 are loaded; email 2 keeps a null body.
            await _parser.LoadBodyBatchAsync(path, new[] { emails[1], emails[4] });

            Assert.Equal("Hello Bob, this is the plain body.", emails[1].Body);
            Assert.Equal("Encoded subject body.", emails[4].Body);
            Assert.False(emails[2].IsBodyLoaded);
            Assert.Null(emails[2].Body);
        }

        [Fact]
        public async Task StreamingBatchConvertAsync_converts_the_wanted_emails_only_and_reports_each()
        {
            string path = TestSupport.WriteSampleMbox();
            var emails = (await _parser.ParseAsync(path)).Emails;
            var converted = new List<string>();
            var reported = new List<BatchItemResult>();

            await _parser.StreamingBatchConvertAsync(path, new[] { emails[1], emails[3] },
                email =>
                {
                    // Records each body at the moment the converter receives it, which shows the
                    // body is loaded before conversion.
                    converted.Add(email.Body);
                    // The undated email fails, so both outcomes are reported.
                    return Task.FromResult(new PdfConversionResult
                    {
                        Success = email.Date != DateTime.MinValue,
                        PdfFilePath = "/out/" + email.MessageIndex + ".pdf",
                        ErrorMessage = email.Date == DateTime.MinValue ? "no date" : null,
                    });
                },
                reported.Add, null, CancellationToken.None);

            // The two requested emails arrive in file order with bodies filled; the others are
            // never converted.
            Assert.Equal(new[] { "Hello Bob, this is the plain body.", "Undated body." }, converted);
            // Each converter result is reported once, mapped to BatchItemResult: PdfFilePath
            // becomes OutputPath and ErrorMessage becomes Error.
            Assert.Equal(new[] { emails[1], emails[3] }, reported.Select(r => r.Email));
            Assert.True(reported[0].Success);
            Assert.Equal("/out/1.pdf", reported[0].OutputPath);
            Assert.False(reported[1].Success);
            Assert.Equal("no date", reported[1].Error);
        }
    }
}
