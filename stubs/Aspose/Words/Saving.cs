// Part of the stand-in for Aspose.Words, which cannot be had here: save formats and options, and the
// writer that lays the document out as pages and hands them to the shared writers.
// No served package writes the binary Word format, so Doc and Dot are written as RTF, which Word
// opens under a .doc or .dot name.
using System.Text;
using Aspose.Core;
using Aspose.Words.Saving;
using Color = System.Drawing.Color;

namespace Aspose.Words
{
    public enum SaveFormat
    {
        Doc,
        Dot,
        Docx,
        Docm,
        Dotx,
        Dotm,
        Rtf,
        Text,
        Html,
        HtmlFixed,
        Odt,
        Epub,
        Xps,
        Svg,
        Pdf,
        Xlsx,
        Png,
        Jpeg,
        Bmp,
        Gif,
        Tiff
    }

    internal static class WordsWriter
    {
        /// <summary>Lays the document out and writes its pages as <paramref name="format"/>.</summary>
        public static void Write(Document doc, SaveFormat format, SaveOptions options, Stream output)
        {
            var pages = new PlainLayout(doc).Pages;
            // Written in memory first, as some writers want a readable, seekable stream.
            using var buffer = new MemoryStream();
            switch (format)
            {
                case SaveFormat.Docx: case SaveFormat.Docm: case SaveFormat.Dotx: case SaveFormat.Dotm:
                    DocxWriter.Write(pages, buffer, format.ToString().ToLowerInvariant());
                    break;
                case SaveFormat.Doc: case SaveFormat.Dot: case SaveFormat.Rtf:
                    TextFormats.Write(pages, buffer, "rtf");
                    break;
                case SaveFormat.Text: TextFormats.Write(pages, buffer, "txt"); break;
                case SaveFormat.Html: case SaveFormat.HtmlFixed: TextFormats.Write(pages, buffer, "html"); break;
                case SaveFormat.Odt: TextFormats.Write(pages, buffer, "odt"); break;
                case SaveFormat.Epub: TextFormats.Write(pages, buffer, "epub"); break;
                case SaveFormat.Xps: TextFormats.Write(pages, buffer, "xps"); break;
                case SaveFormat.Svg: TextFormats.Write(pages, buffer, "svg"); break;
                case SaveFormat.Pdf: PdfIO.Write(pages, buffer); break;
                case SaveFormat.Xlsx: SheetIO.Write(SheetIO.FromPages(pages), buffer, "xlsx"); break;
                case SaveFormat.Png: case SaveFormat.Jpeg: case SaveFormat.Bmp: case SaveFormat.Gif: case SaveFormat.Tiff:
                    var image = options as ImageSaveOptions ?? new ImageSaveOptions(format);
                    int index = image.PageSet?.Pages.FirstOrDefault() ?? 0;
                    if (index < 0 || index >= pages.Count)
                        throw new ArgumentOutOfRangeException(nameof(options), $"The document has no page {index + 1}.");
                    PageRenderer.Render(pages[index], image.Resolution, format.ToString().ToLowerInvariant(), buffer, image.PaperColor.A == 0);
                    break;
                default:
                    throw new NotSupportedException($"Saving as {format} is not supported.");
            }
            buffer.Position = 0;
            buffer.CopyTo(output);
        }

        /// <summary>The format a file name's extension names.</summary>
        public static SaveFormat FormatOf(string fileName) => Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant() switch
        {
            "doc" => SaveFormat.Doc,
            "dot" => SaveFormat.Dot,
            "docx" => SaveFormat.Docx,
            "docm" => SaveFormat.Docm,
            "dotx" => SaveFormat.Dotx,
            "dotm" => SaveFormat.Dotm,
            "rtf" => SaveFormat.Rtf,
            "txt" => SaveFormat.Text,
            "htm" or "html" => SaveFormat.Html,
            "odt" => SaveFormat.Odt,
            "epub" => SaveFormat.Epub,
            "xps" => SaveFormat.Xps,
            "svg" => SaveFormat.Svg,
            "pdf" => SaveFormat.Pdf,
            "xlsx" => SaveFormat.Xlsx,
            "png" => SaveFormat.Png,
            "jpg" or "jpeg" => SaveFormat.Jpeg,
            "bmp" => SaveFormat.Bmp,
            "gif" => SaveFormat.Gif,
            "tif" or "tiff" => SaveFormat.Tiff,
            _ => throw new NotSupportedException($"No save format is known for '{fileName}'.")
        };
    }
}

namespace Aspose.Words.Saving
{
    /// <summary>The options of one save; the settings that only tune a real engine are stored.</summary>
    public abstract class SaveOptions
    {
        public virtual SaveFormat SaveFormat { get; set; }

        public bool PrettyFormat { get; set; }

        public bool UseAntiAliasing { get; set; }

        public bool UseHighQualityRendering { get; set; }
    }

    public sealed class PdfSaveOptions : SaveOptions
    {
        public PdfSaveOptions()
        {
            SaveFormat = SaveFormat.Pdf;
        }

        public bool OptimizeOutput { get; set; }
    }

    public enum ExportHeadersFootersMode
    {
        None
    }

    public enum ExportListLabels
    {
        AsInlineText
    }

    /// <summary>Flowing HTML; pictures are always written into the page itself.</summary>
    public sealed class HtmlSaveOptions : SaveOptions
    {
        public HtmlSaveOptions()
        {
            SaveFormat = SaveFormat.Html;
        }

        public bool ExportImagesAsBase64 { get; set; }

        public ExportHeadersFootersMode ExportHeadersFootersMode { get; set; }

        public ExportListLabels ExportListLabels { get; set; }
    }

    /// <summary>HTML of fixed pages; every part is written into the one file.</summary>
    public sealed class HtmlFixedSaveOptions : SaveOptions
    {
        public HtmlFixedSaveOptions()
        {
            SaveFormat = SaveFormat.HtmlFixed;
        }

        public bool ExportEmbeddedImages { get; set; }
        public bool ExportEmbeddedFonts { get; set; }
        public bool ExportEmbeddedCss { get; set; }
        public bool ExportEmbeddedSvg { get; set; }
        public bool SaveFontFaceCssSeparately { get; set; }

        /// <summary>Stored only: the file is written as UTF-8.</summary>
        public Encoding Encoding { get; set; } = Encoding.UTF8;
    }

    /// <summary>One page drawn as a picture (PNG, JPEG, BMP, GIF or TIFF).</summary>
    public sealed class ImageSaveOptions : SaveOptions
    {
        public ImageSaveOptions(SaveFormat saveFormat)
        {
            SaveFormat = saveFormat;
        }

        /// <summary>The page to draw (its first number, 0-based); the first page when not set.</summary>
        public PageSet PageSet { get; set; }

        /// <summary>Dots per inch.</summary>
        public float Resolution { get; set; } = 96;

        /// <summary>The page's background; a colour with alpha 0 leaves it transparent.</summary>
        public Color PaperColor { get; set; } = Color.White;
    }

    /// <summary>Page numbers, 0-based.</summary>
    public sealed class PageSet
    {
        public PageSet(params int[] pages)
        {
            Pages = pages?.ToArray() ?? Array.Empty<int>();
        }

        internal int[] Pages { get; }
    }
}
