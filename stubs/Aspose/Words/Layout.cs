// Part of the stand-in for Aspose.Words, which cannot be had here: the plain page layout that turns
// the node tree into pages of positioned text and pictures, and the collector that reports on which
// pages each node lies.
using Aspose.Core;
using Aspose.Words.Drawing;

namespace Aspose.Words.Layout
{
    /// <summary>Reports the pages (1-based) a node lies on, from the layout taken at its first question.</summary>
    public sealed class LayoutCollector
    {
        private readonly Document doc;
        private PlainLayout layout;

        public LayoutCollector(Document doc)
        {
            this.doc = doc;
        }

        /// <summary>The first page of the node, or 0 when it is not laid out.</summary>
        public int GetStartPageIndex(Node node) => Span(node).First;

        /// <summary>The last page of the node, or 0 when it is not laid out.</summary>
        public int GetEndPageIndex(Node node) => Span(node).Last;

        /// <summary>Forgets the layout; the next question takes a new one.</summary>
        public void Clear() => layout = null;

        /// <summary>The node's own pages, or those of its nearest laid-out ancestor.</summary>
        private (int First, int Last) Span(Node node)
        {
            layout ??= new PlainLayout(doc);
            for (var n = node; n != null; n = n.ParentNode)
                if (layout.Spans.TryGetValue(n, out var span))
                    return span;
            return (0, 0);
        }
    }
}

namespace Aspose.Words
{
    /// <summary>
    /// The plain layout. Each section starts a new page of its own size. Paragraphs flow down from the
    /// top margin, wrapped at the text width with a character taken as half its font size wide; a line
    /// is 1.2 times its largest font size high. A page break, or a line that does not fit, starts a new
    /// page. Inline pictures stand on the line's baseline; floating shapes are placed on the page where
    /// their paragraph starts, aligned or offset within the page, the margins or the paragraph.
    /// </summary>
    internal sealed class PlainLayout
    {
        private const double DefaultSize = 12;

        public readonly List<PageContent> Pages = new();

        /// <summary>The first and last page (1-based) of each node laid out.</summary>
        public readonly Dictionary<Node, (int First, int Last)> Spans = new();

        private PageSetup setup;
        private PageContent page;
        private double y;
        private bool pageUsed;

        /// <summary>A piece of a line: a word or blank of a run (Text; "\t" for a tab), or an inline shape.</summary>
        private record struct Piece(Node Source, double X, double Size, string Text, Shape Shape);

        public PlainLayout(Document doc)
        {
            foreach (var section in doc.Sections)
            {
                setup = section.PageSetup;
                NewPage();
                Mark(section, Pages.Count);
                foreach (var paragraph in section.Body?.Children.OfType<Paragraph>() ?? Enumerable.Empty<Paragraph>())
                    Lay(paragraph);
                Mark(section, Pages.Count);
            }
            if (Pages.Count > 0)
                Spans[doc] = (1, Pages.Count);
        }

        private double Left => setup.LeftMargin;

        private double Right => setup.PageWidth - setup.RightMargin;

        private static double Width(string text, double size) => 0.5 * size * text.Length;

        private void NewPage()
        {
            page = new PageContent { Width = setup.PageWidth, Height = setup.PageHeight };
            Pages.Add(page);
            y = setup.TopMargin;
            pageUsed = false;
        }

        private void Mark(Node node, int pageNumber) =>
            Spans[node] = Spans.TryGetValue(node, out var span)
                ? (Math.Min(span.First, pageNumber), Math.Max(span.Last, pageNumber))
                : (pageNumber, pageNumber);

        private void Lay(Paragraph paragraph)
        {
            var line = new List<Piece>();
            double x = Left;
            double size = paragraph.Children.OfType<Run>().FirstOrDefault()?.Size ?? DefaultSize;
            bool pending = true; // the current line is placed even when empty
            int firstPage = 0;
            double firstTop = 0;
            var floating = new List<Shape>();

            void Flush()
            {
                while (line.Count > 0 && line[^1].Shape == null && string.IsNullOrWhiteSpace(line[^1].Text))
                    line.RemoveAt(line.Count - 1);
                double top = PlaceLine(line, size, paragraph);
                if (firstPage == 0)
                    (firstPage, firstTop) = (Pages.Count, top);
                line.Clear();
                x = Left;
            }

            bool HasContent() => line.Any(p => p.Shape != null || !string.IsNullOrWhiteSpace(p.Text));

            foreach (var node in paragraph.Children)
            {
                if (node is Shape shape)
                {
                    if (shape.WrapType != WrapType.Inline)
                        floating.Add(shape);
                    else
                    {
                        if (x + shape.Width > Right && HasContent())
                            Flush();
                        line.Add(new Piece(shape, x, size, null, shape));
                        x += shape.Width;
                    }
                    continue;
                }
                if (node is not Run run)
                    continue;
                size = run.Size > 0 ? run.Size : DefaultSize;
                foreach (var token in Tokens(run.Text))
                {
                    switch (token[0])
                    {
                        case '\f':
                            Flush();
                            Mark(paragraph, Pages.Count);
                            NewPage();
                            pending = false;
                            break;
                        case '\v' or '\r' or '\n':
                            Flush();
                            pending = true;
                            break;
                        case '\t':
                            line.Add(new Piece(run, x, size, "\t", null));
                            x = Left + (Math.Floor((x - Left) / 36) + 1) * 36;
                            break;
                        case ' ':
                            line.Add(new Piece(run, x, size, token, null));
                            x += Width(token, size);
                            break;
                        default:
                            var word = token;
                            if (x + Width(word, size) > Right && HasContent())
                                Flush();
                            // A word longer than the whole line is cut where the line ends.
                            while (word.Length > 1 && x + Width(word, size) > Right)
                            {
                                int fit = Math.Max(1, (int)((Right - x) / (0.5 * size)));
                                line.Add(new Piece(run, x, size, word[..fit], null));
                                Flush();
                                word = word[fit..];
                            }
                            line.Add(new Piece(run, x, size, word, null));
                            x += Width(word, size);
                            pending = true;
                            break;
                    }
                }
            }
            if (line.Count > 0 || pending)
                Flush();
            Mark(paragraph, Pages.Count);

            foreach (var shape in floating)
            {
                var target = Pages[firstPage - 1];
                bool onPage = shape.RelativeHorizontalPosition == RelativeHorizontalPosition.Page;
                double left = Align((int)shape.HorizontalAlignment, shape.Left, shape.Width,
                    onPage ? 0 : Left, onPage ? setup.PageWidth : Right);
                var (start, end) = shape.RelativeVerticalPosition switch
                {
                    RelativeVerticalPosition.Page => (0, setup.PageHeight),
                    RelativeVerticalPosition.Margin => (setup.TopMargin, setup.PageHeight - setup.BottomMargin),
                    _ => (firstTop, setup.PageHeight - setup.BottomMargin)
                };
                Place(shape, left, Align((int)shape.VerticalAlignment, shape.Top, shape.Height, start, end), target);
                Mark(shape, firstPage);
            }
        }

