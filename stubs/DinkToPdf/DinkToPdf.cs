// Stand-in for the DinkToPdf package (a .NET wrapper of the wkhtmltox renderer), which is not
// served here. It keeps the members PdfConverterService calls and does the rendering by handing
// the document to the wkhtmltopdf program (Debian package wkhtmltopdf): the HTML on standard
// input, the PDF read from standard output.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DinkToPdf.Contracts;

namespace DinkToPdf.Contracts
{
    public interface IConverter
    {
        byte[] Convert(HtmlToPdfDocument document);
    }
}

namespace DinkToPdf
{
    public enum ColorMode { Color }

    public enum Orientation { Portrait }

    public enum PaperKind { A4 }

    public enum Unit { Millimeters }

    public enum ContentErrorHandling { Skip }

    public class HtmlToPdfDocument
    {
        public GlobalSettings GlobalSettings { get; set; } = new GlobalSettings();
        public List<ObjectSettings> Objects { get; } = new List<ObjectSettings>();
    }

    public class GlobalSettings
    {
        public ColorMode ColorMode { get; set; }
        public Orientation Orientation { get; set; }
        public PaperKind PaperSize { get; set; }
        public MarginSettings Margins { get; set; } = new MarginSettings();
    }

    public class MarginSettings
    {
        public double Top { get; set; }
        public double Bottom { get; set; }
        public double Left { get; set; }
        public double Right { get; set; }
        public Unit Unit { get; set; }
    }

    public class ObjectSettings
    {
        /// <summary>
        /// wkhtmltopdf always counts pages on the command line; kept for the callers.
        /// </summary>
        public bool PagesCount { get; set; }
        public string HtmlContent { get; set; }
        public WebSettings WebSettings { get; set; } = new WebSettings();
        public LoadSettings LoadSettings { get; set; } = new LoadSettings();
    }

    public class WebSettings
    {
        public string DefaultEncoding { get; set; } = "utf-8";
        public bool LoadImages { get; set; } = true;
        public bool EnableJavascript { get; set; } = true;
        public int MinimumFontSize { get; set; }
    }

    public class LoadSettings
    {
        public int JSDelay { get; set; }
        public ContentErrorHandling LoadErrorHandling { get; set; }
    }

    /// <summary>
    /// Stands for the native library handle; the program is found on the PATH.
    /// </summary>
    public class PdfTools
    {
        public string ProgramPath { get; } = "wkhtmltopdf";
    }

    /// <summary>
    /// Runs one wkhtmltopdf process at a time.
    /// </summary>
    public class SynchronizedConverter : IConverter
    {
        private readonly PdfTools _tools;
        private readonly object _lock = new object();

        public SynchronizedConverter(PdfTools tools)
        {
            _tools = tools;
        }

        public byte[] Convert(HtmlToPdfDocument document)
        {
            // The callers hand over one page source per document, which is what standard input
            // can carry.
            lock (_lock)
                return Render(document.GlobalSettings, document.Objects.Single());
        }

        private byte[] Render(GlobalSettings global, ObjectSettings obj)
        {
            var psi = new ProcessStartInfo(_tools.ProgramPath)
            {
                RedirectStandardInput  = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                UseShellExecute        = false,
            };
            foreach (string arg in Arguments(global, obj))
                psi.ArgumentList.Add(arg);

            using var process = Process.Start(psi)
                ?? throw new InvalidOperationException("wkhtmltopdf could not be started.");

            // Both output streams are drained while the HTML is written, so a full pipe never
            // blocks the program.
            var pdf = new MemoryStream();
            Task copyOut = process.StandardOutput.BaseStream.CopyToAsync(pdf);
            Task<string> readErr = process.StandardError.ReadToEndAsync();

            byte[] html = Encoding.UTF8.GetBytes(obj.HtmlContent ?? string.Empty);
            process.StandardInput.BaseStream.Write(html, 0, html.Length);
            process.StandardInput.Close();

            Task.WaitAll(copyOut, readErr);
            process.WaitForExit();

            if (process.ExitCode != 0 || pdf.Length == 0)
                throw new InvalidOperationException(
                    $"wkhtmltopdf failed (exit code {process.ExitCode}): {LastLines(readErr.Result)}");
            return pdf.ToArray();
        }

        private static IEnumerable<string> Arguments(GlobalSettings global, ObjectSettings obj)
        {
            string unit = UnitSuffix(global.Margins.Unit);
            var args = new List<string>
            {
                "--log-level", "error",
                "--page-size",   global.PaperSize.ToString(),
                "--orientation", global.Orientation.ToString(),
                "--margin-top",    Length(global.Margins.Top, unit),
                "--margin-bottom", Length(global.Margins.Bottom, unit),
                "--margin-left",   Length(global.Margins.Left, unit),
                "--margin-right",  Length(global.Margins.Right, unit),
                "--encoding", obj.WebSettings.DefaultEncoding,
                obj.WebSettings.LoadImages ? "--images" : "--no-images",
                obj.WebSettings.EnableJavascript ? "--enable-javascript" : "--disable-javascript",
                "--javascript-delay", obj.LoadSettings.JSDelay.ToString(),
                "--load-error-handling", obj.LoadSettings.LoadErrorHandling.ToString().ToLowerInvariant(),
                "--load-media-error-handling", obj.LoadSettings.LoadErrorHandling.ToString().ToLowerInvariant(),
            };
            if (obj.WebSettings.MinimumFontSize > 0)
            {
                args.Add("--minimum-font-size");
                args.Add(obj.WebSettings.MinimumFontSize.ToString());
            }
            // Read the page from standard input, write the PDF to standard output.
            args.Add("-");
            args.Add("-");
            return args;
        }

        private static string UnitSuffix(Unit unit) => unit switch
        {
            Unit.Millimeters => "mm",
            _ => throw new ArgumentOutOfRangeException(nameof(unit)),
        };

        private static string Length(double value, string unit)
            => value.ToString(System.Globalization.CultureInfo.InvariantCulture) + unit;

        private static string LastLines(string text)
        {
            string trimmed = (text ?? string.Empty).Trim();
            return trimmed.Length > 500 ? trimmed.Substring(trimmed.Length - 500) : trimmed;
        }
    }
}
