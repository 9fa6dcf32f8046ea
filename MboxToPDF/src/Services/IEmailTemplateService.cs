using MboxToPDF.Models;

namespace MboxToPDF.Services
{
    public interface IEmailTemplateService
    {
        /// <summary>
        /// renderAttachments defaults to false, so attachments are left out unless asked for.
        /// </summary>
        string Apply(EmailItem email, string normalizedBodyHtml, bool renderAttachments = false);

        /// <summary>
        /// Renders a single email as an HTML fragment for batch conversion.
        /// </summary>
        string ApplyFragment(EmailItem email, string normalizedBodyHtml, bool renderAttachments = false);

        /// <summary>
        /// Shared CSS, so fragments rendered separately can share one style block.
        /// </summary>
        string StyleBlock { get; }
    }
}