        /// <summary>Alignment 0 (none) places at the offset from the frame's start; 1, 2, 3 at its start, centre, end.</summary>
        private static double Align(int alignment, double offset, double size, double start, double end) => alignment switch
        {
            1 => start,
            2 => (start + end - size) / 2,
            3 => end - size,
            _ => start + offset
        };

        /// <summary>Splits text into words, runs of spaces, and single tabs, line breaks and page breaks.</summary>
        private static IEnumerable<string> Tokens(string text)
        {
            int i = 0;
            while (i < text.Length)
            {
                int start = i;
                char c = text[i];
                if (c is '\f' or '\v' or '\r' or '\n' or '\t')
                    i++;
                else if (c == ' ')
                    while (i < text.Length && text[i] == ' ') i++;
                else
                    while (i < text.Length && text[i] is not (' ' or '\f' or '\v' or '\r' or '\n' or '\t')) i++;
                yield return text[start..i];
            }
        }

        /// <summary>Places a line below the last one (on a new page when it does not fit) and returns its top.</summary>
        private double PlaceLine(List<Piece> line, double size, Paragraph paragraph)
        {
            double text = line.Where(p => p.Shape == null).Select(p => p.Size).DefaultIfEmpty(size).Max();
            double pictures = line.Where(p => p.Shape != null).Select(p => p.Shape.Height).DefaultIfEmpty(0).Max();
            double height = Math.Max(1.2 * text, pictures + 0.2 * text);
            if (pageUsed && y + height > setup.PageHeight - setup.BottomMargin)
                NewPage();
            double top = y, baseline = y + height - 0.2 * text;
            TextItem item = null;
            foreach (var piece in line)
            {
                Mark(piece.Source, Pages.Count);
                if (piece.Shape != null)
                {
                    Place(piece.Shape, piece.X, baseline - piece.Shape.Height, page);
                    item = null;
                }
                else if (piece.Text == "\t")
                    item = null;
                else if (item != null && item.Size == piece.Size)
                    item.Text += piece.Text;
                else if (!string.IsNullOrWhiteSpace(piece.Text))
                    page.Texts.Add(item = new TextItem { X = piece.X, Y = baseline, Size = piece.Size, Text = piece.Text });
            }
            Mark(paragraph, Pages.Count);
            y += height;
            pageUsed = true;
            return top;
        }

        /// <summary>
        /// Draws a shape in its box: a picture fills it; WordArt text is centred in it, turned by the
        /// shape's rotation, and sized to the box's width (no more than its height) when it fits the shape.
        /// </summary>
        private static void Place(Shape shape, double x, double y, PageContent target)
        {
            if (shape.ShapeType == ShapeType.TextPlainText)
            {
                var text = shape.TextPath.Text ?? "";
                if (string.IsNullOrWhiteSpace(text))
                    return;
                double perPoint = Math.Max(PageRenderer.WidthPerPoint(text), 0.01);
                double size = shape.TextPath.FitShape && shape.Width > 0
                    ? Math.Min(shape.Width / perPoint, shape.Height > 0 ? shape.Height : double.MaxValue)
                    : shape.TextPath.Size;
                // The text's middle lies half its width along and about a third of its size above the
                // baseline's start; turn that about the start and set the start so the middle is the box's.
                double along = perPoint * size / 2, up = -0.35 * size;
                double angle = shape.Rotation * Math.PI / 180, cos = Math.Cos(angle), sin = Math.Sin(angle);
                target.Texts.Add(new TextItem
                {
                    X = x + shape.Width / 2 - (along * cos - up * sin),
                    Y = y + shape.Height / 2 - (along * sin + up * cos),
                    Size = size,
                    Text = text,
                    Rotation = shape.Rotation,
                    Color = (uint)shape.FillColor.ToArgb()
                });
            }
            else if (shape.HasImage)
                target.Images.Add(new ImageItem { X = x, Y = y, Width = shape.Width, Height = shape.Height, Data = shape.ImageData.Bytes });
        }
    }
}
