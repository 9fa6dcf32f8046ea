namespace MboxToPDF.Models
{
    /// <summary>
    /// The ten formats MboxToPDF can export to — PDF plus nine editable formats.
    /// The <see cref="Pdf"/> value is listed first and is the default.
    /// Display labels, file extension and per-format hint text live in
    /// <see cref="ExportFormatInfo"/>.
    /// </summary>
    public enum ExportFormat
    {
        /// <summary>
        /// Being the zero value, Pdf is what an unset ExportFormat field holds, so reordering
        /// changes defaults.
        /// </summary>
        Pdf,    // watermarked PDF — must stay first; it's the default
        Pst,
        Msg,
        Csv,
        Eml,
        Emlx,
        VCard,
        Txt,
        Html,
        Excel,
    }
}
