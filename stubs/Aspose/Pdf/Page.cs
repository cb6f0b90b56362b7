// Part of the stand-in for Aspose.Pdf, which cannot be had here: the pages of a document, the
// pictures on them, and text stamps drawn across them.
using System.Collections;
using Aspose.Core;

namespace Aspose.Pdf
{
    /// <summary>The pages of a document, numbered from 1.</summary>
    public sealed class PageCollection : IEnumerable<Page>
    {
        private readonly List<Page> pages;

        internal PageCollection(IEnumerable<PageContent> contents) => pages = contents.Select(c => new Page(c)).ToList();

        public int Count => pages.Count;

        /// <summary>The page numbered <paramref name="number"/>, from 1 to <see cref="Count"/>.</summary>
        public Page this[int number] => number >= 1 && number <= pages.Count
            ? pages[number - 1]
            : throw new ArgumentOutOfRangeException(nameof(number), $"Page {number} is not in 1..{pages.Count}.");

        /// <summary>The model of every page, in order.</summary>
        internal List<PageContent> Contents => pages.Select(p => p.Content).ToList();

        public IEnumerator<Page> GetEnumerator() => pages.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Page
    {
        internal Page(PageContent content) => Content = content;

        internal PageContent Content { get; }

        /// <summary>What the page uses: its pictures.</summary>
        public PageResources Resources => new(Content);

        /// <summary>Draws the stamp's text on the page (see <see cref="TextStamp"/>).</summary>
        public void AddStamp(TextStamp stamp) => Content.Texts.Add(stamp.Place(Content));
    }

    /// <summary>The resources of a page.</summary>
    public sealed class PageResources
    {
        private readonly PageContent content;

        internal PageResources(PageContent content) => this.content = content;

        /// <summary>One entry per picture on the page, in the page's order.</summary>
        public IEnumerable<XImage> Images => content.Images.Select(i => new XImage(i.Data));
    }

    /// <summary>The formats a picture can be saved in.</summary>
    public enum ImageFormat
    {
        Jpeg,
        Png,
        Bmp,
        Gif,
        Tiff
    }

    /// <summary>A picture of a page.</summary>
    public sealed class XImage
    {
        private readonly byte[] data;

        internal XImage(byte[] data) => this.data = data;

        /// <summary>Writes the picture re-encoded in <paramref name="format"/>.</summary>
        public void Save(Stream output, ImageFormat format)
        {
            byte[] encoded = PageRenderer.Encode(data, format.ToString().ToLowerInvariant());
            output.Write(encoded, 0, encoded.Length);
        }
    }

    /// <summary>
    /// Text drawn across the middle of a page: grey, centred, and sized so that it spans about two
    /// thirds of the page's width (measured in the typeface pages are drawn with).
    /// </summary>
    public sealed class TextStamp
    {
        private readonly string text;

        public TextStamp(string text) => this.text = text ?? "";

        /// <summary>The run that draws this stamp on the page.</summary>
        internal TextItem Place(PageContent page)
        {
            double widthPerPoint = Math.Max(PageRenderer.WidthPerPoint(text), 0.5);
            double size = Math.Min(page.Width * 2 / 3 / widthPerPoint, page.Height / 3);
            return new TextItem
            {
                Text = text,
                Size = size,
                X = (page.Width - widthPerPoint * size) / 2,
                // The baseline sits a third of the em below the middle, so the capitals stand centred.
                Y = page.Height / 2 + size / 3,
                Color = 0xFF808080
            };
        }
    }
}
