// Part of the stand-in for Aspose.Page (XPS), which cannot be had here: reads the pages of an XPS or
// OpenXPS package and saves chosen pages as PDF or as PNG pictures.
using Aspose.Core;
using Aspose.Page.XPS.Presentation.Image;
using Aspose.Page.XPS.Presentation.Pdf;

namespace Aspose.Page.XPS
{
    public sealed class XpsDocument : IDisposable
    {
        private readonly List<PageContent> pages;

        /// <summary>Reads the package's pages, in the order of its fixed document sequence.</summary>
        public XpsDocument(string path)
        {
            using var input = File.OpenRead(path);
            pages = XpsReader.Read(input);
        }

        public int TotalPageCount => pages.Count;

        /// <summary>Writes the pages that <see cref="PdfSaveOptions.PageNumbers"/> lists (all when null) as a PDF file.</summary>
        public void SaveAsPdf(string path, PdfSaveOptions options)
        {
            using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            SaveAsPdf(output, options);
        }

        /// <summary>Writes the pages that <see cref="PdfSaveOptions.PageNumbers"/> lists (all when null) as a PDF.</summary>
        public void SaveAsPdf(Stream output, PdfSaveOptions options) => PdfIO.Write(Select(options?.PageNumbers), output);

        /// <summary>
        /// Draws the pages that <see cref="PngSaveOptions.PageNumbers"/> lists (all when null) at its
        /// resolution: one entry per page, each an array holding that page's PNG.
        /// </summary>
        public byte[][][] SaveAsImageBytes(PngSaveOptions options)
        {
            return Select(options.PageNumbers).Select(page =>
            {
                using var png = new MemoryStream();
                PageRenderer.Render(page, options.Resolution, "png", png);
                return new[] { png.ToArray() };
            }).ToArray();
        }

        public void Dispose()
        {
        }

        /// <summary>The pages with the given 1-based numbers, in the order given; all pages when null.</summary>
        private List<PageContent> Select(int[] numbers)
        {
            if (numbers == null)
                return pages;
            return numbers.Select(n => n >= 1 && n <= pages.Count
                ? pages[n - 1]
                : throw new ArgumentOutOfRangeException(nameof(numbers), $"Page {n} is not in 1..{pages.Count}.")).ToList();
        }
    }
}
