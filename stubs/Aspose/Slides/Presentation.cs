// Part of the stand-in for the Aspose document engines: the Aspose.Slides surface the program calls.
// A presentation is its slide size and its slides, each a page of positioned text runs and pictures,
// read from and saved as a pptx package (PPT too, which no served package writes; PowerPoint opens both).
using System.Collections;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Core;

namespace Aspose.Slides.Export
{
    /// <summary>The formats a presentation is saved in.</summary>
    public enum SaveFormat
    {
        Pptx,
        Ppt,
    }
}

namespace Aspose.Slides
{
    /// <summary>The kinds of auto shape that can be added.</summary>
    public enum ShapeType
    {
        Rectangle,
    }

    /// <summary>A presentation: its slide size and its slides.</summary>
    public class Presentation : IDisposable
    {
        /// <summary>A new presentation: one blank slide of 720 x 540 points.</summary>
        public Presentation()
        {
            SlideSize = new SlideSize(720, 540);
            Slides = new SlideCollection(this, new[] { new PageContent { Width = 720, Height = 540 } });
        }

        /// <summary>Opens a pptx file.</summary>
        public Presentation(string file)
        {
            List<PageContent> pages;
            using (var stream = File.OpenRead(file))
                pages = PptxIO.Read(stream);
            SlideSize = pages.Count > 0 ? new SlideSize(pages[0].Width, pages[0].Height) : new SlideSize(720, 540);
            Slides = new SlideCollection(this, pages);
        }

        public SlideCollection Slides { get; }

        public SlideSize SlideSize { get; }

        public void Save(string file, Export.SaveFormat format)
        {
            using var stream = File.Create(file);
            Save(stream, format);
        }

