// Part of the stand-in for the Aspose document engines: PDF in and out through PdfPig.
using System.Collections.Concurrent;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Aspose.Core
{
    internal static class PdfIO
    {
        /// <summary>Writes the pages as a PDF: each page its size, its text runs and its pictures.</summary>
        public static void Write(IList<PageContent> pages, Stream output)
        {
            using var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (var page in pages.Count > 0 ? pages : new List<PageContent> { new PageContent() })
            {
                var pdfPage = builder.AddPage(page.Width, page.Height);
                foreach (var image in page.Images)
                {
                    var box = new PdfRectangle(image.X, page.Height - image.Y - image.Height, image.X + image.Width, page.Height - image.Y);
                    var data = TextFormats.Picture(image.Data)?.Data;
                    if (data == null || box.Width <= 0 || box.Height <= 0)
                        continue;
                    if (IsJpeg(data))
                        pdfPage.AddJpeg(data, box);
                    else
                        pdfPage.AddPng(data, box);
                }
                // The builder cannot turn text, so a run's rotation is not kept.
                foreach (var run in page.Texts)
                {
                    var text = Showable(run.Text);
                    if (text.Trim().Length == 0 || run.Size <= 0)
                        continue;
                    pdfPage.SetTextAndFillColor((byte)(run.Color >> 16), (byte)(run.Color >> 8), (byte)run.Color);
                    pdfPage.AddText(text, run.Size, new PdfPoint(run.X, page.Height - run.Y), font);
                    pdfPage.ResetColor();
                }
            }
            var bytes = builder.Build();
            output.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Reads a PDF's pages: sizes, positioned words and embedded pictures.</summary>
        public static List<PageContent> Read(Stream input)
        {
            using var document = PdfDocument.Open(ContentLoader.Bytes(input));
            var pages = new List<PageContent>();
            foreach (var page in document.GetPages())
            {
                var content = new PageContent { Width = page.Width, Height = page.Height };
                foreach (var word in page.GetWords())
                {
                    var first = word.Letters[0];
                    var (r, g, b) = first.Color?.ToRGBValues() ?? (0, 0, 0);
                    content.Texts.Add(new TextItem
                    {
                        Text = word.Text,
                        X = word.BoundingBox.Left,
                        Y = page.Height - first.StartBaseLine.Y,
                        Size = first.PointSize > 0 ? first.PointSize : 12,
                        Color = 0xFF000000u | (Byte(r) << 16) | (Byte(g) << 8) | Byte(b),
                    });
                }
                foreach (var image in page.GetImages())
                {
                    byte[] data = image.TryGetPng(out var png) ? png : image.RawBytes.ToArray();
                    if (!IsPng(data) && !IsJpeg(data))
                        continue;
                    var box = image.BoundingBox;
                    content.Images.Add(new ImageItem { X = box.Left, Y = page.Height - box.Top, Width = box.Width, Height = box.Height, Data = data });
                }
                pages.Add(content);
            }
            return pages;
        }

        /// <summary>Joins the PDF files, in order, into one.</summary>
        public static void Merge(IList<string> inputs, string outputPath) =>
            File.WriteAllBytes(outputPath, PdfMerger.Merge(inputs.ToArray()));

        internal static bool IsPng(byte[] data) => data.Length > 8 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';

        internal static bool IsJpeg(byte[] data) => data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;

        private static uint Byte(double value) => (uint)Math.Clamp(Math.Round(value * 255), 0, 255);

        private static readonly ConcurrentDictionary<char, bool> Shown = new();

        /// <summary>
        /// The text with white space made plain spaces and every character that the standard font does
        /// not show as itself made '?'. PdfPig's standard fonts lack most non-ASCII letters (and write
        /// some others as different letters), so each such character is tried once in a small document.
        /// </summary>
        private static string Showable(string text) => new string(text.Select(c =>
            char.IsWhiteSpace(c) ? ' ' : c >= ' ' && c < 0x7F || Shown.GetOrAdd(c, Probe) ? c : '?').ToArray());

        private static bool Probe(char c)
        {
            try
            {
                using var builder = new PdfDocumentBuilder();
                var font = builder.AddStandard14Font(Standard14Font.Helvetica);
                builder.AddPage(100, 100).AddText(c.ToString(), 10, new PdfPoint(10, 10), font);
                using var document = PdfDocument.Open(builder.Build());
                return document.GetPage(1).Text == c.ToString();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
