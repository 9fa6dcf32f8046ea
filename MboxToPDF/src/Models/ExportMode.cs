namespace MboxToPDF.Models
{
    /// <summary>
    /// Controls the batch-vs-single output contract on the Convert screen.
    ///
    /// <list type="bullet">
    ///   <item><description>
    ///     <see cref="SingleMergedFile"/> — every selected email folds into one merged file.
    ///   </description></item>
    ///   <item><description>
    ///     <see cref="OnePerEmail"/> — each email becomes its own file in a destination folder.
    ///   </description></item>
    /// </list>
    /// </summary>
    public enum ExportMode
    {
        /// <summary>
        /// First member, so it is the zero-value default of any unset ExportMode.
        /// </summary>
        SingleMergedFile,
        OnePerEmail,
    }
}
