using MboxToPDF.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MboxToPDF.Services
{
    public interface IMboxParserService
    {
        Task<ParseResult> ParseAsync(string filePath, IProgress<ParseProgress> progress = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Bodies load apart from the parse, so ParseAsync results may hold emails with no body
        /// yet.
        /// </summary>
        Task LoadEmailBodyAsync(string filePath, EmailItem email, CancellationToken cancellationToken = default);

        /// <summary>
        /// Bulk (re)loads bodies for a set of emails.
        /// </summary>
        Task LoadBodyBatchAsync(string filePath, IReadOnlyList<EmailItem> emails, CancellationToken cancellationToken = default);

        /// <summary>
        /// Streaming match-and-convert — parses the file and invokes convertFunc
        /// for each target email, reporting each result through onEmailConverted.
        /// </summary>
        Task StreamingBatchConvertAsync(
            string filePath,
            IReadOnlyList<EmailItem> emailsToConvert,
            Func<EmailItem, Task<PdfConversionResult>> convertFunc,
            Action<BatchItemResult> onEmailConverted,
            IProgress<BatchConversionProgress> progress,
            CancellationToken cancellationToken);
    }
}
