/*
 * Holds one attachment's name, MIME type and raw bytes, and formats their size for display.
 */
namespace MboxToPDF.Models
{
    public class EmailAttachment
    {
        public string FileName    { get; set; }
        public string ContentType { get; set; }
        public byte[] ContentBytes { get; set; }

        public string SizeDisplay
        {
            get
            {
                var len = ContentBytes?.Length ?? 0;
                if (len <= 0)       return "0 B";
                if (len < 1024)     return $"{len} B";
                // Sizes step by 1024. For example, 1536 bytes gives "1.5 KB", and anything from
                // 1024 KB upward is shown in MB with up to two decimals.
                double kb = (double)len / 1024;
                if (kb < 1024)      return $"{kb:0.#} KB";
                return $"{kb / 1024:0.##} MB";
            }
        }
    }
}
