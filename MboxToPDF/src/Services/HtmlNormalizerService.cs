using System.Text;
using System.Text.RegularExpressions;

namespace MboxToPDF.Services
{
    /// <summary>
    /// Turns an email's HTML, often a whole document, into markup that nests inside another page's
    /// body: the body's content with the document's own style blocks kept, and scripts and
    /// head-only tags removed.
    /// </summary>
    public class HtmlNormalizerService : IHtmlNormalizerService
    {
        private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled;

        private static readonly Regex ScriptRx   = new Regex(@"<script\b.*?(</script\s*>|$)|<noscript\b.*?</noscript\s*>", Opts);
        private static readonly Regex StyleRx    = new Regex(@"<style\b[^>]*>.*?</style\s*>", Opts);
        private static readonly Regex BodyRx     = new Regex(@"<body\b[^>]*>(.*?)(</body\s*>|$)", Opts);
        private static readonly Regex HeadRx     = new Regex(@"<head\b[^>]*>.*?</head\s*>", Opts);
        private static readonly Regex TitleRx    = new Regex(@"<title\b[^>]*>.*?</title\s*>", Opts);
        private static readonly Regex HeadOnlyRx = new Regex(@"<!DOCTYPE[^>]*>|<\?xml[^>]*\?>|</?(html|head|body)\b[^>]*>|<(meta|link|base)\b[^>]*>", Opts);

        public string Normalize(string rawHtml)
        {
            if (string.IsNullOrWhiteSpace(rawHtml))
                return string.Empty;

            string html = ScriptRx.Replace(rawHtml, string.Empty);

            // Style blocks usually sit in the head, which is dropped; they are carried over in
            // document order ahead of the content.
            var styles = new StringBuilder();
            foreach (Match m in StyleRx.Matches(html))
                styles.Append(m.Value);

            var body = BodyRx.Match(html);
            string content = body.Success ? body.Groups[1].Value : HeadRx.Replace(html, string.Empty);
            content = StyleRx.Replace(content, string.Empty);
            content = TitleRx.Replace(content, string.Empty);
            content = HeadOnlyRx.Replace(content, string.Empty);

            return (styles.ToString() + content).Trim();
        }
    }
}
