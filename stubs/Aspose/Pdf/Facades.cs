// Part of the stand-in for Aspose.Pdf, which cannot be had here: joins PDF files into one.
using Aspose.Core;

namespace Aspose.Pdf.Facades
{
    public sealed class PdfFileEditor
    {
        /// <summary>Writes the pages of the input PDFs, in order, to one output PDF; at least one input is needed.</summary>
        public void Concatenate(string[] inputFiles, string outputFile)
        {
            if (inputFiles == null || inputFiles.Length == 0)
                throw new ArgumentException("There are no PDF files to join.", nameof(inputFiles));
            PdfIO.Merge(inputFiles, outputFile);
        }
    }
}
