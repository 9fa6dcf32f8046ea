/*
 * Reports the outcome of one export: a success flag, the output path, a file count and the error
 * text.
 */
namespace MboxToPDF.Models
{
    public class EmailExportResult
    {
        public bool   Success       { get; set; }
        public string OutputPath    { get; set; }
        public int    FileCount     { get; set; }
        public string ErrorMessage  { get; set; }
    }
}
