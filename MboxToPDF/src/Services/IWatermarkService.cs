/*
 * Contract for stamping a watermark onto PDF bytes, returning the result as bytes.
 */
namespace MboxToPDF.Services
{
    public interface IWatermarkService
    {
        byte[] ApplyWatermark(byte[] pdfBytes);
    }
}
