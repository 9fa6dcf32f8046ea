/*
 * Conversion output options; by default SavePath is empty, attachments are saved and the folder is
 * not opened.
 */
namespace MboxToPDF.Models
{
    public class OutputSettings
    {
        public string SavePath { get; set; } = string.Empty;
        public string NamingFormat { get; set; } = "Subject + Date (dd-mm-yyyy)";
        public bool SaveAttachments { get; set; } = true;
        public bool OpenFolderAfterConversion { get; set; } = false;
    }
}
