/*
 * Builds the test inputs on disk: a fresh temporary folder, a small red PNG, a three-page XPS or
 * OpenXPS package and a two-page Word document. The XPS package is written by hand as zip entries:
 * content types, root relationship, document sequence, fixed document, three pages and two images.
 * A single flag switches the namespace and content-type prefix, so one layout serves both formats.
 * Xps calls Png for page 1's picture, and the converter tests rely on the page texts and sizes set
 * here.
 */
using System.IO.Compression;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SkiaSharp;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Document_Viewer.Tests
{
    /// <summary>Small input documents the tests build for themselves, and a folder to write into.</summary>
    internal static class TestDocuments
    {
        /// <summary>
        /// Page markup and the root relationship type use one of these two namespaces, which is
        /// what marks a package as XPS or OpenXPS.
        /// </summary>
        public const string XpsNamespace = "http://schemas.microsoft.com/xps/2005/06";
        public const string OxpsNamespace = "http://schemas.openxps.org/oxps/v1.0";

        public static string NewFolder()
        {
            // A GUID in "N" form, 32 hex digits, gives each test its own folder under the temp
            // path, so tests never share outputs.
            string folder = Path.Combine(Path.GetTempPath(), "DocumentViewerTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A 40 x 30 red PNG.</summary>
        public static byte[] Png()
        {
            using var bitmap = new SKBitmap(40, 30);
            bitmap.Erase(SKColors.Red);
            // The 40 x 30 size set above is what the picture-extraction test expects back for this
            // PNG.
            using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }

        /// <summary>
        /// A package of three Letter pages (816 x 1056 in 1/96 inch): page 1 holds "Hello XPS", a run under
        /// a translated canvas and one PNG picture; page 2 holds "Page two text"; page 3 holds only a 20 x 10
        /// TIFF picture. With <paramref name="withText"/> false the runs are left out.
        /// </summary>
        public static string Xps(string folder, string name, bool openXps = false, bool withText = true)
        {
            // One flag picks both the XML namespace and the content-type prefix, so an OpenXPS
            // package agrees with itself in both places.
            string ns = openXps ? OxpsNamespace : XpsNamespace;
            string kind = openXps ? "openxps" : "ms-package.xps";
            string path = Path.Combine(folder, name);
            // The archive is finished only when this using disposes it at method exit, which
            // happens before the caller receives the path.
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            void Add(string entry, string text)
            {
                // UTF8Encoding(false) writes no byte-order mark, so each part starts directly with
                // its XML.
                using var writer = new StreamWriter(zip.CreateEntry(entry).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }

            // Content types are given per extension only, so every .fpage, .png and .tif part
            // takes its type from this list.
            Add("[Content_Types].xml",
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                $"<Default Extension=\"fdseq\" ContentType=\"application/vnd.{kind}-fixeddocumentsequence+xml\"/>" +
                $"<Default Extension=\"fdoc\" ContentType=\"application/vnd.{kind}-fixeddocument+xml\"/>" +
                $"<Default Extension=\"fpage\" ContentType=\"application/vnd.{kind}-fixedpage+xml\"/>" +
                "<Default Extension=\"png\" ContentType=\"image/png\"/><Default Extension=\"tif\" ContentType=\"image/tiff\"/></Types>");
            // The root relationship leads to the document sequence, which names one fixed document
            // that lists the three pages in order.
            Add("_rels/.rels",
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                $"<Relationship Id=\"R0\" Type=\"{ns}/fixedrepresentation\" Target=\"/FixedDocumentSequence.fdseq\"/></Relationships>");
            Add("FixedDocumentSequence.fdseq",
                $"<FixedDocumentSequence xmlns=\"{ns}\"><DocumentReference Source=\"/Documents/1/FixedDocument.fdoc\"/></FixedDocumentSequence>");
            Add("Documents/1/FixedDocument.fdoc",
                $"<FixedDocument xmlns=\"{ns}\"><PageContent Source=\"Pages/1.fpage\"/><PageContent Source=\"Pages/2.fpage\"/><PageContent Source=\"Pages/3.fpage\"/></FixedDocument>");
            // Returns an empty string when withText is false, so page 1 keeps only its picture and
            // page 2 becomes blank.
            string Glyphs(string text, int x, int y) => withText
                ? $"<Glyphs Fill=\"#FF000000\" FontUri=\"/Resources/font.ttf\" FontRenderingEmSize=\"16\" OriginX=\"{x}\" OriginY=\"{y}\" UnicodeString=\"{text}\"/>"
                : "";
            // The canvas matrix 1,0,0,1,0,100 translates by 100 units down, so "Moved line" is
            // drawn at y = 196, below "Hello XPS" at 96. The path covers 96..256 by 300..420, 160
            // x 120 units, with the 40 x 30 PNG stretched over it.
            Add("Documents/1/Pages/1.fpage",
                $"<FixedPage xmlns=\"{ns}\" Width=\"816\" Height=\"1056\" xml:lang=\"en-US\">" +
                Glyphs("Hello XPS", 96, 96) +
                $"<Canvas RenderTransform=\"1,0,0,1,0,100\">{Glyphs("Moved line", 96, 96)}</Canvas>" +
                "<Path Data=\"M 96,300 L 256,300 256,420 96,420 Z\"><Path.Fill>" +
                "<ImageBrush ImageSource=\"/Resources/picture.png\" Viewbox=\"0,0,40,30\" ViewboxUnits=\"Absolute\" " +
                "Viewport=\"96,300,160,120\" ViewportUnits=\"Absolute\"/></Path.Fill></Path></FixedPage>");
            Add("Documents/1/Pages/2.fpage",
                $"<FixedPage xmlns=\"{ns}\" Width=\"816\" Height=\"1056\" xml:lang=\"en-US\">{Glyphs("Page two text", 96, 96)}</FixedPage>");
            // Page 3 has no Glyphs in either mode, only a 20 x 10 TIFF stretched over a 160 x 80
            // unit rectangle.
            Add("Documents/1/Pages/3.fpage",
                $"<FixedPage xmlns=\"{ns}\" Width=\"816\" Height=\"1056\" xml:lang=\"en-US\"><Path Data=\"M 96,96 L 256,96 256,176 96,176 Z\"><Path.Fill>" +
                "<ImageBrush ImageSource=\"/Resources/logo.tif\" Viewbox=\"0,0,20,10\" ViewboxUnits=\"Absolute\" " +
                "Viewport=\"96,96,160,80\" ViewportUnits=\"Absolute\"/></Path.Fill></Path></FixedPage>");
            using (var picture = zip.CreateEntry("Resources/picture.png").Open())
                picture.Write(Png());
            using (var image = new Image<Rgba32>(20, 10, new Rgba32(0, 0, 255)))
            using (var tiff = new MemoryStream())
            {
                // ImageSharp writes the blue TIFF into memory first, and WriteTo copies the whole
                // buffer regardless of the stream position.
                image.SaveAsTiff(tiff);
                using var logo = zip.CreateEntry("Resources/logo.tif").Open();
                tiff.WriteTo(logo);
            }
            return path;
        }

        /// <summary>A Word document of two pages: two paragraphs, a page break, a third paragraph.</summary>
        public static string Docx(string folder, string name)
        {
            string path = Path.Combine(folder, name);
            using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
            var main = document.AddMainDocumentPart();
            // Local helper that wraps text in a run inside a paragraph.
            W.Paragraph Paragraph(string text) => new(new W.Run(new W.Text(text)));
            // The page-break run sits in its own paragraph between the second and third
            // paragraphs, which gives the two pages the Word converter test expects.
            main.Document = new W.Document(new W.Body(
                Paragraph("First paragraph"),
                Paragraph("Second paragraph"),
                new W.Paragraph(new W.Run(new W.Break { Type = W.BreakValues.Page })),
                Paragraph("Third paragraph on page two")));
            return path;
        }
    }
}
