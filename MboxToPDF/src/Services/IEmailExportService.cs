using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MboxToPDF.Models;

namespace MboxToPDF.Services
{
    /// <summary>
    /// Exports a batch of emails (or one merged file) in any <see cref="ExportFormat"/>.
    /// </summary>
    public interface IEmailExportService
    {
        /// <summary>
        /// Export a list of emails into the requested format, either as one merged
        /// file or as one file per email, according to <paramref name="mode"/>.
        /// </summary>
        Task<EmailExportResult> ExportAsync(
            IReadOnlyList<EmailItem> emails,
            ExportFormat format,
            ExportMode mode,
            Func<EmailItem, string> folderForEmail,
            string mergedOutputFolder,
            string namingFormat,
            bool includeAttachments,
            IProgress<string> progress = null,
            CancellationToken cancellationToken = default);
    }
}
