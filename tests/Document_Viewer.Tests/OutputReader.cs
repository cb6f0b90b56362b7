/*
 * Turns each output format back into text or image facts that tests can assert on. PDFs are read
 * with PdfPig, Word, Excel and PowerPoint packages with the Open XML SDK, other zip packages with
 * System.IO.Compression, and images with SkiaSharp's codec. Each reader opens the file read-only
 * and disposes it before returning, so a test can open the same file again afterwards.
 */
using System.IO.Compression;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using SkiaSharp;
using UglyToad.PdfPig;

namespace Document_Viewer.Tests
{
    /// <summary>Opens the converters' outputs as their formats, so the tests can check what they hold.</summary>
    internal static class OutputReader
    {
        /// <summary>The text of each page of a PDF.</summary>
        public static List<string> PdfPages(string path)
        {
            using var pdf = PdfDocument.Open(path);
            // Words are joined with single spaces, so a phrase assertion matches only when PdfPig
            // splits the phrase into those same words.
            return pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
        }

        public static string DocxText(string path)
        {
            using var document = WordprocessingDocument.Open(path, false);
            return string.Join(" ", document.MainDocumentPart!.Document!.Body!.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().Select(t => t.Text));
        }

        public static string XlsxText(string path)
        {
            using var document = SpreadsheetDocument.Open(path, false);
            var workbook = document.WorkbookPart!;
            // Cell text may be kept in the shared-string table or inline in a sheet, so both are
            // searched. A missing table adds only an empty string.
            return (workbook.SharedStringTablePart?.SharedStringTable?.InnerText ?? "") + " " +
                   string.Join(" ", workbook.WorksheetParts.Select(p => p.Worksheet!.InnerText));
        }

        public static string PptxText(string path)
        {
            using var document = PresentationDocument.Open(path, false);
            return string.Join(" ", document.PresentationPart!.SlideParts.Select(s => s.Slide!.InnerText));
        }

        /// <summary>The text of a zip package's entry (ODT, ODS, EPUB ...).</summary>
        public static string Entry(string path, string entryName)
        {
            using var zip = ZipFile.OpenRead(path);
            // GetEntry returns null for a missing entry, and the null-forgiving operator lets that
            // through to throw on Open.
            using var reader = new StreamReader(zip.GetEntry(entryName)!.Open());
            return reader.ReadToEnd();
        }

        /// <summary>All the text entries of a zip package (XML and XHTML parts).</summary>
        public static string ZipText(string path)
        {
            using var zip = ZipFile.OpenRead(path);
            // Names ending in "ml" take in .xml, .xhtml and .html entries. Each is parsed as XML
            // and only its text is kept, so one malformed entry makes the call throw.
            return string.Join(" ", zip.Entries.Where(e => e.Name.EndsWith("ml", StringComparison.OrdinalIgnoreCase))
                .Select(e => XDocument.Load(e.Open()).Root!.Value));
        }

        public static (int Width, int Height, SKEncodedImageFormat Format) Image(string path)
        {
            // SKCodec reads the image header, so size and format come back without decoding the
            // pixels.
            using var codec = SKCodec.Create(path);
            return (codec.Info.Width, codec.Info.Height, codec.EncodedFormat);
        }

        /// <summary>
        /// Subfolders are searched too, and Assert.Single fails the test on zero or several
        /// matches.
        /// </summary>
        public static string Single(string folder, string pattern) =>
            Assert.Single(Directory.GetFiles(folder, pattern, SearchOption.AllDirectories));
    }
}
