/*
 * Records one mbox-to-PDF batch run: its source file, output settings, start and end times, and
 * the outcome of each message index.
 */
using System;
using System.Collections.Generic;

namespace MboxToPDF.Models
{
    public class ConversionCheckpoint
    {
        /// <summary>
        /// Defaults to a new GUID written as 32 hex digits with no hyphens.
        /// </summary>
        public string            Id              { get; set; } = Guid.NewGuid().ToString("N");
        public string            MboxFilePath    { get; set; }
        public string            OutputFolder    { get; set; }
        public string            NamingFormat    { get; set; }
        /// <summary>
        /// Defaults to local time at construction.
        /// </summary>
        public DateTime          StartedAt       { get; set; } = DateTime.Now;
        public int               TotalEmails     { get; set; }
        public Dictionary<int, string> Succeeded { get; set; } = new Dictionary<int, string>();
        public Dictionary<int, string> Failed    { get; set; } = new Dictionary<int, string>();
        public DateTime?         CompletedAt     { get; set; }
        public CheckpointStatus  Status          { get; set; }
        /// <summary>
        /// For example, 10 total with 6 succeeded and 1 failed gives 3. This assumes an index
        /// appears in only one of the two dictionaries.
        /// </summary>
        public int               Remaining       => TotalEmails - Succeeded.Count - Failed.Count;
        /// <summary>
        /// Any Status other than InProgress counts as complete.
        /// </summary>
        public bool              IsComplete      => Status != CheckpointStatus.InProgress;
    }
}
