/*
 * Provides shared fixtures for the test assembly. A module initializer redirects the per-user
 * configuration location into a per-run temporary root before any test code runs. Helpers create
 * fresh subfolders under that root, and one of them receives the sample mbox text as an Inbox.mbox
 * file for parser tests. LoadedEmail builds an in-memory EmailItem that looks already parsed, for
 * tests that skip file parsing. Every folder and file these helpers create sits under Root, so one
 * run's output stays in one place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using MboxToPDF.Models;

namespace MboxToPDF.Tests
{
    /// <summary>
    /// Sample mail and folders the tests share. The roaming application-data folder is pointed at
    /// a temporary folder before any test runs, so no test touches the user's own files.
    /// </summary>
    internal static class TestSupport
    {
        /// <summary>
        /// Built once per test run. The "N" GUID format gives 32 hex digits without hyphens, so
        /// each run gets a distinct root and never sees another run's leftovers. Nothing here
        /// deletes the folder afterwards.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "MboxToPDF.Tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The module initializer runs when the test assembly loads, before any test reads the
        /// environment. That is why the redirection sits here rather than in a test constructor.
        /// </summary>
        [ModuleInitializer]
        internal static void PointAppDataAtTemp()
        {
            // The config folder is created first, so code that reads the redirected location finds
            // an existing directory.
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            // On Unix-like systems, .NET resolves SpecialFolder.ApplicationData from
            // XDG_CONFIG_HOME when it is set, so AppDataFolder resolves to Root/config/MboxToPDF
            // there.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            // HOME is redirected as well, so code that falls back to the home directory also stays
            // under Root.
            Environment.SetEnvironmentVariable("HOME", Root);
        }

        /// <summary>
        /// Because it is expression-bodied, the path is recomputed on every read and reflects the
        /// environment variables set by the initializer. It only builds a path and does not create
        /// the folder.
        /// </summary>
        public static string AppDataFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MboxToPDF");

        /// <summary>
        /// Each call returns a new, empty, existing folder under Root. The GUID name keeps tests
        /// from sharing or overwriting each other's files.
        /// </summary>
        public static string NewFolder()
        {
            string path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Five messages: a Gmail-labelled one (first, so the file is read as Gmail), a plain one,
        /// an HTML one with an attachment, one without a Date header and one with an RFC 2047
        /// subject.
        /// </summary>
        public const string SampleMbox =
            "From gmail@example.com Mon Jan  6 09:00:00 2025\n" +
            "From: Gina Gmail <gina@example.com>\n" +
            "To: me@example.com\n" +
            "Subject: Labelled\n" +
            "Date: Mon, 06 Jan 2025 09:00:00 +0000\n" +
            "X-Gmail-Labels: Archived,Starred,Unread\n" +
            "Content-Type: text/plain; charset=utf-8\n" +
            "\n" +
            "Label body.\n" +
            "\n" +
            "From alice@example.com Tue Jan  7 10:00:00 2025\n" +
            "From: Alice Smith <alice@example.com>\n" +
            "To: Bob <bob@example.com>, carol@example.com\n" +
            "Cc: dave@example.com\n" +
            "Subject: Plain hello\n" +
            "Date: Tue, 07 Jan 2025 10:00:00 +0000\n" +
            "X-Mozilla-Status: 0005\n" +
            "DKIM-Signature: v=1; a=rsa-sha256; d=example.com; s=s1;\n" +
            " bh=47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=; b=abc\n" +
            "Content-Type: text/plain; charset=utf-8\n" +
            "\n" +
            "Hello Bob, this is the plain body.\n" +
            "\n" +
            "From erin@example.com Wed Jan  8 11:00:00 2025\n" +
            "From: Erin <erin@example.com>\n" +
            "To: me@example.com\n" +
            "Subject: Report attached\n" +
            "Date: Wed, 08 Jan 2025 11:00:00 +0000\n" +
            "MIME-Version: 1.0\n" +
            "Content-Type: multipart/mixed; boundary=\"b1\"\n" +
            "\n" +
            "--b1\n" +
            "Content-Type: text/html; charset=utf-8\n" +
            "\n" +
            "<html><head><style>p{color:red}</style></head><body><p>See the <b>report</b>.</p></body></html>\n" +
            "--b1\n" +
            "Content-Type: text/plain; name=\"report.txt\"\n" +
            "Content-Disposition: attachment; filename=\"report.txt\"\n" +
            "Content-Transfer-Encoding: base64\n" +
            "\n" +
            "UmVwb3J0IGxpbmUgb25lCg==\n" +
            "--b1--\n" +
            "\n" +
            "From nodate@example.com Thu Jan  9 12:00:00 2025\n" +
            "From: nodate@example.com\n" +
            "To: me@example.com\n" +
            "Subject: No date here\n" +
            "\n" +
            "Undated body.\n" +
            "\n" +
            "From zoe@example.com Fri Jan 10 13:00:00 2025\n" +
            "From: =?UTF-8?B?Wm/DqQ==?= <zoe@example.com>\n" +
            "To: me@example.com\n" +
            "Subject: =?UTF-8?Q?Caf=C3=A9_menu?=\n" +
            "Date: Fri, 10 Jan 2025 13:00:00 +0000\n" +
            "\n" +
            "Encoded subject body.\n";

        public static string WriteSampleMbox()
        {
            string path = Path.Combine(NewFolder(), "Inbox.mbox");
            // The file is written without a byte-order mark, so its first bytes are the "From "
            // separator line of the first message.
            File.WriteAllText(path, SampleMbox, new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// An email as the body loaders leave it, with one attachment.
        /// </summary>
        public static EmailItem LoadedEmail(string subject, string from = "alice@example.com", string fromName = "Alice Smith",
                                            string source = "/mail/Inbox.mbox", int index = 0)
        {
            // The fields mimic a message after body loading: IsBodyLoaded is true, and
            // AttachmentCount matches the single attachment in the list. Id is a fresh GUID on
            // each call, so two emails with the same subject still differ. The fixed Date keeps
            // date-dependent results repeatable across calls.
            return new EmailItem
            {
                Id = Guid.NewGuid().ToString("N"),
                MessageIndex = index,
                SourceFilePath = source,
                From = from,
                FromName = fromName,
                To = "bob@example.com",
                Cc = "dave@example.com",
                Subject = subject,
                Date = new DateTime(2025, 1, 7, 10, 30, 0, DateTimeKind.Local),
                Body = "Body of " + subject,
                BodyHtml = "<html><body><p>Body of " + subject + "</p></body></html>",
                IsBodyLoaded = true,
                HasAttachments = true,
                AttachmentCount = 1,
                Attachments = new List<EmailAttachment>
                {
                    new EmailAttachment { FileName = "notes.txt", ContentType = "text/plain", ContentBytes = Encoding.UTF8.GetBytes("attached notes") },
                },
            };
        }
    }
}
