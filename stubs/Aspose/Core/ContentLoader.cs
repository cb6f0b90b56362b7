// Part of the stand-in for the Aspose document engines: tells a PDF from an XPS package.
namespace Aspose.Core
{
    internal static class ContentLoader
    {
        /// <summary>The pages of a PDF file or an XPS/OpenXPS package, told apart by their first bytes.</summary>
        public static List<PageContent> Load(Stream input)
        {
            var stream = input;
            if (!stream.CanSeek)
            {
                stream = new MemoryStream();
                input.CopyTo(stream);
                stream.Position = 0;
            }
            var start = stream.Position;
            var head = new byte[4];
            var count = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            stream.Position = start;
            if (count >= 4 && head[0] == '%' && head[1] == 'P' && head[2] == 'D' && head[3] == 'F')
                return PdfIO.Read(stream);
            if (count >= 2 && head[0] == 'P' && head[1] == 'K')
                return XpsReader.Read(stream);
            throw new InvalidDataException("The document is neither a PDF file nor an XPS package.");
        }
    }
}
