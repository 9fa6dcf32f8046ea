/*
 * Streams an MBOX file with MimeKit's parser and turns it into EmailItem records in two stages. A
 * first pass maps only the headers, builds folder counts and guesses the mailbox format. Bodies,
 * attachments and raw headers are filled in later by rescanning the same file and matching each
 * message by its position. Every pass counts positions the same way, including messages that fail
 * to parse, so the MessageIndex stored during the header scan finds the same message again later.
 * The public methods run their loops on the thread pool and check the cancellation token before
 * each message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using MboxToPDF.Models;

namespace MboxToPDF.Services
{
    /// <summary>
    /// Holds no instance state: each call opens its own read-only stream, so separate calls never
    /// share a parser or a file position.
    /// </summary>
    public class MboxParserService : IMboxParserService
    {
        /// <summary>
        /// Intermediate scan progress is reported only when a successfully mapped message brings
        /// the position counter to an exact multiple of this value. A message that fails at that
        /// count causes that report to be skipped.
        /// </summary>
        private const int ProgressInterval = 100;

        // ── ParseAsync — HEADERS-ONLY scan ────────────────────────────────────
        //
        // Body / BodyHtml / Attachments are loaded separately via
        // LoadEmailBodyAsync / LoadBodyBatchAsync / StreamingBatchConvertAsync,
        // which this same class exposes.
        public Task<ParseResult> ParseAsync(
            string filePath,
            IProgress<ParseProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // The token given to Task.Run only stops the work if it is already cancelled before
            // the task starts. Cancellation after that comes from the checks inside the parse
            // loop.
            return Task.Run(() => ParseInternal(filePath, progress, cancellationToken),
                            cancellationToken);
        }

        /// <summary>
        /// Never throws to the caller. Failures are returned through Success and ErrorMessage, and
        /// failures of single messages are collected in Errors while the scan goes on.
        /// </summary>
        private ParseResult ParseInternal(string filePath,
                                          IProgress<ParseProgress>? progress,
                                          CancellationToken ct)
        {
            var result = new ParseResult
            {
                SourceFilePath = filePath,
                Errors         = new List<string>()
            };

            // Measures the whole scan, successful or not, and the result is stored in
            // ParseDuration after the try block.
            var sw = Stopwatch.StartNew();

            try
            {
                // This exception is caught by the general handler below, so a missing file gives
                // Success = false with the exception's message instead of a thrown error.
                if (!File.Exists(filePath))
                    throw new FileNotFoundException("MBOX file not found.", filePath);

                using var stream = OpenStream(filePath);
                // With persistent false, MimeKit loads message content into memory instead of
                // keeping references into the stream, so parsed messages stay usable after the
                // stream is disposed.
                var parser = new MimeParser(stream, MimeFormat.Mbox, persistent: false);

                string? detectedFormat = null;
                // This zero-based position becomes EmailItem.MessageIndex. The body loaders rely
                // on counting positions in exactly the same way.
                int msgIdx = 0;

                while (!parser.IsEndOfStream)
                {
                    ct.ThrowIfCancellationRequested();

                    MimeMessage? msg = null;
                    try
                    {
                        // When a message cannot be parsed, the counter still moves forward. This
                        // keeps the positions of the following messages the same as in the other
                        // scans.
                        msg = parser.ParseMessage();
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"[Message {msgIdx + 1}] Parse error — {ex.Message}");
                        msgIdx++;
                        continue;
                    }

                    // Ends the scan when the parser returns no message, even if the stream has not
                    // reported its end.
                    if (msg is null) break;

                    // The format is worked out only from the first message that parses, and then
                    // reused for every message.
                    if (detectedFormat is null)
                        detectedFormat = DetectFormat(msg, filePath);

                    EmailItem email;
                    try
                    {
                        // The whole message is parsed, but at this stage only header fields are
                        // mapped. Body, HTML and attachments are left for the on-demand loaders.
                        email = EmailHeaderMapper.MapHeadersOnly(
                            msg, filePath, detectedFormat, msgIdx);
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"[Message {msgIdx + 1}] Mapping error — {ex.Message}");
                        msgIdx++;
                        continue;
                    }

                    result.Emails.Add(email);

                    // Emails without a folder are counted under "inbox". For example, two such
                    // emails plus one in "sent" give {"inbox": 2, "sent": 1}, and then "all" is
                    // set to 3 after the loop.
                    var folder = email.FolderName ?? "inbox";
                    result.FolderCounts.TryGetValue(folder, out int fc);
                    result.FolderCounts[folder] = fc + 1;

                    msgIdx++;

                    if (msgIdx % ProgressInterval == 0 && progress != null)
                        progress.Report(new ParseProgress
                        {
                            EmailsProcessed = msgIdx,
                            StatusMessage   = $"Scanning… {msgIdx} emails"
                        });
                }

                // "all" bucket always equals total parsed count.
                result.FolderCounts["all"] = result.Emails.Count;
                // When no message parsed at all, the format falls back to "Generic".
                result.DetectedFormat      = detectedFormat ?? "Generic";
                result.Success             = true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as a failed result, not rethrown. Emails mapped before
                // the cancellation stay in result.Emails.
                result.Success      = false;
                result.ErrorMessage = "Scanning cancelled.";
            }
            catch (Exception ex)
            {
                result.Success      = false;
                result.ErrorMessage = ex.Message;
            }

            // This runs after both catch blocks, so the duration is set on success, failure and
            // cancellation alike.
            sw.Stop();
            result.ParseDuration = sw.Elapsed;

            // A final progress report is always sent when a reporter was given. It carries either
            // the loaded count with the elapsed seconds, or the error text.
            if (progress != null)
                progress.Report(new ParseProgress
                {
                    EmailsProcessed = result.Emails.Count,
                    StatusMessage   = result.Success
                        ? $"Loaded {result.Emails.Count} emails in {sw.Elapsed.TotalSeconds:F1}s"
                        : "Error: " + result.ErrorMessage
                });

            return result;
        }

        // ── LoadEmailBodyAsync — on-demand preview for a single email ─────────
        //
        // Walks the file to EmailItem.MessageIndex and populates the given
        // EmailItem's Body/BodyHtml/Attachments/RawHeaders in place.  Messages
        // are parsed one at a time and discarded.
        public Task LoadEmailBodyAsync(string filePath, EmailItem email,
                                        CancellationToken cancellationToken = default)
        {
            // Like ParseAsync, the work runs on the thread pool. The given EmailItem is changed
            // directly and nothing is returned.
            return Task.Run(() => LoadBodyInternal(filePath, email, cancellationToken),
                            cancellationToken);
        }

        /// <summary>
        /// Does nothing when the body is already loaded, unless the item is flagged as having
        /// attachments but holds none. In that case the message is loaded again to bring the
        /// attachment bytes back.
        /// </summary>
        private static void LoadBodyInternal(string filePath, EmailItem email,
                                              CancellationToken ct)
        {
            if (email is null) return;
            if (email.IsBodyLoaded && !NeedsAttachmentLoad(email))
                return;

            // Each call rescans from the start of the file. Loading the message at position N
            // therefore parses N+1 messages, one at a time.
            using var stream = OpenStream(filePath);
            var parser = new MimeParser(stream, MimeFormat.Mbox, persistent: false);

            int target = email.MessageIndex;
            int idx    = 0;

            while (!parser.IsEndOfStream)
            {
                ct.ThrowIfCancellationRequested();

                MimeMessage msg;
                // A message that fails to parse still takes up a position, the same way it does in
                // ParseInternal, so the target index keeps lining up.
                try { msg = parser.ParseMessage(); }
                catch { idx++; continue; }

                if (msg is null) break;

                if (idx == target)
                {
                    // Raw headers are filled in only on this single-email path. The batch paths
                    // leave them out.
                    PopulateEmailFromMessage(email, msg, includeRawHeaders: true);
                    // Stops as soon as the target is found. If the index is never reached, the
                    // email is left unchanged.
                    return;   // EmailItem mutated in place.
                }

                idx++;
            }
        }

        // ── LoadBodyBatchAsync — hydrate many EmailItems in ONE sequential pass
        //
        // Sequentially walks the file once and fills in the body for every
        // requested EmailItem; skips emails whose bodies are already loaded.
        public Task LoadBodyBatchAsync(string filePath,
                                        IReadOnlyList<EmailItem> emails,
                                        CancellationToken cancellationToken = default)
        {
            // Loading N emails this way takes one pass over the file, instead of N separate
            // rescans through LoadEmailBodyAsync.
            return Task.Run(() => LoadBodyBatchInternal(filePath, emails, cancellationToken),
                            cancellationToken);
        }

        private static void LoadBodyBatchInternal(string filePath,
                                                   IReadOnlyList<EmailItem> emails,
                                                   CancellationToken ct)
        {
            // Build an index-keyed map of emails that still need bodies.
            var pending = new Dictionary<int, EmailItem>();
            // The same rule as LoadBodyInternal decides which items need work. If two items share
            // a MessageIndex, only the last one in the list is filled.
            foreach (var e in emails)
                if (!e.IsBodyLoaded || NeedsAttachmentLoad(e))
                    pending[e.MessageIndex] = e;

            // Returns without opening the file when every item is already loaded.
            if (pending.Count == 0) return;

            using var stream = OpenStream(filePath);
            var parser = new MimeParser(stream, MimeFormat.Mbox, persistent: false);
            int idx = 0;

            // The pass ends early once every pending index has been filled, so the file is read
            // only as far as the highest index requested.
            while (!parser.IsEndOfStream && pending.Count > 0)
            {
                ct.ThrowIfCancellationRequested();

                MimeMessage? msg;
                try { msg = parser.ParseMessage(); }
                catch (OperationCanceledException) { throw; }
                catch { idx++; continue; }

                if (msg is null) break;

                if (pending.TryGetValue(idx, out var target))
                {
                    PopulateEmailFromMessage(target, msg, includeRawHeaders: false);
                    // Removing the filled entry is what lets the loop condition above stop the
                    // scan early.
                    pending.Remove(idx);
                }

                idx++;
            }
        }

        // ── StreamingBatchConvertAsync — convert-as-you-go ─────────────────────
        //
        // Walks the MBOX file ONCE.  For each EmailItem in <paramref name="emailsToConvert"/>
        // it hydrates the full body/attachments, calls <paramref name="convertFunc"/>
        // with a cancellation check BETWEEN each message, and advances the provided
        // IProgress{BatchConversionProgress} pipe.
        public Task StreamingBatchConvertAsync(string filePath,
                                                IReadOnlyList<EmailItem> emailsToConvert,
                                                Func<EmailItem, Task<PdfConversionResult>> convertFunc,
                                                Action<BatchItemResult> onEmailConverted,
                                                IProgress<BatchConversionProgress>? progress,
                                                CancellationToken cancellationToken)
        {
            // Each wanted message is converted as soon as it is reached in the file, so only one
            // hydrated message is being handled at a time.
            return Task.Run(() => StreamingBatchInternal(filePath, emailsToConvert, convertFunc,
                                                          onEmailConverted, progress, cancellationToken),
                            cancellationToken);
        }

        /// <summary>
        /// Conversions run one after another, in file order, not in the order of the input list.
        /// </summary>
        private static void StreamingBatchInternal(
            string filePath,
            IReadOnlyList<EmailItem> emailsToConvert,
            Func<EmailItem, Task<PdfConversionResult>> convertFunc,
            Action<BatchItemResult>? onEmailConverted,
            IProgress<BatchConversionProgress>? progress,
            CancellationToken ct)
        {
            // Index for O(1) "is this message one we need?" checks inside the
            // parse loop.
            var wanted = new Dictionary<int, EmailItem>();
            foreach (var e in emailsToConvert)
                wanted[e.MessageIndex] = e;

            // The total is the length of the input list. Completed and Failed count results as
            // they come in, and their sum is the number of messages handled so far.
            int total     = emailsToConvert.Count;
            int completed = 0;
            int failed    = 0;

            using var stream = OpenStream(filePath);
            var parser = new MimeParser(stream, MimeFormat.Mbox, persistent: false);
            int idx = 0;

            // Unlike LoadBodyBatchInternal, this loop reads to the end of the file even after
            // every wanted message has been converted.
            while (!parser.IsEndOfStream)
            {
                ct.ThrowIfCancellationRequested();

                MimeMessage? msg;
                try { msg = parser.ParseMessage(); }
                catch (OperationCanceledException) { throw; }
                catch       { idx++; continue; }

                if (msg is null) break;

                // Items are filled again whatever their IsBodyLoaded state, because the loop calls
                // PopulateEmailFromMessage directly and does not check that flag.
                if (wanted.TryGetValue(idx, out var email))
                {
                    // Hydrate body + attachments in place.
                    PopulateEmailFromMessage(email, msg, includeRawHeaders: false);

                    PdfConversionResult r;
                    try
                    {
                        // Blocks the worker thread until the asynchronous conversion finishes,
                        // which keeps messages strictly one at a time.
                        r = convertFunc(email).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        // An exception from the converter is turned into a failed result, so one
                        // bad email does not stop the batch.
                        r = new PdfConversionResult
                        {
                            Success      = false,
                            EmailId      = email.Id,
                            ErrorMessage = ex.Message
                        };
                    }

                    // Completed counts only successes, and failures are counted apart. For
                    // example, 3 successes and 1 failure out of 5 report Completed 3, Failed 1,
                    // Total 5.
                    if (r.Success) completed++; else failed++;

                    // The per-item callback runs before the progress report, on the worker thread,
                    // with the output path or the error message.
                    onEmailConverted?.Invoke(new BatchItemResult
                    {
                        Email      = email,
                        Success    = r.Success,
                        OutputPath = r.PdfFilePath,
                        Error      = r.ErrorMessage
                    });

                    progress?.Report(new BatchConversionProgress
                    {
                        Completed      = completed,
                        Total          = total,
                        Failed         = failed,
                        CurrentSubject = email.Subject
                    });
                }

                // The position moves forward for every message, wanted or not, so it keeps
                // matching the indices from the header scan.
                idx++;
            }
        }

        // ── Shared helpers ────────────────────────────────────────────────────
        //
        // FileShare.Read lets other readers open the same file concurrently.
        private static FileStream OpenStream(string path)
            => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                              bufferSize: 64 * 1024,
                              options: FileOptions.SequentialScan);

        // Parses body + attachments into an existing EmailItem.
        // Reusable by both on-demand load and the batch pass.
        private static void PopulateEmailFromMessage(EmailItem email, MimeMessage msg,
                                                      bool includeRawHeaders = false)
        {
            // A missing text or HTML part becomes an empty string, so the code below never works
            // on null.
            var plainBody = msg.TextBody ?? string.Empty;
            var htmlBody  = msg.HtmlBody ?? string.Empty;

            // Trimmed plain text is preferred. When it is blank, the HTML is used with its tags
            // removed. For example, a text part of "  " with HTML of "<p>A &amp; B</p>" gives the
            // body "A & B".
            email.Body     = !string.IsNullOrWhiteSpace(plainBody)
                                 ? plainBody.Trim()
                                 : StripHtml(htmlBody);
            email.BodyHtml = htmlBody;

            // Attachments.
            email.Attachments = ExtractAttachments(msg);
            // The count and the HasAttachments flag come from the bytes actually extracted, so
            // they replace whatever the header scan set.
            email.AttachmentCount = email.Attachments.Count;
            email.HasAttachments  = email.AttachmentCount > 0;

            // Hash values already present are kept. They are computed only when missing.
            if (!email.HasHashValues)
                email.HashValues      = EmailHeaderMapper.ExtractHashValues(msg);
            email.IsBodyLoaded    = true;

            if (!includeRawHeaders)
                return;

            // Header names are matched case-insensitively. When a field repeats, as Received
            // usually does, only its last value is kept.
            var raw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in msg.Headers)
                raw[header.Field] = header.Value;
            email.RawHeaders = raw;
        }

        private static List<EmailAttachment> ExtractAttachments(MimeMessage msg)
        {
            var attachments = new List<EmailAttachment>();
            // One counter is shared across all the recursion, so parts without names get
            // attachment-1, attachment-2 and so on, in the order they are reached.
            int unnamed = 1;
            foreach (var entity in msg.BodyParts)
                ExtractAttachmentsFromEntity(entity, attachments, ref unnamed);
            return attachments;
        }

        private static void ExtractAttachmentsFromEntity(MimeEntity entity,
                                                          List<EmailAttachment> result,
                                                          ref int unnamed)
        {
            try
            {
                // A nested message is searched for attachments first. It is saved as a whole only
                // when it gives none and itself counts as an attachment.
                if (entity is MessagePart mp)
                {
                    int countBefore = result.Count;
                    foreach (var child in mp.Message.BodyParts)
                        ExtractAttachmentsFromEntity(child, result, ref unnamed);
                    if (countBefore == result.Count && IsAttachmentPart(entity))
                    {
                        string name = GetAttachmentFileName(entity, ref unnamed);
                        // For example, a nested message named "forward" is saved as "forward.eml",
                        // while "note.msg" keeps its name.
                        if (!Path.HasExtension(name))
                            name += ".eml";
                        using var ms = new MemoryStream();
                        mp.Message.WriteTo(ms);
                        AddAttachment(result, name, "message/rfc822", ms.ToArray());
                    }
                    // Returns here so that a nested message is never handled again by the MimePart
                    // branch below.
                    return;
                }

                if (entity is MimePart part && IsAttachmentPart(entity))
                {
                    string name = GetAttachmentFileName(entity, ref unnamed);
                    using var ms = new MemoryStream();
                    // The content is decoded from its transfer encoding, such as base64, so the
                    // stored bytes are the real file contents.
                    part.Content.DecodeTo(ms);
                    AddAttachment(result, name,
                                  entity.ContentType?.MimeType ?? "application/octet-stream",
                                  ms.ToArray());
                }
            }
            catch { }
        }

        private static void AddAttachment(List<EmailAttachment> result, string fileName,
                                          string contentType, byte[] bytes)
        {
            // Parts that decode to zero bytes are dropped, so they do not count towards
            // AttachmentCount.
            if (bytes is null || bytes.Length == 0) return;
            result.Add(new EmailAttachment
            {
                FileName     = SanitizeAttachmentFileName(fileName),
                ContentType  = contentType,
                ContentBytes = bytes
            });
        }

        /// <summary>
        /// The name is looked for in order: the Content-Disposition filename, then the Content-Type
        /// name, then a numbered fallback. The counter goes up only when the fallback is used.
        /// </summary>
        private static string GetAttachmentFileName(MimeEntity entity, ref int unnamed)
            => entity.ContentDisposition?.FileName
               ?? entity.ContentType?.Name
               ?? $"attachment-{unnamed++}";

        /// <summary>
        /// This is true when the item is flagged as having attachments but holds no attachment
        /// list, or an empty one. This happens, for example, when only header data has been filled
        /// in.
        /// </summary>
        private static bool NeedsAttachmentLoad(EmailItem email)
            => email is not null && email.HasAttachments
                && (email.Attachments is null || email.Attachments.Count == 0);

        // Decide whether a MIME entity should be surfaced as an attachment.
        // We prefer an explicit Content-Disposition ("attachment") but also
        // tolerate malformed messages that omit the disposition by falling
        // back to "has a name and isn't part of the main text body".
        internal static bool IsAttachmentPart(MimeEntity entity)
        {
            // The checks run in order, and the first one that matches decides. For example, a
            // named application/pdf without any disposition returns true, a named inline image/png
            // returns false, and a text/plain part named "notes.txt" without an attachment
            // disposition returns false.
            if (entity is null) return false;

            var filename = entity.ContentDisposition?.FileName
                           ?? entity.ContentType?.Name;
            var disposition = entity.ContentDisposition?.Disposition;
            var contentType = entity.ContentType?.MimeType;

            if (entity.IsAttachment ||
                string.Equals(disposition, ContentDisposition.Attachment, StringComparison.OrdinalIgnoreCase))
                return true;
            if (entity is MessagePart && !string.IsNullOrWhiteSpace(filename))
                return true;
            if (string.IsNullOrWhiteSpace(filename))
                return false;
            if (string.Equals(contentType, "text/plain", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(contentType, "text/html",  StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(disposition, ContentDisposition.Inline, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(contentType) &&
                contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }

        /// <summary>
        /// Each character that is not allowed in a file name on the current platform becomes an
        /// underscore, so "a/b.txt" becomes "a_b.txt". A name that is blank ends up as
        /// "attachment.bin".
        /// </summary>
        internal static string SanitizeAttachmentFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName)) return "attachment.bin";
            foreach (var ch in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(ch, '_');
            return string.IsNullOrWhiteSpace(fileName) ? "attachment.bin" : fileName;
        }

        /// <summary>
        /// The first check that matches wins, so the order matters. For example, a Thunderbird
        /// export stored under a path containing "Takeout" is reported as "Gmail", because the path
        /// test comes before the X-Mozilla-Status header test.
        /// </summary>
        private static string DetectFormat(MimeMessage first, string filePath)
        {
            if (first.Headers["X-Gmail-Labels"] != null) return "Gmail";
            if (filePath.IndexOf("Google",  StringComparison.OrdinalIgnoreCase) >= 0 ||
                filePath.IndexOf("Takeout", StringComparison.OrdinalIgnoreCase) >= 0 ||
                filePath.IndexOf("Gmail",   StringComparison.OrdinalIgnoreCase) >= 0) return "Gmail";
            if (first.Headers["X-Mozilla-Status"] != null) return "Thunderbird";
            if (first.Headers["X-Apple-Content-Length"] != null ||
                first.Headers["X-Universally-Unique-Identifier"] != null) return "Apple";
            return "Generic";
        }

        /// <summary>
        /// Each tag is matched as "&lt;" up to the next "&gt;". Replacing tags with a space keeps
        /// words in neighbouring elements from running together.
        /// </summary>
        private static readonly Regex HtmlTagRegex
            = new Regex(@"<[^>]+>", RegexOptions.Compiled | RegexOptions.Singleline);

        private static string StripHtml(string html)
        {
            // Only five common entities are turned back into characters. Any other entity stays in
            // the text as written.
            if (string.IsNullOrEmpty(html)) return string.Empty;
            return HtmlTagRegex.Replace(html, " ")
                               .Replace("&nbsp;", " ").Replace("&amp;",  "&")
                               .Replace("&lt;",   "<").Replace("&gt;",   ">")
                               .Replace("&quot;", "\"").Trim();
        }
    }
}
