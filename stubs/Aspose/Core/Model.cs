// Part of the stand-in for the Aspose document engines (Words, Pdf, Page.XPS, Cells, Slides, OCR),
// which cannot be had here. Every engine of the stand-in reads into and writes from this one plain
// model: pages of positioned text runs and images.
namespace Aspose.Core
{
    /// <summary>A run of text; positions are in points (1/72 inch) from the page's top-left corner.</summary>
    internal sealed class TextItem
    {
        /// <summary>Left edge of the run.</summary>
        public double X;

        /// <summary>Baseline of the run.</summary>
        public double Y;

        /// <summary>Em size in points.</summary>
        public double Size = 12;

        public string Text = "";

        /// <summary>Clockwise rotation in degrees about the run's origin.</summary>
        public double Rotation;

        /// <summary>ARGB colour.</summary>
        public uint Color = 0xFF000000;
    }

    /// <summary>A picture placed on a page; the box is in points from the page's top-left corner.</summary>
    internal sealed class ImageItem
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;

        /// <summary>The encoded picture, PNG or JPEG.</summary>
        public byte[] Data = Array.Empty<byte>();
    }

    /// <summary>One page: its size in points and what stands on it.</summary>
    internal sealed class PageContent
    {
        public double Width = 612;
        public double Height = 792;
        public List<TextItem> Texts = new();
        public List<ImageItem> Images = new();

        /// <summary>
        /// The page's text as lines: runs whose baselines lie within a third of their size of each
        /// other form one line, read top to bottom and left to right, joined by single spaces.
        /// </summary>
        public List<string> Lines() => LineRuns().Select(line => string.Join(" ", line.Select(t => t.Text))).ToList();

        /// <summary>The runs of each line, in reading order (see <see cref="Lines"/>).</summary>
        public List<List<TextItem>> LineRuns()
        {
            var lines = new List<List<TextItem>>();
            foreach (var run in Texts.Where(t => !string.IsNullOrWhiteSpace(t.Text)).OrderBy(t => t.Y).ThenBy(t => t.X))
            {
                var last = lines.LastOrDefault();
                if (last != null && Math.Abs(last[0].Y - run.Y) <= Math.Max(1, last[0].Size / 3))
                    last.Add(run);
                else
                    lines.Add(new List<TextItem> { run });
            }
            foreach (var line in lines)
                line.Sort((a, b) => a.X.CompareTo(b.X));
            return lines;
        }

        /// <summary>The page's lines joined by line feeds.</summary>
        public string Text => string.Join("\n", Lines());
    }
}
