/*
 * One log line with its time, level, subject, details and optional output path, plus read-only
 * helpers the UI binds to for formatted time, upper-case level text, colour and icon name.
 */
using System;

namespace MboxToPDF.Models
{
    public class LogEntry
    {
        /// <summary>
        /// Stamped with local time when the object is created, unless set.
        /// </summary>
        public DateTime  Timestamp  { get; set; } = DateTime.Now;
        public LogLevel  Level      { get; set; }
        public string    Subject    { get; set; }
        public string    Details    { get; set; }
        public string    OutputPath { get; set; }

        // ── Display helpers ──────────────────────────────────────────────────
        public string TimeDisplay    => Timestamp.ToString("HH:mm:ss");
        public string DateDisplay    => Timestamp.ToString("dd-MM-yyyy");
        public string LevelDisplay   => Level.ToString().ToUpperInvariant();

        /// <summary>
        /// Info and any other value fall through to the grey default, as they do for IconKind.
        /// </summary>
        public string StatusColor => Level switch
        {
            LogLevel.Success  => "#22C55E",
            LogLevel.Failed   => "#EF4444",
            LogLevel.Warning  => "#F59E0B",
            _                 => "#6B7280",
        };

        public string IconKind => Level switch
        {
            LogLevel.Success  => "CheckCircle",
            LogLevel.Failed   => "CloseCircle",
            LogLevel.Warning  => "AlertCircle",
            _                 => "InformationOutline",
        };

        public bool HasOutputPath => !string.IsNullOrEmpty(OutputPath);
    }
}
