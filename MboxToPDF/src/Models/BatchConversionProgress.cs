/*
 * Carries batch counts and the current subject for display. For example, 3 of 10 done with 1
 * failure formats as "Converting 3/10  (1 failed)", and the failure part is left out when Failed
 * is zero.
 */
namespace MboxToPDF.Models
{
    public class BatchConversionProgress
    {
        public int    Completed    { get; set; }
        public int    Total        { get; set; }
        public int    Failed       { get; set; }
        public string CurrentSubject { get; set; }

        public string StatusMessage =>
            $"Converting {Completed}/{Total}" +
            (Failed > 0 ? $"  ({Failed} failed)" : string.Empty);
    }
}
