/*
 * Runs EmailExportService over emails from TestSupport.LoadedEmail and reads each written file
 * back with that format's own reader (MiniExcel, MimeKit, MsgKit). The point is to check that the
 * subject, addresses, body and the notes.txt attachment survive. The tests cover
 * one-file-per-email and merged modes, numbered names on a clash, cancellation raised from the
 * progress callback, and a partial failure that still reports the files written. xUnit creates a
 * new instance of the class for each test and every test writes into a fresh TestSupport folder,
 * so exports never see each other's files.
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
using MimeKit;
using MiniExcelLibs;
using Xunit;

namespace MboxToPDF.Tests
{
    /// <summary>
    /// Export to the nine formats beside PDF.
    /// </summary>
    public class ExportTests
    {
        // Built as MainViewModel builds it.
        private readonly EmailExportService _export = new EmailExportService(new HtmlNormalizerService(), new EmailTemplateService());

        /// <summary>
        /// Fixes the naming format and turns attachments on. The resolver sends every email to the
        /// same folder, and the same folder is passed as the place a merged file is written.
        /// </summary>
        private Task<EmailExportResult> Export(IReadOnlyList<EmailItem> emails, ExportFormat format, ExportMode mode,
                                               string folder, IProgress<string> progress = null, CancellationToken ct = default)
            => _export.ExportAsync(emails, format, mode, _ => folder, folder, "Subject + Date (dd-mm-yyyy)",
                                   includeAttachments: true, progress, ct);

        /// <summary>
        /// One run per non-PDF format; each reads the result back in its own way in the switch
        /// below.
        /// </summary>
        [Theory]
        [InlineData(ExportFormat.Csv)]
        [InlineData(ExportFormat.Excel)]
        [InlineData(ExportFormat.Html)]
        [InlineData(ExportFormat.Txt)]
        [InlineData(ExportFormat.Eml)]
        [InlineData(ExportFormat.Emlx)]
        [InlineData(ExportFormat.Msg)]
        [InlineData(ExportFormat.VCard)]
        [InlineData(ExportFormat.Pst)]
        public async Task One_file_per_email_holds_what_the_email_says(ExportFormat format)
        {
            string folder = TestSupport.NewFolder();
            // The comma and the embedded double quotes in the subject exercise CSV quoting.
            var email = TestSupport.LoadedEmail("Quarterly, \"final\" figures");

            var result = await Export(new[] { email }, format, ExportMode.OnePerEmail, folder);

            Assert.True(result.Success, result.ErrorMessage);
            // In one-per-email mode OutputPath is the folder, not the file.
            Assert.Equal(folder, result.OutputPath);
            Assert.Equal(1, result.FileCount);
            string path = Assert.Single(Directory.GetFiles(folder));
            // Export file names come from the same BuildFileName as PDFs, with the format's own
            // extension appended.
            Assert.Equal(PdfConverterService.BuildFileName(email, "Subject + Date (dd-mm-yyyy)") + "." + format.Extension(), Path.GetFileName(path));

            switch (format)
            {
                case ExportFormat.Csv:
                    var lines = File.ReadAllText(path).Split("\r\n");
                    Assert.Equal("Date,From,From Name,To,Cc,Subject,Attachment Count,Attachments", lines[0]);
                    // The date is written day-month-year with a 12-hour clock. The subject is
                    // wrapped in quotes because of its comma, and its inner quotes are doubled, as
                    // CSV requires.
                    Assert.Equal("07-01-2025 10:30 AM,alice@example.com,Alice Smith,bob@example.com,dave@example.com," +
                                 "\"Quarterly, \"\"final\"\" figures\",1,notes.txt", lines[1]);
                    break;
                case ExportFormat.Excel:
                    // With useHeaderRow, MiniExcel returns each row as a dictionary keyed by the
                    // header names.
                    var row = (IDictionary<string, object>)MiniExcel.Query(path, useHeaderRow: true).Single();
                    Assert.Equal("Quarterly, \"final\" figures", row["Subject"]);
                    Assert.Equal("alice@example.com", row["From"]);
                    Assert.Equal("notes.txt", row["Attachments"]);
                    break;
                case ExportFormat.Eml:
                    AssertMessage(MimeMessage.Load(path));
                    break;
                case ExportFormat.Emlx:
                    byte[] bytes = File.ReadAllBytes(path);
                    int newline = Array.IndexOf(bytes, (byte)'\n');
                    // An emlx file opens with a line giving the message's byte count. For example,
                    // a first line of "512\n" means the next 512 bytes are the MIME message and
                    // the rest is the trailing property list.
                    int length = int.Parse(Encoding.ASCII.GetString(bytes, 0, newline));
                    AssertMessage(MimeMessage.Load(new MemoryStream(bytes, newline + 1, length)));
                    // The bytes after the message are the property list, which must carry a flags
                    // key.
                    Assert.Contains("<key>flags</key>", Encoding.UTF8.GetString(bytes, newline + 1 + length, bytes.Length - newline - 1 - length));
                    break;
                case ExportFormat.Msg:
                    // Read back as an Outlook message by the same library.
                    using (var msg = File.OpenRead(path))
                    using (var eml = new MemoryStream())
                    {
                        MsgKit.Converter.ConvertMsgToEml(msg, eml);
                        // Rewinds the stream MsgKit wrote into, or MimeKit would start reading at
                        // its end.
                        eml.Position = 0;
                        AssertMessage(MimeMessage.Load(eml));
                    }
                    break;
                case ExportFormat.Pst:
                    // The Pst output is read with MimeKit's mbox parser. One message followed by
                    // end of stream shows the file holds exactly that one message.
                    var parser = new MimeParser(File.OpenRead(path), MimeFormat.Mbox);
                    AssertMessage(parser.ParseMessage());
                    Assert.True(parser.IsEndOfStream);
                    break;
                case ExportFormat.VCard:
                    string card = File.ReadAllText(path);
                    // A vCard 3.0 card whose FN is the display name and whose N splits it as
                    // family;given, followed by three empty components.
                    Assert.StartsWith("BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Alice Smith\r\nN:Smith;Alice;;;\r\n", card);
                    Assert.Contains("EMAIL;TYPE=INTERNET:alice@example.com", card);
                    break;
                default:
                    // Html and Txt land here, and only the visible text is checked.
                    string text = File.ReadAllText(path);
                    Assert.Contains("Quarterly", text);
                    Assert.Contains("alice@example.com", text);
                    Assert.Contains("Body of Quarterly", text);
                    break;
            }
        }

        /// <summary>
        /// The shared check for every format that reads back as a MimeMessage, so Eml, Emlx, Msg
        /// and Pst are held to the same fields.
        /// </summary>
        private static void AssertMessage(MimeMessage message)
        {
            Assert.Equal("Quarterly, \"final\" figures", message.Subject);
            Assert.Equal("alice@example.com", message.From.Mailboxes.Single().Address);
            Assert.Equal("bob@example.com", message.To.Mailboxes.Single().Address);
            Assert.Contains("Body of Quarterly", message.TextBody);
            var attachment = (MimePart)Assert.Single(message.Attachments);
            Assert.Equal("notes.txt", attachment.FileName);
            using var content = new MemoryStream();
            // DecodeTo undoes the part's transfer encoding, such as base64, so the raw attachment
            // text can be compared.
            attachment.Content.DecodeTo(content);
            Assert.Equal("attached notes", Encoding.UTF8.GetString(content.ToArray()));
        }

        [Fact]
        public async Task Merging_writes_one_file_for_merging_formats_and_one_per_email_for_eml()
        {
            string folder = TestSupport.NewFolder();
            // Three emails but two senders: First and Third keep the default sender and Second
            // uses Zoe.
            var emails = new[]
            {
                TestSupport.LoadedEmail("First", index: 0),
                TestSupport.LoadedEmail("Second", from: "zoe@example.com", fromName: "Zoe Q", index: 1),
                TestSupport.LoadedEmail("Third", index: 2),
            };
            var reports = new List<string>();

            var vcf = await Export(emails, ExportFormat.VCard, ExportMode.SingleMergedFile, folder, new SyncProgress(reports));

            Assert.True(vcf.Success, vcf.ErrorMessage);
            Assert.Equal(1, vcf.FileCount);
            Assert.Equal(folder, Path.GetDirectoryName(vcf.OutputPath));
            // A merged file gets a fixed prefix with an eight-digit date and a six-digit time, so
            // repeated merges get distinct names.
            Assert.Matches(@"^Inbox_Merged_\d{8}_\d{6}\.vcf$", Path.GetFileName(vcf.OutputPath));
            // Each distinct sender once.
            Assert.Equal(2, File.ReadAllText(vcf.OutputPath).Split("BEGIN:VCARD").Length - 1);
            // One report per email, numbered from 1, each ending in an ellipsis character.
            Assert.Equal(new[] { "Exporting 1 of 3…", "Exporting 2 of 3…", "Exporting 3 of 3…" }, reports);

            string emlFolder = TestSupport.NewFolder();
            // Asking for a merged EML still yields one file per email, and OutputPath is then the
            // folder.
            var eml = await Export(emails, ExportFormat.Eml, ExportMode.SingleMergedFile, emlFolder);
            Assert.True(eml.Success, eml.ErrorMessage);
            Assert.Equal(3, eml.FileCount);
            Assert.Equal(emlFolder, eml.OutputPath);
            Assert.Equal(3, Directory.GetFiles(emlFolder, "*.eml").Length);
        }

        [Fact]
        public async Task A_name_clash_gets_a_numbered_file_instead_of_an_overwrite()
        {
            string folder = TestSupport.NewFolder();
            var email = TestSupport.LoadedEmail("Same");
            // Creates the exact name the export would choose, so the export meets a clash.
            File.WriteAllText(Path.Combine(folder, "Same_07-01-2025.txt"), "keep me");

            var result = await Export(new[] { email }, ExportFormat.Txt, ExportMode.OnePerEmail, folder);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal("keep me", File.ReadAllText(Path.Combine(folder, "Same_07-01-2025.txt")));
            // The clash is resolved by inserting " (1)" before the extension, and the existing
            // file keeps its text.
            Assert.Contains("Body of Same", File.ReadAllText(Path.Combine(folder, "Same_07-01-2025 (1).txt")));
        }

        [Fact]
        public async Task Cancelling_stops_between_emails_and_throws()
        {
            string folder = TestSupport.NewFolder();
            var emails = new[] { TestSupport.LoadedEmail("One"), TestSupport.LoadedEmail("Two", index: 1) };
            using var cts = new CancellationTokenSource();
            // Cancel fires on the first progress report. One file exists when the export throws,
            // so the token is checked between emails and the first email is still written.
            var progress = new SyncProgress(new List<string>(), cts.Cancel);

            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => Export(emails, ExportFormat.Eml, ExportMode.OnePerEmail, folder, progress, cts.Token));
            Assert.Single(Directory.GetFiles(folder));
        }

        [Fact]
        public async Task A_folder_that_cannot_be_written_fails_with_the_files_already_written()
        {
            string root = TestSupport.NewFolder();
            string blocked = Path.Combine(root, "blocked");
            // A plain file sits where the second email's folder should be, so writing into that
            // folder fails.
            File.WriteAllText(blocked, "a file where a folder should be");
            var emails = new[] { TestSupport.LoadedEmail("One"), TestSupport.LoadedEmail("Two", index: 1) };

            // The resolver sends "One" to the writable root and "Two" into the blocked path.
            // Attachments are off and no progress is passed.
            var result = await _export.ExportAsync(emails, ExportFormat.Txt, ExportMode.OnePerEmail,
                e => e.Subject == "One" ? root : blocked, root, "Subject + Date", false);

            Assert.False(result.Success);
            Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
            // The failed result still counts the one file written before the error.
            Assert.Equal(1, result.FileCount);
        }

        /// <summary>
        /// Reports on the calling thread, so the list is complete when the export returns.
        /// </summary>
        private sealed class SyncProgress : IProgress<string>
        {
            private readonly List<string> _reports;
            /// <summary>
            /// An optional hook run after each report, used here to cancel an export in the middle
            /// of a run.
            /// </summary>
            private readonly Action _onReport;

            public SyncProgress(List<string> reports, Action onReport = null)
            {
                _reports = reports;
                _onReport = onReport;
            }

            /// <summary>
            /// Unlike Progress&lt;T&gt;, which may post its callback elsewhere, this records and
            /// runs the hook inside the export's own call, so the order of events is deterministic.
            /// </summary>
            public void Report(string value)
            {
                _reports.Add(value);
                _onReport?.Invoke();
            }
        }
    }
}