        public void Save(Stream stream, Export.SaveFormat format)
        {
            var pages = Slides.Items.Select(s => s.Page).ToList();
            foreach (var page in pages)
                (page.Width, page.Height) = (SlideSize.Size.Width, SlideSize.Size.Height);
            PptxIO.Write(pages, stream);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The size of every slide of a presentation.</summary>
    public class SlideSize
    {
        internal SlideSize(double width, double height) => Size = new SizeF((float)width, (float)height);

        /// <summary>Width and height in points.</summary>
        public SizeF Size { get; }
    }

    public interface ISlide
    {
        ShapeCollection Shapes { get; }
    }

    internal sealed class Slide : ISlide
    {
        internal Slide(PageContent page)
        {
            Page = page;
            Shapes = new ShapeCollection(page);
        }

        internal PageContent Page { get; }

        public ShapeCollection Shapes { get; }
    }

    /// <summary>The slides of a presentation, in order.</summary>
    public class SlideCollection : IEnumerable<ISlide>
    {
        private const double Margin = 36, FontSize = 18, LineHeight = 1.2 * FontSize;

        private static readonly HashSet<string> BlockTags = new() { "p", "h1", "h2", "h3", "h4", "h5", "h6", "li", "div", "td", "th", "tr", "br" };

        private readonly Presentation owner;

        internal SlideCollection(Presentation owner, IEnumerable<PageContent> pages)
        {
            this.owner = owner;
            Items = pages.Select(p => new Slide(p)).ToList();
        }

        internal List<Slide> Items { get; }

        public int Count => Items.Count;

        public void RemoveAt(int index) => Items.RemoveAt(index);

        /// <summary>
        /// Lays the HTML's text blocks and data-URI pictures out top to bottom on new slides of the
        /// presentation's size (36 pt margins, 18 pt text), appended after the existing slides.
        /// </summary>
        public void AddFromHtml(string html)
        {
            double width = owner.SlideSize.Size.Width, height = owner.SlideSize.Size.Height;
            double usableWidth = Math.Max(1, width - 2 * Margin), usableHeight = Math.Max(1, height - 2 * Margin);
            int maxChars = Math.Max(1, (int)(usableWidth / (FontSize * 0.5)));
            PageContent page = null;
            double top = 0;
            void Room(double needed)
            {
                if (page != null && top + needed <= height - Margin)
                    return;
                page = new PageContent { Width = width, Height = height };
                Items.Add(new Slide(page));
                top = Margin;
            }
            foreach (var block in HtmlBlocks(html))
            {
                if (block is string text)
                {
                    foreach (var line in Wrap(text, maxChars))
                    {
                        Room(LineHeight);
                        page.Texts.Add(new TextItem { X = Margin, Y = top + FontSize, Size = FontSize, Text = line });
                        top += LineHeight;
                    }
                }
                else if (block is byte[] data)
                {
                    // Pixels at 96 per inch, scaled down to fit within the margins.
                    var (pw, ph) = PageRenderer.PixelSize(data);
                    double scale = Math.Min(1, Math.Min(usableWidth / (pw * 0.75), usableHeight / (ph * 0.75)));
                    double w = pw * 0.75 * scale, h = ph * 0.75 * scale;
                    Room(h);
                    page.Images.Add(new ImageItem { X = Margin, Y = top, Width = w, Height = h, Data = data });
                    top += h;
                }
            }
        }

        public IEnumerator<ISlide> GetEnumerator() => Items.Cast<ISlide>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>The HTML's text blocks (tags stripped, entities decoded, spaces collapsed) and pictures (PNG or JPEG bytes), in order.</summary>
        private static List<object> HtmlBlocks(string html)
        {
            html = Regex.Replace(html ?? "", @"<!--.*?-->|<(script|style|head|title)\b[^>]*>.*?</\1\s*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            var blocks = new List<object>();
            var text = new StringBuilder();
            void Flush()
            {
                var t = Regex.Replace(WebUtility.HtmlDecode(text.ToString()), @"\s+", " ").Trim();
                if (t.Length > 0)
                    blocks.Add(t);
                text.Clear();
            }
            foreach (Match m in Regex.Matches(html, @"<(/?)([a-zA-Z][a-zA-Z0-9]*)([^>]*)>|[^<]+|<"))
            {
                if (!m.Groups[2].Success)
                {
                    text.Append(m.Value);
                    continue;
                }
                var tag = m.Groups[2].Value.ToLowerInvariant();
                if (BlockTags.Contains(tag))
                    Flush();
                else if (tag == "img" && m.Groups[1].Value.Length == 0)
                {
                    Flush();
                    var src = Regex.Match(m.Groups[3].Value, @"\bsrc\s*=\s*[""']?\s*data:[^,""']*;base64,([^""'>]+)", RegexOptions.IgnoreCase);
                    if (src.Success && Picture(src.Groups[1].Value) is byte[] data)
                        blocks.Add(data);
                }
            }
            Flush();
            return blocks;
        }

        /// <summary>The picture as PNG or JPEG bytes; null when it cannot be read (the picture is left out).</summary>
        private static byte[] Picture(string base64)
        {
            try
            {
                return TextFormats.Picture(Convert.FromBase64String(WebUtility.HtmlDecode(base64).Trim()))?.Data;
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>Breaks the text into lines of at most <paramref name="maxChars"/> characters at spaces.</summary>
        private static IEnumerable<string> Wrap(string text, int maxChars)
        {
            var line = new StringBuilder();
            foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                for (var rest = word; rest.Length > 0;)
                {
                    if (line.Length > 0 && line.Length + 1 + rest.Length > maxChars)
                    {
                        yield return line.ToString();
                        line.Clear();
                    }
                    var piece = rest.Length > maxChars ? rest.Substring(0, maxChars) : rest;
                    line.Append(line.Length > 0 ? " " : "").Append(piece);
                    rest = rest.Substring(piece.Length);
                }
            }
            if (line.Length > 0)
                yield return line.ToString();
        }
    }

    /// <summary>The shapes of a slide.</summary>
    public class ShapeCollection
    {
        private readonly PageContent page;

        internal ShapeCollection(PageContent page) => this.page = page;

        /// <summary>Adds a shape with its box in points; only its text is kept on the slide.</summary>
        public IAutoShape AddAutoShape(ShapeType shapeType, float x, float y, float width, float height) =>
            new AutoShape(page, x, y, width, height);
    }

    public interface IAutoShape
    {
        /// <summary>Puts the text on the slide, centred in the shape's box.</summary>
        void AddTextFrame(string text);
    }

    internal sealed class AutoShape : IAutoShape
    {
        private readonly PageContent page;
        private readonly double x, y, width, height;

        internal AutoShape(PageContent page, double x, double y, double width, double height) =>
            (this.page, this.x, this.y, this.width, this.height) = (page, x, y, width, height);

        /// <summary>18 pt text (smaller when it would not fit the box), each line centred, the lines centred as a block.</summary>
        public void AddTextFrame(string text)
        {
            var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            int longest = Math.Max(1, lines.Max(l => l.Length));
            double size = Math.Max(1, Math.Min(18, Math.Min(width / (longest * 0.5), height / (lines.Length * 1.2))));
            double top = y + (height - lines.Length * size * 1.2) / 2;
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length == 0)
                    continue;
                page.Texts.Add(new TextItem
                {
                    X = x + (width - lines[i].Length * size * 0.5) / 2,
                    Y = top + i * size * 1.2 + size,
                    Size = size,
                    Text = lines[i],
                });
            }
        }
    }
}
