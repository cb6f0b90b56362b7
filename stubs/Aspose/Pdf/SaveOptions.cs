// Part of the stand-in for Aspose.Pdf, which cannot be had here: the save options that pick the
// format Document.Save writes. Settings that only tune the real engine's conversion are stored.
namespace Aspose.Pdf
{
    /// <summary>The base of the options that pick a format for <see cref="Document.Save(Stream, SaveOptions)"/>.</summary>
    public abstract class SaveOptions
    {
    }

    /// <summary>Word output: a docx package, or RTF for <see cref="DocFormat.Doc"/> (see Document.cs).</summary>
    public sealed class DocSaveOptions : SaveOptions
    {
        public enum DocFormat
        {
            Doc,
            DocX
        }

        public enum RecognitionMode
        {
            Textbox
        }

        public DocFormat Format { get; set; }
        public RecognitionMode Mode { get; set; }
        public bool RecognizeBullets { get; set; }
        public bool ReSaveFonts { get; set; }
        public bool CacheGlyphs { get; set; }
        public bool IsMultiThreading { get; set; }
    }

    /// <summary>Spreadsheet output: an xlsx workbook with a worksheet per page.</summary>
    public sealed class ExcelSaveOptions : SaveOptions
    {
        public enum ExcelFormat
        {
            XLSX
        }

        public ExcelFormat Format { get; set; }
        public bool MinimizeTheNumberOfWorksheets { get; set; }
        public bool InsertBlankColumnAtFirst { get; set; }
        public bool UniformWorksheets { get; set; }
    }

    /// <summary>Presentation output: a pptx package with a slide per page.</summary>
    public sealed class PptxSaveOptions : SaveOptions
    {
        public bool SlidesAsImages { get; set; }
    }

    /// <summary>HTML output: one self-contained file.</summary>
    public sealed class HtmlSaveOptions : SaveOptions
    {
        public enum PartsEmbeddingModes
        {
            EmbedAllIntoHtml
        }

        public PartsEmbeddingModes PartsEmbeddingMode { get; set; }
        public bool SplitIntoPages { get; set; }
    }
}
