using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using MboxToPDF.Models;

namespace MboxToPDF.Services
{
    /// <summary>
    /// Maps a parsed message's headers onto a new EmailItem for the list. Bodies and attachment
    /// bytes are left for the body loaders, so Attachments stays empty and IsBodyLoaded false.
    /// </summary>
    public static class EmailHeaderMapper
    {
        /// <summary>
        /// Avatar colours; the sender's address picks one, the same on every run.
        /// </summary>
        private static readonly string[] AvatarColors =
        {
            "#F26B21", "#159A6B", "#D89200", "#B9631A", "#D64545",
            "#718A2B", "#2563EB", "#7C3AED", "#0891B2", "#DB2777",
        };

        private static readonly Regex BodyHashTag = new Regex(
            @"(?:^|;)\s*bh\s*=\s*([^;]*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static EmailItem MapHeadersOnly(MimeMessage msg, string filePath, string detectedFormat, int msgIdx)
        {
            var sender  = msg.From.Mailboxes.FirstOrDefault() ?? msg.Sender;
            var labels  = GmailLabels(msg);
            int attachmentCount = msg.BodyParts.Count(MboxParserService.IsAttachmentPart);

            return new EmailItem
            {
                Id              = Guid.NewGuid().ToString("N"),
                MessageIndex    = msgIdx,
                SourceFilePath  = filePath,
                From            = sender?.Address ?? string.Empty,
                FromName        = sender?.Name ?? string.Empty,
                To              = JoinAddresses(msg.To),
                Cc              = JoinAddresses(msg.Cc),
                Subject         = msg.Subject ?? string.Empty,
                Date            = LocalDate(msg),
                // The scan counts a null folder as "inbox".
                FolderName      = detectedFormat == "Gmail" ? labels.FirstOrDefault() : null,
                IsRead          = ReadFlag(msg, labels),
                IsStarred       = StarFlag(msg, labels),
                HasAttachments  = attachmentCount > 0,
                AttachmentCount = attachmentCount,
                AvatarColor     = AvatarColor(sender?.Address ?? sender?.Name),
                HashValues      = ExtractHashValues(msg),
            };
        }

        /// <summary>
        /// One entry per hash the headers carry, in header order: the bh= body hash of DKIM and ARC
        /// message signatures, and the value of any header whose name says Hash.
        /// </summary>
        public static List<EmailHashValue> ExtractHashValues(MimeMessage msg)
        {
            var hashes = new List<EmailHashValue>();
            foreach (var header in msg.Headers)
            {
                if (header.Field.Equals("DKIM-Signature", StringComparison.OrdinalIgnoreCase) ||
                    header.Field.Equals("ARC-Message-Signature", StringComparison.OrdinalIgnoreCase))
                {
                    var match = BodyHashTag.Match(header.Value ?? string.Empty);
                    // Folding white space inside a tag value is not part of the hash.
                    string bh = match.Success ? Regex.Replace(match.Groups[1].Value, @"\s+", string.Empty) : string.Empty;
                    if (bh.Length > 0)
                        hashes.Add(new EmailHashValue { HeaderName = header.Field, Value = bh });
                }
                else if (header.Field.IndexOf("Hash", StringComparison.OrdinalIgnoreCase) >= 0 &&
                         !string.IsNullOrWhiteSpace(header.Value))
                {
                    hashes.Add(new EmailHashValue { HeaderName = header.Field, Value = header.Value.Trim() });
                }
            }
            return hashes;
        }

        private static string JoinAddresses(InternetAddressList list)
            => string.Join(", ", list.Mailboxes.Select(m => m.Address));

        /// <summary>
        /// DateTime.MinValue stands for a missing or unreadable Date header.
        /// </summary>
        private static DateTime LocalDate(MimeMessage msg)
        {
            if (!msg.Headers.Contains(HeaderId.Date) || msg.Date == DateTimeOffset.MinValue)
                return DateTime.MinValue;
            return msg.Date.LocalDateTime;
        }

        private static List<string> GmailLabels(MimeMessage msg)
        {
            string raw = msg.Headers["X-Gmail-Labels"];
            if (string.IsNullOrWhiteSpace(raw))
                return new List<string>();
            return raw.Split(',').Select(l => l.Trim().Trim('"')).Where(l => l.Length > 0).ToList();
        }

        /// <summary>
        /// Thunderbird's X-Mozilla-Status flags win, then the Status header's R, then Gmail's
        /// Unread label; with none of them the email counts as unread.
        /// </summary>
        private static bool ReadFlag(MimeMessage msg, List<string> labels)
        {
            if (TryMozillaFlags(msg, out int flags))
                return (flags & 0x0001) != 0;
            string status = msg.Headers["Status"];
            if (status != null)
                return status.IndexOf('R') >= 0;
            if (labels.Count > 0)
                return !labels.Contains("Unread", StringComparer.OrdinalIgnoreCase);
            return false;
        }

        /// <summary>
        /// Thunderbird's flagged bit (0x0004), the X-Status F flag or Gmail's Starred label.
        /// </summary>
        private static bool StarFlag(MimeMessage msg, List<string> labels)
        {
            if (TryMozillaFlags(msg, out int flags) && (flags & 0x0004) != 0)
                return true;
            string xStatus = msg.Headers["X-Status"];
            if (xStatus != null && xStatus.IndexOf('F') >= 0)
                return true;
            return labels.Contains("Starred", StringComparer.OrdinalIgnoreCase);
        }

        private static bool TryMozillaFlags(MimeMessage msg, out int flags)
        {
            flags = 0;
            string raw = msg.Headers["X-Mozilla-Status"];
            return raw != null && int.TryParse(raw.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out flags);
        }

        private static string AvatarColor(string sender)
        {
            // A fixed FNV-1a hash, since string.GetHashCode changes from run to run.
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes((sender ?? string.Empty).ToLowerInvariant()))
                hash = (hash ^ b) * 16777619;
            return AvatarColors[hash % (uint)AvatarColors.Length];
        }
    }
}
