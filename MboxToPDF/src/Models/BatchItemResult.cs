namespace MboxToPDF.Models
{
    /// <summary>
    /// The outcome of one email in a streaming batch conversion.
    /// </summary>
    public class BatchItemResult
    {
        public EmailItem Email      { get; set; }
        public bool      Success    { get; set; }
        public string    OutputPath { get; set; }
        public string    Error      { get; set; }
    }
}
