/*
 * Progress report carrying a running email count and status text.
 */
namespace MboxToPDF.Models
{
    public class ParseProgress
    {
        public int EmailsProcessed { get; set; } = 0;
        public string StatusMessage { get; set; }
    }
}
