// Part of the stand-in for the Aspose document engines: tells a PDF from an XPS package.
namespace Aspose.Core
{
    internal static class ContentLoader
    {
        /// <summary>The pages of a PDF file or an XPS/OpenXPS package, told apart by their first bytes.</summary>
        public static List<PageContent> Load(Stream input)
        {
            var stream = Seekable(input);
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

        /// <summary>The stream itself when it can seek, else a copy of it in memory from its start.</summary>
        internal static Stream Seekable(Stream input) => input.CanSeek ? input : new MemoryStream(Bytes(input));

        /// <summary>The bytes from the stream's position to its end.</summary>
        internal static byte[] Bytes(Stream input)
        {
            var memory = new MemoryStream();
            input.CopyTo(memory);
            return memory.ToArray();
        }
    }
}
