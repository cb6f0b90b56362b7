// Part of the stand-in for Aspose.Pdf, which cannot be had here: a document is a list of pages of
// positioned text runs and pictures, loaded from a PDF or an XPS/OpenXPS package and saved as PDF,
// DOCX, XLSX, PPTX, HTML or EPUB through the shared readers and writers.
// No served package writes the binary Word format, so DocSaveOptions.DocFormat.Doc writes RTF,
// which Word opens under a .doc name.
using Aspose.Core;

namespace Aspose.Pdf
{
    /// <summary>How a document is read; the base of <see cref="XpsLoadOptions"/>.</summary>
    public abstract class LoadOptions
    {
    }

    /// <summary>Reads the document as an XPS or OpenXPS package.</summary>
    public sealed class XpsLoadOptions : LoadOptions
    {
    }

    /// <summary>The formats <see cref="Document.Save(string, SaveFormat)"/> writes.</summary>
    public enum SaveFormat
    {
        Epub
    }

    public sealed class Document : IDisposable
    {
        /// <summary>Reads a PDF file (an XPS package is told apart by its first bytes and read too).</summary>
        public Document(string path)
        {
            using var input = File.OpenRead(path);
            Pages = new PageCollection(ContentLoader.Load(input));
        }

        /// <summary>Reads a PDF (or XPS) from the stream's current position.</summary>
        public Document(Stream input)
        {
            Pages = new PageCollection(ContentLoader.Load(input));
        }

        /// <summary>Reads the file as the options say: an XPS/OpenXPS package for <see cref="XpsLoadOptions"/>.</summary>
        public Document(string path, LoadOptions options)
        {
            using var input = File.OpenRead(path);
            Pages = new PageCollection(options is XpsLoadOptions ? XpsReader.Read(input) : ContentLoader.Load(input));
        }

        /// <summary>The pages, numbered from 1.</summary>
        public PageCollection Pages { get; }

        /// <summary>Writes the document as PDF. The pages are held in memory, so the source file may be overwritten.</summary>
        public void Save(string path) => WriteFile(path, Save);

        /// <summary>Writes the document as PDF.</summary>
        public void Save(Stream output) => PdfIO.Write(Pages.Contents, output);

        /// <summary>Writes the document in the format the options stand for.</summary>
        public void Save(string path, SaveOptions options) => WriteFile(path, output => Save(output, options));

        /// <summary>Writes the document in the format the options stand for.</summary>
        public void Save(Stream output, SaveOptions options)
        {
            var pages = Pages.Contents;
            switch (options)
            {
                case DocSaveOptions doc when doc.Format == DocSaveOptions.DocFormat.DocX:
                    DocxWriter.Write(pages, output, "docx");
                    break;
                case DocSaveOptions:
                    TextFormats.Write(pages, output, "rtf");
                    break;
                case ExcelSaveOptions:
                    SheetIO.Write(SheetIO.FromPages(pages), output, "xlsx");
                    break;
                case PptxSaveOptions:
                    PptxIO.Write(pages, output);
                    break;
                case HtmlSaveOptions:
                    TextFormats.Write(pages, output, "html");
                    break;
                default:
                    throw new NotSupportedException($"Saving with {options?.GetType().Name ?? "no options"} is not supported.");
            }
        }

        /// <summary>Writes the document as EPUB.</summary>
        public void Save(string path, SaveFormat format) =>
            WriteFile(path, output => TextFormats.Write(Pages.Contents, output, "epub"));

        /// <summary>Releases cached resources; the stand-in caches none.</summary>
        public void FreeMemory()
        {
        }

        public void Dispose()
        {
        }

        private static void WriteFile(string path, Action<Stream> write)
        {
            using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            write(output);
        }
    }
}
