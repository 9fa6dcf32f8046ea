/*
 * Builds the HTML for one email: the subject as a heading, a table of From, To, Cc and Date, the
 * body, and an optional attachment list. ApplyFragment produces one email's div. Apply wraps that
 * div in a whole page, with the subject as title and StyleBlock in the head. Every text value is
 * HTML-encoded except the body, which is inserted as markup.
 */
using System.Linq;
using System.Net;
using System.Text;
using MboxToPDF.Models;

namespace MboxToPDF.Services
{
    /// <summary>
    /// Lays one email out as HTML for the PDF and HTML outputs: the subject as heading, the
    /// header lines, the body and, when asked, the attachment list.
    /// </summary>
    public class EmailTemplateService : IEmailTemplateService
    {
        /// <summary>
        /// Each .email div ends its page, and the last-child rule stops the final one from adding a
        /// blank page after itself.
        /// </summary>
        public string StyleBlock =>
            "<style>" +
            "body{font-family:'Segoe UI',Arial,sans-serif;font-size:13px;color:#1e293b;margin:0;}" +
            ".email{margin:0 0 24px 0;page-break-after:always;}" +
            ".email:last-child{page-break-after:auto;}" +
            ".email-subject{font-size:20px;font-weight:600;margin:0 0 12px 0;}" +
            ".email-headers{border-collapse:collapse;margin:0 0 14px 0;}" +
            ".email-headers td{padding:2px 10px 2px 0;vertical-align:top;}" +
            ".email-headers td.label{color:#64748b;font-weight:600;white-space:nowrap;}" +
            ".email-body{border-top:1px solid #e2e8f0;padding-top:12px;word-wrap:break-word;}" +
            ".email-body pre{white-space:pre-wrap;font-family:inherit;margin:0;}" +
            ".email-body img{max-width:100%;height:auto;}" +
            ".email-attachments{border-top:1px solid #e2e8f0;margin-top:16px;padding-top:8px;}" +
            ".email-attachments ul{margin:4px 0 0 18px;padding:0;}" +
            "</style>";

        public string Apply(EmailItem email, string normalizedBodyHtml, bool renderAttachments = false)
        {
            // Encode turns a null email or subject into an empty title, so a null email still
            // yields a page.
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"/>" +
                   "<title>" + Encode(email?.Subject) + "</title>" + StyleBlock +
                   "</head><body>" + ApplyFragment(email, normalizedBodyHtml, renderAttachments) +
                   "</body></html>";
        }

        /// <summary>
        /// A null email is allowed: every access goes through ?., so the result is an empty shell
        /// headed "(no subject)".
        /// </summary>
        public string ApplyFragment(EmailItem email, string normalizedBodyHtml, bool renderAttachments = false)
        {
            var html = new StringBuilder();
            html.Append("<div class=\"email\">");
            html.Append("<h1 class=\"email-subject\">")
                .Append(string.IsNullOrWhiteSpace(email?.Subject) ? "(no subject)" : Encode(email.Subject))
                .Append("</h1>");

            html.Append("<table class=\"email-headers\">");
            string from = email?.FromDisplay;
            // The address follows the display name when both are known.
            if (!string.IsNullOrEmpty(email?.FromName) && !string.IsNullOrEmpty(email.From))
                from += " <" + email.From + ">";
            AppendHeader(html, "From", from);
            AppendHeader(html, "To", email?.To);
            AppendHeader(html, "Cc", email?.Cc);
            AppendHeader(html, "Date", email?.DateDisplay);
            html.Append("</table>");

            // The body goes in unencoded, so it must already be a fragment that can nest inside a
            // div. A null body gives an empty div.
            html.Append("<div class=\"email-body\">").Append(normalizedBodyHtml ?? string.Empty).Append("</div>");

            // Null entries are dropped before counting, so the number in the heading matches the
            // list items. When email or Attachments is null, the list is null and the check below
            // fails.
            var attachments = email?.Attachments?.Where(a => a != null).ToList();
            if (renderAttachments && attachments?.Count > 0)
            {
                html.Append("<div class=\"email-attachments\"><strong>Attachments (")
                    .Append(attachments.Count).Append(")</strong><ul>");
                foreach (var a in attachments)
                    html.Append("<li>").Append(Encode(a.FileName)).Append(" (").Append(a.SizeDisplay).Append(")</li>");
                html.Append("</ul></div>");
            }

            html.Append("</div>");
            return html.ToString();
        }

        private static void AppendHeader(StringBuilder html, string label, string value)
        {
            // Empty lines such as a missing Cc are left out.
            if (string.IsNullOrWhiteSpace(value)) return;
            // The label is appended unencoded; only the fixed names above are passed.
            html.Append("<tr><td class=\"label\">").Append(label).Append(":</td><td>")
                .Append(Encode(value)).Append("</td></tr>");
        }

        /// <summary>
        /// Maps null to an empty string, so callers need no null checks of their own.
        /// </summary>
        private static string Encode(string text) => WebUtility.HtmlEncode(text ?? string.Empty);
    }
}
