/*
 * Contract for turning raw email HTML into a normalized HTML string.
 */
namespace MboxToPDF.Services
{
    public interface IHtmlNormalizerService
    {
        string Normalize(string rawHtml);
    }
}
