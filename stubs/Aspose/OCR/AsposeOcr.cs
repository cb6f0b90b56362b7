// Part of the stand-in for Aspose.OCR, which cannot be had here. It reads no pixels: the text of
// each page comes from the PDF's own text layer, and a document whose whole layer is empty gives no
// result. The results are saved as a searchable PDF holding the pages' text runs and pictures.
using Aspose.Core;

namespace Aspose.OCR
{
    public enum InputType
    {
        PDF
    }

    public enum Language
    {
        Eng
    }

    public enum SaveFormat
    {
        Pdf
    }

    public enum PdfOptimizationMode
    {
        Speed
    }

    /// <summary>The files to recognise; PDF is the only input type.</summary>
    public sealed class OcrInput : IDisposable
    {
        public OcrInput(InputType type)
        {
        }

        internal List<string> Paths { get; } = new();

        public void Add(string path) => Paths.Add(path);

        public void Dispose() => Paths.Clear();
    }

    public sealed class RecognitionSettings
    {
        public Language Language { get; set; }
        public int ThreadsCount { get; set; } = 1;
    }

    /// <summary>The text found on one page.</summary>
    public sealed class RecognitionResult
    {
        internal RecognitionResult(PageContent page) => Page = page;

        internal PageContent Page { get; }
    }

    public sealed class AsposeOcr : IDisposable
    {
        /// <summary>A result for each page, in order, of each input PDF whose text layer holds any text.</summary>
        public List<RecognitionResult> Recognize(OcrInput input, RecognitionSettings settings)
        {
            var results = new List<RecognitionResult>();
            foreach (string path in input.Paths)
            {
                using var stream = File.OpenRead(path);
                var pages = PdfIO.Read(stream);
                if (pages.Any(p => !string.IsNullOrWhiteSpace(p.Text)))
                    results.AddRange(pages.Select(p => new RecognitionResult(p)));
            }
            return results;
        }

        /// <summary>
        /// Writes the recognised pages as one searchable PDF. <paramref name="settings"/> stands for further
        /// settings of the file, which the stand-in has none of; the optimisation mode is not used.
        /// </summary>
        public static void SaveMultipageDocument(string path, SaveFormat format, List<RecognitionResult> results,
            object settings, PdfOptimizationMode optimizationMode)
        {
            using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            PdfIO.Write(results.Select(r => r.Page).ToList(), output);
        }

        public void Dispose()
        {
        }
    }
}
