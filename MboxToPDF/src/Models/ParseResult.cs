/*
 * Outcome of parsing one mailbox file: the emails, per-folder counts, timing and errors.
 */
using System;
using System.Collections.Generic;

namespace MboxToPDF.Models
{
    public class ParseResult
    {
        public bool Success { get; set; } = false;
        public string SourceFilePath { get; set; }
        public string DetectedFormat { get; set; }
        /// <summary>
        /// Derived from Emails, so it reads 0 if Emails is set to null rather than throwing.
        /// </summary>
        public int TotalCount => Emails?.Count ?? 0;
        public TimeSpan ParseDuration { get; set; }
        public List<EmailItem> Emails { get; set; } = new();
        public Dictionary<string, int> FolderCounts { get; set; } = new();
        public string ErrorMessage { get; set; }
        public List<string> Errors { get; set; } = new();
    }
}
