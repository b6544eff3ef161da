using System;
using System.Globalization;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Valranor.Cloud.IO.Extensions.Pdf
{
    public enum PageSize
    {
        A3,
        A4,
        A5,
        Letter,
        Legal,
    }

    public enum PageOrientation
    {
        Portrait,
        Landscape,
    }

    /// <summary>
    /// Page margins in points.
    /// </summary>
    public class PageMargin
    {
        public PageMargin(double all)
            : this(all, all, all, all)
        {
        }

        public PageMargin(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; }

        public double Top { get; }

        public double Right { get; }

        public double Bottom { get; }

        /// <summary>
        /// One number for every side, or four separated by commas: left, top, right, bottom.
        /// </summary>
        public static PageMargin Parse(string text)
        {
            var values = Array.ConvertAll(text.Split(','), v => double.Parse(v.Trim(), CultureInfo.InvariantCulture));
            return values.Length == 4 ? new PageMargin(values[0], values[1], values[2], values[3]) : new PageMargin(values[0]);
        }
    }

    /// <summary>
    /// Lays plain text out on PDF pages in a fixed-width font, one text line per page line; a line
    /// too long for the page is cut into page-wide pieces.
    /// </summary>
    public static class PdfGenerator
    {
        private const string FontFamily = "DejaVu Sans Mono";
        private const double FontSize = 9;

        public static byte[] GeneratePdfData(string text, PageSize size, PageOrientation orientation, PageMargin margin)
        {
            if (GlobalFontSettings.FontResolver == null)
            {
                GlobalFontSettings.FontResolver = new FileFontResolver();
            }

            var font = new XFont(FontFamily, FontSize);
            using (var document = new PdfDocument())
            {
                PdfPage page = null;
                XGraphics graphics = null;
                double y = 0, lineHeight = 0, bottom = 0;
                int perLine = 0;
                foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
                {
                    var rest = line;
                    do
                    {
                        if (page == null || y + lineHeight > bottom)
                        {
                            graphics?.Dispose();
                            page = document.AddPage();
                            page.Size = (PdfSharp.PageSize)Enum.Parse(typeof(PdfSharp.PageSize), size.ToString());
                            page.Orientation = orientation == PageOrientation.Landscape ? PdfSharp.PageOrientation.Landscape : PdfSharp.PageOrientation.Portrait;
                            graphics = XGraphics.FromPdfPage(page);
                            lineHeight = font.GetHeight();
                            perLine = Math.Max(1, (int)((page.Width.Point - margin.Left - margin.Right) / graphics.MeasureString("M", font).Width));
                            y = margin.Top + lineHeight;
                            bottom = page.Height.Point - margin.Bottom;
                        }

                        var piece = rest.Length > perLine ? rest.Substring(0, perLine) : rest;
                        rest = rest.Substring(piece.Length);
                        graphics.DrawString(piece, font, XBrushes.Black, margin.Left, y);
                        y += lineHeight;
                    }
                    while (rest.Length > 0);
                }

                graphics?.Dispose();
                using (var stream = new MemoryStream())
                {
                    document.Save(stream, false);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Finds the fixed-width font in the system's font folders (Debian: fonts-dejavu-core).
        /// </summary>
        private sealed class FileFontResolver : IFontResolver
        {
            private static readonly string[] Folders =
            {
                "/usr/share/fonts/truetype/dejavu",
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            };

            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                return new FontResolverInfo("DejaVuSansMono.ttf");
            }

            public byte[] GetFont(string faceName)
            {
                foreach (var folder in Folders)
                {
                    var path = Path.Combine(folder ?? string.Empty, faceName);
                    if (File.Exists(path))
                    {
                        return File.ReadAllBytes(path);
                    }
                }

                throw new FileNotFoundException("Font file not found", faceName);
            }
        }
    }
}
