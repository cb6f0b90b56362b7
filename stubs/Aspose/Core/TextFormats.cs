// Part of the stand-in for the Aspose document engines: the formats written directly from pages
// (plain text, RTF, HTML, SVG, and the small zip packages EPUB, ODT and XPS).
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Aspose.Core
{
    internal static class TextFormats
    {
        /// <summary>Writes the pages as txt, rtf, html, svg, epub, odt or xps.</summary>
        public static void Write(IList<PageContent> pages, Stream output, string format)
        {
            switch (format)
            {
                case "txt": WriteText(output, string.Join("\r\n\r\n", pages.Select(p => string.Join("\r\n", p.Lines())))); break;
                case "rtf": WriteText(output, Rtf(pages)); break;
                case "html": WriteText(output, Html(pages)); break;
                case "svg": WriteText(output, Svg(pages)); break;
                case "epub": Epub(pages, output); break;
                case "odt": Odt(pages, output); break;
                case "xps": Xps(pages, output); break;
                default: throw new NotSupportedException($"Cannot write {format} as text.");
            }
        }

        /// <summary>
        /// The picture as PNG or JPEG with its extension and media type; other kinds are re-encoded as
        /// PNG, and a picture that cannot be read gives null.
        /// </summary>
        internal static (byte[] Data, string Ext, string Mime)? Picture(byte[] data)
        {
            if (PdfIO.IsPng(data))
                return (data, "png", "image/png");
            if (PdfIO.IsJpeg(data))
                return (data, "jpeg", "image/jpeg");
            try { return data.Length == 0 ? null : (PageRenderer.Encode(data, "png"), "png", "image/png"); }
            catch (Exception) { return null; }
        }

        /// <summary>Escaped for XML and HTML text and attribute values.</summary>
        static string Esc(string text) => SheetIO.CleanXml(text).Replace("&", "&amp;").Replace("<", "&lt;")
            .Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");

        /// <summary>A number as XML, CSS and RTF want it: invariant, at most two decimals.</summary>
        static string N(double v) => Math.Round(v, 2).ToString(CultureInfo.InvariantCulture);

        static string Hex(uint argb) => "#" + (argb & 0xFFFFFF).ToString("x6");

        static double Alpha(uint argb) => (argb >> 24) / 255.0;

        static void WriteText(Stream output, string text)
        {
            var bytes = new UTF8Encoding(false).GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
        }

        /// <summary>The page's lines (text) and pictures (image) from top to bottom.</summary>
        static IEnumerable<(string Text, List<TextItem> Runs, ImageItem Image)> Blocks(PageContent page) =>
            page.LineRuns().Select(r => (Y: r[0].Y - r[0].Size, B: (string.Join(" ", r.Select(t => t.Text)), r, (ImageItem)null)))
                .Concat(page.Images.Select(i => (Y: i.Y, B: ((string)null, (List<TextItem>)null, i))))
                .OrderBy(x => x.Y).Select(x => x.B);

        // ---- RTF ----

        static string Rtf(IList<PageContent> pages)
        {
            var first = pages.FirstOrDefault() ?? new PageContent();
            var sb = new StringBuilder(@"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0\fswiss Arial;}}")
                .Append($@"\paperw{(int)(first.Width * 20)}\paperh{(int)(first.Height * 20)}\margl1440\margr1440\margt1440\margb1440")
                .AppendLine();
            for (int i = 0; i < pages.Count; i++)
            {
                if (i > 0) sb.AppendLine(@"\page");
                foreach (var (text, runs, image) in Blocks(pages[i]))
                {
                    if (text != null)
                        sb.Append($@"\pard\plain\f0\fs{Math.Max(2, (int)Math.Round(runs[0].Size * 2))} ").Append(RtfEscape(text)).AppendLine(@"\par");
                    else if (Picture(image.Data) is { } pic)
                    {
                        sb.Append(@"\pard\plain{\pict").Append(pic.Ext == "png" ? @"\pngblip" : @"\jpegblip")
                          .Append($@"\picw{(int)Math.Round(image.Width / 0.75)}\pich{(int)Math.Round(image.Height / 0.75)}")
                          .Append($@"\picwgoal{(int)Math.Round(image.Width * 20)}\pichgoal{(int)Math.Round(image.Height * 20)}").AppendLine();
                        for (int at = 0; at < pic.Data.Length; at += 64)
                            sb.AppendLine(Convert.ToHexString(pic.Data, at, Math.Min(64, pic.Data.Length - at)).ToLowerInvariant());
                        sb.AppendLine(@"}\par");
                    }
                }
            }
            return sb.Append('}').ToString();
        }

        /// <summary>Escapes RTF's specials; characters past ASCII become \uN? (N a signed 16-bit number).</summary>
        static string RtfEscape(string text)
        {
            var sb = new StringBuilder();
            foreach (var c in SheetIO.CleanXml(text))
            {
                if (c == '\\' || c == '{' || c == '}') sb.Append('\\').Append(c);
                else if (c < 128) sb.Append(c);
                else sb.Append(@"\u").Append((short)c).Append('?');
            }
            return sb.ToString();
        }

        // ---- HTML and SVG ----

        static string Html(IList<PageContent> pages)
        {
            // All text is set in Arial, Helvetica or sans-serif and placed absolutely, whatever
            // font the source used; Aspose's HTML output keeps the source fonts instead.
            var sb = new StringBuilder("<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<title>Document</title>\n<style>\n")
                .Append("body{margin:0;padding:10px;background:#e0e0e0}\n")
                .Append(".page{position:relative;overflow:hidden;background:#fff;margin:0 auto 10px auto}\n")
                .Append(".page span{position:absolute;white-space:pre;line-height:1;font-family:Arial,Helvetica,sans-serif}\n")
                .Append(".page img{position:absolute}\n</style>\n</head>\n<body>\n");
            foreach (var page in pages)
            {
                sb.Append($"<div class=\"page\" style=\"width:{N(page.Width)}pt;height:{N(page.Height)}pt\">\n");
                foreach (var t in page.Texts.Where(t => !string.IsNullOrEmpty(t.Text)))
                {
                    sb.Append($"<span style=\"left:{N(t.X)}pt;top:{N(t.Y - t.Size)}pt;font-size:{N(t.Size)}pt;color:{Hex(t.Color)}");
                    if (Alpha(t.Color) < 1) sb.Append($";opacity:{N(Alpha(t.Color))}");
                    if (t.Rotation != 0) sb.Append($";transform:rotate({N(t.Rotation)}deg);transform-origin:0 {N(t.Size)}pt");
                    sb.Append("\">").Append(Esc(t.Text)).Append("</span>\n");
                }
                foreach (var i in page.Images)
                    if (Picture(i.Data) is { } pic)
                        sb.Append($"<img style=\"left:{N(i.X)}pt;top:{N(i.Y)}pt;width:{N(i.Width)}pt;height:{N(i.Height)}pt\" alt=\"\" src=\"data:{pic.Mime};base64,{Convert.ToBase64String(pic.Data)}\">\n");
                sb.Append("</div>\n");
            }
            return sb.Append("</body>\n</html>\n").ToString();
        }

        static string Svg(IList<PageContent> pages)
        {
            double width = pages.Count == 0 ? 0 : pages.Max(p => p.Width), height = pages.Sum(p => p.Height), top = 0;
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n")
                .Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" version=\"1.1\" ")
                .Append($"width=\"{N(width)}pt\" height=\"{N(height)}pt\" viewBox=\"0 0 {N(width)} {N(height)}\">\n");
            foreach (var page in pages)
            {
                sb.Append($"<g transform=\"translate(0,{N(top)})\">\n<rect x=\"0\" y=\"0\" width=\"{N(page.Width)}\" height=\"{N(page.Height)}\" fill=\"#ffffff\"/>\n");
                foreach (var i in page.Images)
                    if (Picture(i.Data) is { } pic)
                    {
                        var uri = $"data:{pic.Mime};base64,{Convert.ToBase64String(pic.Data)}";
                        sb.Append($"<image x=\"{N(i.X)}\" y=\"{N(i.Y)}\" width=\"{N(i.Width)}\" height=\"{N(i.Height)}\" preserveAspectRatio=\"none\" href=\"{uri}\" xlink:href=\"{uri}\"/>\n");
                    }
                foreach (var t in page.Texts.Where(t => !string.IsNullOrEmpty(t.Text)))
                {
                    sb.Append($"<text x=\"{N(t.X)}\" y=\"{N(t.Y)}\" font-family=\"Arial, Helvetica, sans-serif\" font-size=\"{N(t.Size)}\" fill=\"{Hex(t.Color)}\"");
                    if (Alpha(t.Color) < 1) sb.Append($" fill-opacity=\"{N(Alpha(t.Color))}\"");
                    if (t.Rotation != 0) sb.Append($" transform=\"rotate({N(t.Rotation)} {N(t.X)} {N(t.Y)})\"");
                    sb.Append(" xml:space=\"preserve\">").Append(Esc(t.Text)).Append("</text>\n");
                }
                sb.Append("</g>\n");
                top += page.Height;
            }
            return sb.Append("</svg>\n").ToString();
        }

        // ---- zip packages ----

        static void Entry(ZipArchive zip, string name, string text, bool store = false) =>
            Entry(zip, name, new UTF8Encoding(false).GetBytes(text), store);

        static void Entry(ZipArchive zip, string name, byte[] data, bool store = false)
        {
            using var s = zip.CreateEntry(name, store ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open();
            s.Write(data, 0, data.Length);
        }

        const string XmlHead = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n";

        static void Epub(IList<PageContent> pages, Stream output)
        {
            using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
            Entry(zip, "mimetype", "application/epub+zip", store: true);
            Entry(zip, "META-INF/container.xml", XmlHead +
                "<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\">\n<rootfiles>\n" +
                "<rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/>\n</rootfiles>\n</container>\n");
            var manifest = new StringBuilder("<item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/>\n");
            var spine = new StringBuilder();
            var toc = new StringBuilder();
            int pictures = 0;
            for (int n = 1; n <= pages.Count; n++)
            {
                var body = new StringBuilder();
                foreach (var (text, _, image) in Blocks(pages[n - 1]))
                {
                    if (text != null) body.Append("<p>").Append(Esc(text)).Append("</p>\n");
                    else if (Picture(image.Data) is { } pic)
                    {
                        var name = $"images/image{++pictures}.{pic.Ext}";
                        Entry(zip, "OEBPS/" + name, pic.Data);
                        manifest.Append($"<item id=\"img{pictures}\" href=\"{name}\" media-type=\"{pic.Mime}\"/>\n");
                        body.Append($"<p><img src=\"{name}\" alt=\"\" style=\"width:{N(image.Width)}pt;height:{N(image.Height)}pt\"/></p>\n");
                    }
                }
                Entry(zip, $"OEBPS/page{n}.xhtml", XmlHead + "<!DOCTYPE html>\n<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\">\n" +
                    $"<head><title>Page {n}</title></head>\n<body>\n{body}</body>\n</html>\n");
                manifest.Append($"<item id=\"page{n}\" href=\"page{n}.xhtml\" media-type=\"application/xhtml+xml\"/>\n");
                spine.Append($"<itemref idref=\"page{n}\"/>\n");
                toc.Append($"<li><a href=\"page{n}.xhtml\">Page {n}</a></li>\n");
            }
            Entry(zip, "OEBPS/nav.xhtml", XmlHead + "<!DOCTYPE html>\n<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\">\n" +
                $"<head><title>Contents</title></head>\n<body>\n<nav epub:type=\"toc\" id=\"toc\">\n<h1>Contents</h1>\n<ol>\n{toc}</ol>\n</nav>\n</body>\n</html>\n");
            Entry(zip, "OEBPS/content.opf", XmlHead +
                "<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\" unique-identifier=\"uid\">\n" +
                "<metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n" +
                $"<dc:identifier id=\"uid\">urn:uuid:{Guid.NewGuid()}</dc:identifier>\n<dc:title>Document</dc:title>\n<dc:language>en</dc:language>\n" +
                $"<meta property=\"dcterms:modified\">{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}</meta>\n</metadata>\n" +
                $"<manifest>\n{manifest}</manifest>\n<spine>\n{spine}</spine>\n</package>\n");
        }

        static void Odt(IList<PageContent> pages, Stream output)
        {
            using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
            Entry(zip, "mimetype", "application/vnd.oasis.opendocument.text", store: true);
            var files = new StringBuilder();
            var text = new StringBuilder();
            int pictures = 0;
            for (int n = 0; n < pages.Count; n++)
            {
                // The first paragraph of each page after the first starts a new page.
                bool started = false;
                string Style() { var s = n > 0 && !started ? " text:style-name=\"PageBreak\"" : ""; started = true; return s; }
                foreach (var (line, _, image) in Blocks(pages[n]))
                {
                    if (line != null)
                        text.Append($"<text:p{Style()}>").Append(Regex.Replace(Esc(line), "  +", m => $" <text:s text:c=\"{m.Length - 1}\"/>")).Append("</text:p>\n");
                    else if (Picture(image.Data) is { } pic)
                    {
                        var name = $"Pictures/image{++pictures}.{pic.Ext}";
                        Entry(zip, name, pic.Data);
                        files.Append($"<manifest:file-entry manifest:full-path=\"{name}\" manifest:media-type=\"{pic.Mime}\"/>\n");
                        text.Append($"<text:p{Style()}><draw:frame draw:name=\"Picture {pictures}\" text:anchor-type=\"as-char\" svg:width=\"{N(image.Width)}pt\" svg:height=\"{N(image.Height)}pt\">")
                            .Append($"<draw:image xlink:href=\"{name}\" xlink:type=\"simple\" xlink:show=\"embed\" xlink:actuate=\"onLoad\"/></draw:frame></text:p>\n");
                    }
                }
                if (!started) text.Append($"<text:p{Style()}/>\n");
            }
            const string ns = "xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:style=\"urn:oasis:names:tc:opendocument:xmlns:style:1.0\" " +
                "xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" xmlns:draw=\"urn:oasis:names:tc:opendocument:xmlns:drawing:1.0\" " +
                "xmlns:fo=\"urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0\" xmlns:svg=\"urn:oasis:names:tc:opendocument:xmlns:svg-compatible:1.0\" " +
                "xmlns:xlink=\"http://www.w3.org/1999/xlink\" office:version=\"1.2\"";
            var first = pages.FirstOrDefault() ?? new PageContent();
            Entry(zip, "styles.xml", XmlHead + $"<office:document-styles {ns}>\n<office:automatic-styles>\n" +
                $"<style:page-layout style:name=\"Layout\"><style:page-layout-properties fo:page-width=\"{N(first.Width)}pt\" fo:page-height=\"{N(first.Height)}pt\" " +
                "fo:margin-top=\"72pt\" fo:margin-bottom=\"72pt\" fo:margin-left=\"72pt\" fo:margin-right=\"72pt\"/></style:page-layout>\n</office:automatic-styles>\n" +
                "<office:master-styles><style:master-page style:name=\"Standard\" style:page-layout-name=\"Layout\"/></office:master-styles>\n</office:document-styles>\n");
            Entry(zip, "content.xml", XmlHead + $"<office:document-content {ns}>\n<office:automatic-styles>\n" +
                "<style:style style:name=\"PageBreak\" style:family=\"paragraph\"><style:paragraph-properties fo:break-before=\"page\"/></style:style>\n" +
                $"</office:automatic-styles>\n<office:body>\n<office:text>\n{text}</office:text>\n</office:body>\n</office:document-content>\n");
            Entry(zip, "META-INF/manifest.xml", XmlHead + "<manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\" manifest:version=\"1.2\">\n" +
                "<manifest:file-entry manifest:full-path=\"/\" manifest:version=\"1.2\" manifest:media-type=\"application/vnd.oasis.opendocument.text\"/>\n" +
                "<manifest:file-entry manifest:full-path=\"content.xml\" manifest:media-type=\"text/xml\"/>\n" +
                $"<manifest:file-entry manifest:full-path=\"styles.xml\" manifest:media-type=\"text/xml\"/>\n{files}</manifest:manifest>\n");
        }

        // ---- XPS ----

        const string XpsNs = "http://schemas.microsoft.com/xps/2005/06";
        const string RelsNs = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>An XPS package holding each page as one picture (rendered at 96 dpi) that fills it.</summary>
        static void Xps(IList<PageContent> pages, Stream output)
        {
            using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
            Entry(zip, "[Content_Types].xml", XmlHead + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">\n" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>\n" +
                "<Default Extension=\"fdseq\" ContentType=\"application/vnd.ms-package.xps-fixeddocumentsequence+xml\"/>\n" +
                "<Default Extension=\"fdoc\" ContentType=\"application/vnd.ms-package.xps-fixeddocument+xml\"/>\n" +
                "<Default Extension=\"fpage\" ContentType=\"application/vnd.ms-package.xps-fixedpage+xml\"/>\n" +
                "<Default Extension=\"png\" ContentType=\"image/png\"/>\n</Types>\n");
            Entry(zip, "_rels/.rels", XmlHead + $"<Relationships xmlns=\"{RelsNs}\">\n" +
                $"<Relationship Id=\"R0\" Type=\"{XpsNs}/fixedrepresentation\" Target=\"/FixedDocumentSequence.fdseq\"/>\n</Relationships>\n");
            Entry(zip, "FixedDocumentSequence.fdseq", XmlHead + $"<FixedDocumentSequence xmlns=\"{XpsNs}\">\n" +
                "<DocumentReference Source=\"/Documents/1/FixedDocument.fdoc\"/>\n</FixedDocumentSequence>\n");
            var refs = new StringBuilder();
            for (int n = 1; n <= pages.Count; n++)
            {
                var page = pages[n - 1];
                using var png = new MemoryStream();
                // Each page is rasterised at 96 dpi into a single PNG that fills the page, so the
                // XPS holds no text or vector shapes in this stub, unlike Aspose, which writes
                // page text as XPS glyph runs.
                PageRenderer.Render(page, 96, "png", png);
                var image = png.ToArray();
                // The PNG's pixel size from its IHDR chunk.
                int pw = image[16] << 24 | image[17] << 16 | image[18] << 8 | image[19];
                int ph = image[20] << 24 | image[21] << 16 | image[22] << 8 | image[23];
                string w = N(page.Width / 0.75), h = N(page.Height / 0.75), src = $"/Resources/Images/{n}.png";
                Entry(zip, src.TrimStart('/'), image);
                Entry(zip, $"Documents/1/Pages/{n}.fpage", XmlHead + $"<FixedPage xmlns=\"{XpsNs}\" Width=\"{w}\" Height=\"{h}\" xml:lang=\"und\">\n" +
                    $"<Path Data=\"M 0,0 L {w},0 {w},{h} 0,{h} Z\"><Path.Fill><ImageBrush ImageSource=\"{src}\" Viewbox=\"0,0,{pw},{ph}\" ViewboxUnits=\"Absolute\" " +
                    $"Viewport=\"0,0,{w},{h}\" ViewportUnits=\"Absolute\"/></Path.Fill></Path>\n</FixedPage>\n");
                Entry(zip, $"Documents/1/Pages/_rels/{n}.fpage.rels", XmlHead + $"<Relationships xmlns=\"{RelsNs}\">\n" +
                    $"<Relationship Id=\"R1\" Type=\"{XpsNs}/required-resource\" Target=\"{src}\"/>\n</Relationships>\n");
                refs.Append($"<PageContent Source=\"/Documents/1/Pages/{n}.fpage\" Width=\"{w}\" Height=\"{h}\"/>\n");
            }
            Entry(zip, "Documents/1/FixedDocument.fdoc", XmlHead + $"<FixedDocument xmlns=\"{XpsNs}\">\n{refs}</FixedDocument>\n");
        }
    }
}
