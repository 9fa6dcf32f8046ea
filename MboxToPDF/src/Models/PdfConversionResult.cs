/*
 * Result of converting one email: success flag, output path or bytes, and any error.
 */
namespace MboxToPDF.Models
{
    public class PdfConversionResult
    {
        public bool Success { get; set; } = false;
        public string EmailId { get; set; }
        public string PdfFilePath { get; set; }
        public byte[] PdfBytes { get; set; }
        public string ErrorMessage { get; set; }
    }
}
