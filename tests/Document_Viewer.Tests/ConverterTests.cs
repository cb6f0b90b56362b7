/*
 * Exercises the XPS, Word and image-extraction converters end to end. Each test builds a small
 * input with TestDocuments, runs a converter into a fresh temp folder, then opens the outputs
 * through OutputReader to check page counts, text, picture counts and pixel sizes. Most checks
 * rest on text tied to a page of the three-page sample package: "Hello XPS" and "Moved line" on
 * page 1, and "Page two text" on page 2. Tests share only the static Logger and each writes into
 * its own folder, so no test depends on another having run first.
 */
using System.Text;
using System.Xml.Linq;
using Document_Viewer.ViewModels.Converters;
using DocumentFormat.OpenXml.Packaging;
using LicenseApi;
using NPOI.HSSF.UserModel;
using SkiaSharp;

namespace Document_Viewer.Tests
{
    public class ConverterTests
    {
        /// <summary>
        /// Passed to every converter call in this class.
        /// </summary>
        private static readonly LogGenerator Logger = new("ConverterTests");

        /// <summary>Converts a fresh three-page XPS (or OpenXPS) document and returns the output folder.</summary>
        private static string ConvertXps(bool openXps, ToolVersion version, params string[] formats)
        {
            string folder = TestDocuments.NewFolder();
            string input = TestDocuments.Xps(folder, openXps ? "sample.oxps" : "sample.xps", openXps);
            // Outputs go to an "out" subfolder, apart from the input file, so pattern searches
            // over the output folder see only results.
            string output = Path.Combine(folder, "out");
            XPSConverter.Convert(input, formats, output, version, Logger, 1);
            return output;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Xps_to_document_formats(bool openXps)
        {
            // One call asks for seven formats. Each assertion below opens the file named after the
            // input with that format's extension.
            string output = ConvertXps(openXps, ToolVersion.Free, "PDF", "PDF (OCR)", "DOCX", "DOC", "ODT", "RTF", "TXT");

            // Three pages in and three out: the PDF keeps one page per XPS page, so page indexes
            // match the sample's pages.
            var pages = OutputReader.PdfPages(Path.Combine(output, "sample.pdf"));
            Assert.Equal(3, pages.Count);
            Assert.Contains("Hello XPS", pages[0]);
            // "Moved line" is drawn inside a canvas shifted 100 units down, so this checks that
            // text under a RenderTransform is still found and stays on page 1.
            Assert.Contains("Moved line", pages[0]);
            Assert.Contains("Page two text", pages[1]);
            // The OCR output keeps the picture-only page.
            var ocrPages = OutputReader.PdfPages(OutputReader.Single(output, "sample (1).pdf"));
            // The OCR PDF must keep all three pages, and page two must still carry its text.
            Assert.Equal(3, ocrPages.Count);
            Assert.Contains("Page two text", ocrPages[1]);

            Assert.Contains("Hello XPS", OutputReader.DocxText(Path.Combine(output, "sample.docx")));
            using (var docx = WordprocessingDocument.Open(Path.Combine(output, "sample.docx"), false))
                Assert.Equal(2, docx.MainDocumentPart!.ImageParts.Count()); // the PNG and the TIFF

            // The DOC output is checked as RTF text. It must begin with the RTF header and hold
            // page two's text as plain characters.
            string doc = File.ReadAllText(Path.Combine(output, "sample.doc"));
            Assert.StartsWith("{\\rtf1", doc);
            Assert.Contains("Page two text", doc);
            Assert.StartsWith("{\\rtf1", File.ReadAllText(Path.Combine(output, "sample.rtf")));
            // An OpenDocument package names its media type in the mimetype entry, so reading that
            // entry checks the zip is an ODT.
            Assert.Equal("application/vnd.oasis.opendocument.text", OutputReader.Entry(Path.Combine(output, "sample.odt"), "mimetype"));
            Assert.Contains("Moved line", OutputReader.ZipText(Path.Combine(output, "sample.odt")));
            Assert.Contains("Page two text", File.ReadAllText(Path.Combine(output, "sample.txt")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Xps_to_spreadsheet_formats(bool openXps)
        {
            string output = ConvertXps(openXps, ToolVersion.Free, "XLSX", "XLS", "ODS", "CSV", "XLSM");

            // Both XLSX and XLSM are read as shared strings plus sheet XML, so the text passes
            // wherever the converter stored it.
            Assert.Contains("Page two text", OutputReader.XlsxText(Path.Combine(output, "sample.xlsx")));
            Assert.Contains("Hello XPS", OutputReader.XlsxText(Path.Combine(output, "sample.xlsm")));
            using (var stream = File.OpenRead(Path.Combine(output, "sample.xls")))
            {
                // NPOI reads the binary XLS. One sheet per page is expected, and sheet index 1,
                // page two, holds its text in the first cell.
                var workbook = new HSSFWorkbook(stream);
                Assert.Equal(3, workbook.NumberOfSheets);
                Assert.Contains("Page two text", workbook.GetSheetAt(1).GetRow(0).GetCell(0).StringCellValue);
            }
            // content.xml is read raw, so "Moved line" need only appear somewhere in the ODS XML.
            Assert.Contains("Moved line", OutputReader.Entry(Path.Combine(output, "sample.ods"), "content.xml"));
            Assert.Contains("Hello XPS", File.ReadAllText(Path.Combine(output, "sample.csv")));
        }

        [Fact]
        public void Xps_without_text_to_csv_writes_the_no_text_message()
        {
            string folder = TestDocuments.NewFolder();
            // With withText false the package holds no Glyphs at all, so the converter finds no
            // text to put in the CSV.
            string input = TestDocuments.Xps(folder, "scan.xps", withText: false);
            XPSConverter.Convert(input, new[] { "CSV" }, folder, ToolVersion.Free, Logger, 1);

            // The expected leading quote means the message is written as a quoted CSV field.
            Assert.StartsWith("\"No extractable text was found", File.ReadAllText(Path.Combine(folder, "scan.csv")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Xps_to_ebook_web_presentation_and_images(bool openXps)
        {
            string output = ConvertXps(openXps, ToolVersion.Free, "EPUB", "HTML", "PPTX", "PNG", "TIFF");

            string epub = Path.Combine(output, "sample.epub");
            // An EPUB, like ODT, declares its media type in the mimetype entry.
            Assert.Equal("application/epub+zip", OutputReader.Entry(epub, "mimetype"));
            Assert.Contains("Page two text", OutputReader.ZipText(epub));
            Assert.Contains("Hello XPS", File.ReadAllText(Path.Combine(output, "sample.html")));
            Assert.Contains("Page two text", OutputReader.PptxText(Path.Combine(output, "sample.pptx")));

            // Pages are rendered at 100 dpi: 8.5 x 11 inches.
            var png = OutputReader.Image(Path.Combine(output, "sample", "sample_1.png"));
            // 816 x 1056 units at 96 per inch is 8.5 x 11 inches, which at 100 dpi gives 850 x
            // 1100 pixels.
            Assert.Equal((850, 1100, SKEncodedImageFormat.Png), png);
            // Each page gets its own PNG in a folder named after the input, numbered from 1.
            Assert.True(File.Exists(Path.Combine(output, "sample", "sample_2.png")));
            // The TIFF pages are expected in a separate folder, "sample(1)", not in the PNG
            // folder.
            byte[] tiff = File.ReadAllBytes(Path.Combine(output, "sample(1)", "sample_2.tiff"));
            // A TIFF file begins with its byte-order mark: II for little-endian or MM for
            // big-endian, so either is accepted.
            Assert.True(Encoding.ASCII.GetString(tiff, 0, 2) is "II" or "MM");
        }

        [Fact]
        public void Xps_to_svg_writes_svg()
        {
            string output = ConvertXps(false, ToolVersion.Free, "SVG");

            // The whole document is expected in one SVG file whose root text includes page two's
            // text.
            var svg = XDocument.Load(Path.Combine(output, "sample.svg"));
            Assert.Equal("svg", svg.Root!.Name.LocalName);
            Assert.Contains("Page two text", svg.Root.Value);
        }

        [Fact]
        public void Demo_output_carries_the_watermark()
        {
            // Demo edition output is compared with a Free edition PNG of the same page. The tool
            // name from the application config is the watermark text looked for.
            string demo = ConvertXps(false, ToolVersion.Demo, "PDF", "DOCX", "PNG", "PPTX");
            string free = ConvertXps(false, ToolVersion.Free, "PNG");
            string toolName = ApplicationConfig.GetObject.GetToolObject().GetToolName();

            // Every PDF page must show the tool name, including page 3, which holds only a
            // picture.
            Assert.All(OutputReader.PdfPages(Path.Combine(demo, "sample.pdf")), page => Assert.Contains(toolName, page));
            using (var docx = WordprocessingDocument.Open(Path.Combine(demo, "sample.docx"), false))
                Assert.Equal(5, docx.MainDocumentPart!.Document!.Descendants<DocumentFormat.OpenXml.Wordprocessing.Drawing>().Count()); // the two pictures and a mark on each page
            Assert.Contains(toolName, OutputReader.PptxText(Path.Combine(demo, "sample.pptx")));

            using var marked = SKBitmap.Decode(Path.Combine(demo, "sample", "sample_1.png"));
            using var plain = SKBitmap.Decode(Path.Combine(free, "sample", "sample_1.png"));
            // Equal sizes are checked first, so the pixel loop compares the same coordinates in
            // both images.
            Assert.Equal((plain.Width, plain.Height), (marked.Width, marked.Height));
            // Every fourth pixel is sampled each way. For 850 x 1100 that is 213 x 275 = 58,575
            // samples, and more than 100 must differ, so the mark must cover a visible area.
            int changed = 0;
            for (int y = 0; y < plain.Height; y += 4)
                for (int x = 0; x < plain.Width; x += 4)
                    if (plain.GetPixel(x, y) != marked.GetPixel(x, y))
                        changed++;
            Assert.True(changed > 100, $"{changed} pixels changed");
        }

        [Fact]
        public void WordConverter_converts_a_word_document_keeping_its_dotted_name()
        {
            string folder = TestDocuments.NewFolder();
            // The dotted name checks that outputs keep "report.v2" whole and swap only the last
            // extension.
            string input = TestDocuments.Docx(folder, "report.v2.docx");
            string output = Path.Combine(folder, "out");

            WordConverter.Convert(input, new[] { "PDF", "DOCX", "TXT", "HTML", "PNG", "XLSX", "XLT" }, output, ToolVersion.Free, Logger, "");

            var pages = OutputReader.PdfPages(Path.Combine(output, "report.v2.pdf"));
            // The page-break paragraph splits the document, so the PDF has two pages and the third
            // paragraph lands on the second.
            Assert.Equal(2, pages.Count);
            Assert.Contains("Third paragraph on page two", pages[1]);
            Assert.Contains("Second paragraph", OutputReader.DocxText(Path.Combine(output, "report.v2.docx")));
            Assert.Contains("Third paragraph on page two", File.ReadAllText(Path.Combine(output, "report.v2.txt")));
            Assert.Contains("First paragraph", File.ReadAllText(Path.Combine(output, "report.v2.html")));
            // The XLT check below then expects "Second paragraph" at row index 1 of the first
            // sheet, and the PNG check expects page 2 of the document as "report.v2_page_2.png".
            Assert.Contains("Third paragraph on page two", OutputReader.XlsxText(Path.Combine(output, "report.v2.xlsx")));
            // XLT is the binary Excel 97-2003 template.
            using (var xlt = new HSSFWorkbook(File.OpenRead(Path.Combine(output, "report.v2.xlt"))))
                Assert.Contains("Second paragraph", xlt.GetSheetAt(0).GetRow(1).GetCell(0).StringCellValue);
            // 200 dpi: a Letter page is 1700 x 2200 pixels.
            Assert.Equal((1700, 2200, SKEncodedImageFormat.Png), OutputReader.Image(Path.Combine(output, "report.v2", "report.v2_page_2.png")));
        }

        [Fact]
        public void ImageExtractor_extracts_text_and_pictures()
        {
            string folder = TestDocuments.NewFolder();
            string input = TestDocuments.Xps(folder, "sample.oxps", openXps: true);
            string output = Path.Combine(folder, "out");

            // Text from both text pages and every picture are pulled out, each picture keeping its
            // own pixel size whatever its source format.
            ImageExtractor.Convert(input, new[] { "TXT", "JPG" }, output, ToolVersion.Free, Logger, "");

            string text = File.ReadAllText(Path.Combine(output, "sample.txt"));
            Assert.Contains("Hello XPS", text);
            Assert.Contains("Page two text", text);
            var pictures = Directory.GetFiles(output, "*.jpg", SearchOption.AllDirectories).Select(OutputReader.Image);
            // Order sorts the tuples by width first, so the 20 x 10 TIFF picture comes before the
            // 40 x 30 PNG, and both must now be JPEGs.
            Assert.Equal(new[] { (20, 10, SKEncodedImageFormat.Jpeg), (40, 30, SKEncodedImageFormat.Jpeg) }, pictures.Order());
        }

        [Fact]
        public void Oxps_preview_renders_one_png_per_asked_page()
        {
            string folder = TestDocuments.NewFolder();
            string input = TestDocuments.Xps(folder, "sample.oxps", openXps: true);

            // The OpenXPS file is rendered with Aspose.Page directly rather than through a
            // converter class.
            using var document = new Aspose.Page.XPS.XpsDocument(input);
            byte[][][] pages = document.SaveAsImageBytes(new Aspose.Page.XPS.Presentation.Image.PngSaveOptions
            {
                Resolution = 110,
                PageNumbers = new[] { 2 }
            });

            Assert.Equal(3, document.TotalPageCount);
            // Each of the two outer array levels must hold exactly one entry, so only the asked
            // page is rendered.
            var png = Assert.Single(Assert.Single(pages));
            using var bitmap = SKBitmap.Decode(png);
            // 8.5 x 11 inches at 110 dpi is 935 x 1210 pixels.
            Assert.Equal((935, 1210), (bitmap.Width, bitmap.Height));
        }
    }
}
