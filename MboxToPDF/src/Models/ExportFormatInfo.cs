/*
 * Extension methods map each ExportFormat value to its UI label, its one-line description, its
 * file extension without a dot, and whether it merges natively into one file. Each lookup is a
 * switch over the enum, so a new enum member needs a case in every method or it falls to the
 * default arm: its enum name for DisplayName, empty for Description, "dat" for Extension and false
 * for SupportsNativeMerge. Of the ten current formats, six merge natively; Pdf, Msg, Eml and Emlx
 * do not.
 */
using System;

namespace MboxToPDF.Models
{
    /// <summary>
    /// Display-name, description and file-extension lookups for <see cref="ExportFormat"/>.
    /// </summary>
    public static class ExportFormatInfo
    {
        /// <summary>
        /// Called as format.DisplayName(); a value outside the listed members, such as an integer
        /// cast to the enum, returns its ToString() text, so (ExportFormat)42 gives "42".
        /// </summary>
        public static string DisplayName(this ExportFormat format) => format switch
        {
            ExportFormat.Pdf => "PDF",
            ExportFormat.Pst => "Outlook PST",
            ExportFormat.Msg => "Outlook MSG",
            ExportFormat.Csv => "CSV",
            ExportFormat.Eml => "EML",
            ExportFormat.Emlx => "EMLX",
            ExportFormat.VCard => "vCard (.vcf)",
            ExportFormat.Txt => "Plain Text (.txt)",
            ExportFormat.Html => "HTML",
            ExportFormat.Excel => "Excel (.xlsx)",
            _ => format.ToString(),
        };

        /// <summary>Short one-line description shown under each format card.</summary>
        public static string Description(this ExportFormat format) => format switch
        {
            ExportFormat.Pdf => "Watermarked, print-ready email PDF (unchanged).",
            ExportFormat.Pst => "Outlook data file — importable into Outlook directly.",
            ExportFormat.Msg => "Single Outlook message file — double-click to open in Outlook.",
            ExportFormat.Csv => "Spreadsheet-friendly table of email metadata.",
            ExportFormat.Eml => "Standard RFC 822 email message file.",
            ExportFormat.Emlx => "Apple Mail message format.",
            ExportFormat.VCard => "Contact card(s) for the sender of each email.",
            ExportFormat.Txt => "Plain-text headers + body.",
            ExportFormat.Html => "Styled HTML page, same look as the PDF export.",
            ExportFormat.Excel => "Excel workbook listing email metadata.",
            _ => string.Empty,
        };

        /// <summary>Primary file extension for the format (no leading dot).</summary>
        public static string Extension(this ExportFormat format) => format switch
        {
            ExportFormat.Pdf => "pdf",
            ExportFormat.Pst => "pst",
            ExportFormat.Msg => "msg",
            ExportFormat.Csv => "csv",
            ExportFormat.Eml => "eml",
            ExportFormat.Emlx => "emlx",
            ExportFormat.VCard => "vcf",
            ExportFormat.Txt => "txt",
            ExportFormat.Html => "html",
            ExportFormat.Excel => "xlsx",
            _ => "dat",
        };

        /// <summary>
        /// True for formats that support a native merge into one file.
        /// </summary>
        public static bool SupportsNativeMerge(this ExportFormat format) => format switch
        {
            ExportFormat.Pst or ExportFormat.Csv or ExportFormat.Html or ExportFormat.Txt
                or ExportFormat.Excel or ExportFormat.VCard => true,
            _ => false,
        };
    }
}
