/*
 * Pairs a header name with its value for one hash entry.
 */
namespace MboxToPDF.Models
{
    public class EmailHashValue
    {
        public string HeaderName { get; set; }
        public string Value      { get; set; }
    }
}
