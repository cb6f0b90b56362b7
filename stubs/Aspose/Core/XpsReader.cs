// Part of the stand-in for the Aspose document engines: reads XPS and OpenXPS packages.
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace Aspose.Core
{
    internal static class XpsReader
    {
        /// <summary>The pages of an XPS or OpenXPS package, in the order of its fixed document sequence.</summary>
        public static List<PageContent> Read(Stream input)
        {
            using var zip = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
            // Part names are matched URL-decoded and without regard to case, as packages allow.
            var parts = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in zip.Entries)
                parts.TryAdd(Resolve("/", entry.FullName), entry);

            var sequence = FindSequence(parts);
            var pages = new List<PageContent>();
            foreach (var docRef in Named(Load(parts, sequence), "DocumentReference"))
            {
                var document = Resolve(sequence, Attr(docRef, "Source"));
                foreach (var pageRef in Named(Load(parts, document), "PageContent"))
                {
                    var pagePart = Resolve(document, Attr(pageRef, "Source"));
                    pages.Add(ReadPage(parts, pagePart, Load(parts, pagePart).Root));
                }
            }
            return pages;
        }

        /// <summary>The fixed document sequence that the package relationships name, else any *.fdseq part.</summary>
        private static string FindSequence(Dictionary<string, ZipArchiveEntry> parts)
        {
            if (parts.ContainsKey("/_rels/.rels"))
            {
                var target = Named(Load(parts, "/_rels/.rels"), "Relationship")
                    .Where(r => Attr(r, "Type")?.EndsWith("/fixedrepresentation", StringComparison.OrdinalIgnoreCase) == true)
                    .Select(r => Resolve("/", Attr(r, "Target")))
                    .FirstOrDefault(parts.ContainsKey);
                if (target != null)
                    return target;
            }
            return parts.Keys.FirstOrDefault(k => k.EndsWith(".fdseq", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("The package holds no fixed document sequence.");
        }

        private static PageContent ReadPage(Dictionary<string, ZipArchiveEntry> parts, string pagePart, XElement root)
        {
            var page = new PageContent { Width = Number(Attr(root, "Width"), 816) * 0.75, Height = Number(Attr(root, "Height"), 1056) * 0.75 };
            // XPS units are 1/96 inch: the page's own matrix scales them to points.
            Walk(parts, pagePart, root, new Matrix(0.75, 0, 0, 0.75, 0, 0), page);
            return page;
        }

        /// <summary>Visits the canvases, glyph runs and paths under <paramref name="parent"/>, whose transform is <paramref name="m"/>.</summary>
        private static void Walk(Dictionary<string, ZipArchiveEntry> parts, string pagePart, XElement parent, Matrix m, PageContent page)
        {
            foreach (var el in parent.Elements())
            {
                switch (el.Name.LocalName)
                {
                    case "Canvas":
                        Walk(parts, pagePart, el, RenderTransform(el) * m, page);
                        break;
                    case "Glyphs":
                        var text = Attr(el, "UnicodeString") ?? "";
                        if (text.StartsWith("{}"))
                            text = text[2..];
                        if (text.Length == 0)
                            break;
                        var g = RenderTransform(el) * m;
                        var (x, y) = g.Apply(Number(Attr(el, "OriginX"), 0), Number(Attr(el, "OriginY"), 0));
                        page.Texts.Add(new TextItem
                        {
                            Text = text,
                            X = x,
                            Y = y,
                            Size = Number(Attr(el, "FontRenderingEmSize"), 16) * g.VerticalScale,
                            Rotation = g.Angle,
                            Color = Colour(Attr(el, "Fill") ?? Child(el, "Fill")?.Descendants().Select(c => Attr(c, "Color")).FirstOrDefault(c => c != null)),
                        });
                        break;
                    case "Path":
                        var brush = Attr(el, "Fill") == null ? Child(el, "Fill")?.Elements().FirstOrDefault() : null;
                        if (brush?.Name.LocalName != "ImageBrush" || Attr(brush, "ImageSource") is not string source)
                            break;
                        if (source.StartsWith("{ColorConvertedBitmap"))
                            source = source.Split(' ', StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) ?? "";
                        if (!parts.TryGetValue(Resolve(pagePart, source), out var entry))
                            break;
                        // TIFF and other kinds are turned into PNG; a picture that cannot be read is left out.
                        byte[] data;
                        using (var stream = entry.Open())
                            data = TextFormats.Picture(ContentLoader.Bytes(stream))?.Data;
                        if (data == null)
                            break;
                        var v = Numbers(Attr(brush, "Viewport"));
                        if (v.Length < 4)
                            break;
                        var p = RenderTransform(brush, "Transform") * RenderTransform(el) * m;
                        var corners = new[] { p.Apply(v[0], v[1]), p.Apply(v[0] + v[2], v[1]), p.Apply(v[0], v[1] + v[3]), p.Apply(v[0] + v[2], v[1] + v[3]) };
                        double left = corners.Min(c => c.X), top = corners.Min(c => c.Y);
                        page.Images.Add(new ImageItem
                        {
                            X = left,
                            Y = top,
                            Width = corners.Max(c => c.X) - left,
                            Height = corners.Max(c => c.Y) - top,
                            Data = data,
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// An element's transform: the attribute (<c>m11,m12,m21,m22,dx,dy</c>) or the child
        /// <c>Element.RenderTransform</c> holding a <c>MatrixTransform</c>; identity when there is none.
        /// </summary>
        private static Matrix RenderTransform(XElement el, string property = "RenderTransform")
        {
            var values = Numbers(Attr(el, property) ?? Child(el, property)?.Elements().Select(t => Attr(t, "Matrix")).FirstOrDefault());
            return values.Length == 6 ? new Matrix(values[0], values[1], values[2], values[3], values[4], values[5]) : Matrix.Identity;
        }

        /// <summary>An ARGB colour from <c>#AARRGGBB</c> or <c>#RRGGBB</c>; black for anything else.</summary>
        private static uint Colour(string value)
        {
            if (value == null || !value.StartsWith('#') || !uint.TryParse(value[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
                return 0xFF000000;
            return value.Length == 7 ? 0xFF000000 | argb : argb;
        }

        /// <summary>A part's absolute name from a URI relative to <paramref name="basePart"/>, URL-decoded, without fragment.</summary>
        private static string Resolve(string basePart, string uri)
        {
            uri = Uri.UnescapeDataString((uri ?? "").Split('#')[0].Replace('\\', '/'));
            var path = uri.StartsWith('/') ? uri : basePart[..(basePart.LastIndexOf('/') + 1)] + uri;
            var segments = new List<string>();
            foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (segment == "..")
                {
                    if (segments.Count > 0)
                        segments.RemoveAt(segments.Count - 1);
                }
                else if (segment != ".")
                    segments.Add(segment);
            }
            return "/" + string.Join("/", segments);
        }

        private static XDocument Load(Dictionary<string, ZipArchiveEntry> parts, string part)
        {
            if (!parts.TryGetValue(part, out var entry))
                throw new InvalidDataException($"The package has no part {part}.");
            using var stream = entry.Open();
            return XDocument.Load(stream);
        }

        private static IEnumerable<XElement> Named(XDocument doc, string localName) =>
            doc.Descendants().Where(e => e.Name.LocalName == localName);

        private static string Attr(XElement el, string name) => el.Attribute(name)?.Value;

        /// <summary>The property element <c>Owner.property</c> under <paramref name="el"/>, in any namespace.</summary>
        private static XElement Child(XElement el, string property) =>
            el.Elements().FirstOrDefault(c => c.Name.LocalName == el.Name.LocalName + "." + property);

        private static double Number(string value, double fallback) =>
            double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : fallback;

        private static double[] Numbers(string value) => (value ?? "")
            .Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => Number(s, 0)).ToArray();

        /// <summary>An affine transform in XPS's row-vector form: (x, y) becomes (x*M11 + y*M21 + Dx, x*M12 + y*M22 + Dy).</summary>
        private readonly record struct Matrix(double M11, double M12, double M21, double M22, double Dx, double Dy)
        {
            public static readonly Matrix Identity = new(1, 0, 0, 1, 0, 0);

            /// <summary><paramref name="a"/> applied first, then <paramref name="b"/>.</summary>
            public static Matrix operator *(Matrix a, Matrix b) => new(
                a.M11 * b.M11 + a.M12 * b.M21, a.M11 * b.M12 + a.M12 * b.M22,
                a.M21 * b.M11 + a.M22 * b.M21, a.M21 * b.M12 + a.M22 * b.M22,
                a.Dx * b.M11 + a.Dy * b.M21 + b.Dx, a.Dx * b.M12 + a.Dy * b.M22 + b.Dy);

            public (double X, double Y) Apply(double x, double y) => (x * M11 + y * M21 + Dx, x * M12 + y * M22 + Dy);

            /// <summary>How much a vertical length (the em size) grows.</summary>
            public double VerticalScale => Math.Sqrt(M21 * M21 + M22 * M22);

            /// <summary>Clockwise turn of the x axis in degrees (y points down).</summary>
            public double Angle => Math.Round(Math.Atan2(M12, M11) * 180 / Math.PI, 6);
        }
    }
}
