/*
 * Stamps each page of a PDF with a faint, rotated, centred text mark and a "page/total" number
 * near the bottom. This happens only when license enforcement is on and the license check returns
 * false; otherwise the input array is returned as it is. The mark's font size scales with the
 * shorter page side and is clamped to a fixed range.
 */
using System;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace MboxToPDF.Services
{
    /// <summary>
    /// Applies a diagonal watermark and page numbers using iTextSharp PdfStamper.
    /// The PDF is re-encoded in place; total page count is preserved exactly.
    /// </summary>
    public class WatermarkService : IWatermarkService
    {
        /// <summary>
        /// License check supplied by the caller; the default always reports unlicensed.
        /// </summary>
        private readonly Func<bool> _isLicensed;

        private const string WatermarkText   = "MibeTra";
        private const float  FillOpacity     = 0.12f;
        private const float  StrokeOpacity   = 0.12f;
        private const float  RotationDeg     = 45f;
        private const float  MinFontSize     = 22f;
        private const float  MaxFontSize     = 82f;
        private const float  PageScaleFactor = 0.14f; // 14 % of page dimension

        private const float  PageNumFontSize = 8f;
        private const float  PageNumMargin   = 14f; // points from edge

        public WatermarkService(Func<bool> isLicensed = null)
        {
            _isLicensed = isLicensed ?? (() => false);
        }

        public byte[] ApplyWatermark(byte[] pdfBytes)
        {
            // Returns the same array, not a copy, when no stamping is needed.
            if (!LicenseEnforcement.IsEnabled || _isLicensed())
                return pdfBytes;

            // Declared outside the try so finally can close whatever was created if a page fails
            // partway.
            PdfReader reader = null;
            PdfStamper stamper = null;
            MemoryStream outputStream = null;

            try
            {
                reader = new PdfReader(pdfBytes);
                outputStream = new MemoryStream();
                stamper = new PdfStamper(reader, outputStream);

                // Two BaseFont instances: one for watermark, one for page numbers
                BaseFont watermarkFont = BaseFont.CreateFont(
                    "Helvetica-Bold", BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
                BaseFont pageNumFont   = BaseFont.CreateFont(
                    "Helvetica",      BaseFont.CP1252, BaseFont.NOT_EMBEDDED);

                int totalPages = reader.NumberOfPages;

                for (int i = 1; i <= totalPages; i++)
                {
                    // Uses the size with rotation applied, so a rotated page gets its mark and
                    // number centred on the visible layout.
                    var pageSize = reader.GetPageSizeWithRotation(i);
                    float fontSize = CalculateFontSize(pageSize.Width, pageSize.Height);

                    // Over-content draws on top of the existing page content, so the mark shows
                    // over images and backgrounds.
                    PdfContentByte over = stamper.GetOverContent(i);

                    // ── Watermark ──────────────────────────────────────
                    over.SaveState();
                    // Opacity lives in the graphics state, which RestoreState undoes, so the page
                    // number that follows is drawn fully opaque.
                    PdfGState gState = new PdfGState
                    {
                        FillOpacity   = FillOpacity,
                        StrokeOpacity = StrokeOpacity
                    };
                    over.SetGState(gState);

                    over.BeginText();
                    over.SetFontAndSize(watermarkFont, fontSize);
                    over.SetColorFill(new BaseColor(90, 90, 90));
                    over.ShowTextAligned(
                        Element.ALIGN_CENTER,
                        WatermarkText,
                        pageSize.Width  / 2f,
                        pageSize.Height / 2f,
                        RotationDeg);
                    over.EndText();
                    over.RestoreState();

                    // ── Page number  e.g.  "2/13" ─────────────────────
                    over.SaveState();
                    over.BeginText();
                    over.SetFontAndSize(pageNumFont, PageNumFontSize);
                    over.SetColorFill(new BaseColor(120, 120, 120));
                    // The number's baseline sits 14 points above the bottom edge, centred
                    // horizontally and unrotated.
                    over.ShowTextAligned(
                        Element.ALIGN_CENTER,
                        $"{i}/{totalPages}",
                        pageSize.Width / 2f,
                        PageNumMargin,
                        0f);
                    over.EndText();
                    over.RestoreState();
                }

                // Closing the stamper writes the output before ToArray. The variables are nulled
                // so finally does not close them a second time.
                stamper.Close();
                stamper = null;
                reader.Close();
                reader = null;

                return outputStream.ToArray();
            }
            finally
            {
                // Cleanup swallows its own errors, so a failed close cannot replace an exception
                // already in flight.
                try { stamper?.Close(); } catch { }
                try { reader?.Close(); } catch { }
                try { outputStream?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// For example, A4 portrait is 595 by 842 points: 595 × 0.14 ≈ 83.3, clamped down to 82. A
        /// 100-point-wide page gives 14, raised to 22.
        /// </summary>
        private static float CalculateFontSize(float pageWidth, float pageHeight)
        {
            float calculated = Math.Min(pageWidth, pageHeight) * PageScaleFactor;
            return Math.Max(MinFontSize, Math.Min(MaxFontSize, calculated));
        }
    }
}
