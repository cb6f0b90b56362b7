// Part of the stand-in for Aspose.Page (XPS), which cannot be had here: the options of
// XpsDocument.SaveAsPdf and XpsDocument.SaveAsImageBytes. Settings that only tune the real
// engine's output are stored.
namespace Aspose.Page.XPS.Presentation.Pdf
{
    public enum PdfTextCompression
    {
        Flate
    }

    public enum PdfImageCompression
    {
        Auto
    }

    public sealed class PdfSaveOptions
    {
        /// <summary>The 1-based numbers of the pages to save; null saves every page.</summary>
        public int[] PageNumbers { get; set; }

        public int BatchSize { get; set; }
        public int JpegQualityLevel { get; set; }
        public string[] AdditionalFontsFolders { get; set; }
        public PdfTextCompression TextCompression { get; set; }
        public PdfImageCompression ImageCompression { get; set; }
    }
}

namespace Aspose.Page.XPS.Presentation.Image
{
    public sealed class PngSaveOptions
    {
        /// <summary>Dots per inch: a page of W points becomes W*Resolution/72 pixels wide.</summary>
        public int Resolution { get; set; } = 96;

        /// <summary>The 1-based numbers of the pages to draw; null draws every page.</summary>
        public int[] PageNumbers { get; set; }
    }
}
