// Part of the stand-in for the Aspose document engines: Word packages written with Open XML.
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace Aspose.Core
{
    internal static class DocxWriter
    {
        /// <summary>
        /// Writes the pages as a docx, docm, dotx or dotm package: a section per page with its size, a
        /// paragraph per line, each picture anchored at its place on the page.
        /// </summary>
        public static void Write(IList<PageContent> pages, Stream output, string format)
        {
            var type = format switch
            {
                "docx" => WordprocessingDocumentType.Document,
                "docm" => WordprocessingDocumentType.MacroEnabledDocument,
                "dotx" => WordprocessingDocumentType.Template,
                "dotm" => WordprocessingDocumentType.MacroEnabledTemplate,
                _ => throw new NotSupportedException($"Cannot write {format} as a Word package.")
            };
            // Built in memory, as the package wants a readable, seekable stream.
            using var buffer = new MemoryStream();
            using (var doc = WordprocessingDocument.Create(buffer, type))
            {
                var main = doc.AddMainDocumentPart();
                main.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(
                    new DocDefaults(
                        new RunPropertiesDefault(new RunPropertiesBaseStyle(
                            new RunFonts { Ascii = "Arial", HighAnsi = "Arial", ComplexScript = "Arial" },
                            new FontSize { Val = "24" })),
                        new ParagraphPropertiesDefault()),
                    new Style(new StyleName { Val = "Normal" }, new PrimaryStyle())
                    { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true });

                var body = new Body();
                uint pictures = 0;
                for (int n = 0; n < pages.Count; n++)
                {
                    var page = pages[n];
                    // Each line becomes one plain paragraph in the default Arial, with its size
                    // taken from the line's first run; the runs' colour, rotation and place on the
                    // page are dropped, whereas Aspose keeps text colour when it writes Word
                    // files.
                    var paragraphs = page.LineRuns().Select(line => new Paragraph(new Run(
                        new RunProperties(new FontSize { Val = Math.Max(2, (int)Math.Round(line[0].Size * 2)).ToString() }),
                        new Text(SheetIO.CleanXml(string.Join(" ", line.Select(t => t.Text)))) { Space = SpaceProcessingModeValues.Preserve }))).ToList();
                    if (paragraphs.Count == 0) paragraphs.Add(new Paragraph());
                    foreach (var image in page.Images)
                        if (TextFormats.Picture(image.Data) is { } pic)
                        {
                            var part = main.AddImagePart(pic.Ext == "png" ? ImagePartType.Png : ImagePartType.Jpeg);
                            using (var data = new MemoryStream(pic.Data)) part.FeedData(data);
                            paragraphs[0].Append(new Run(Anchor(main.GetIdOfPart(part), image, ++pictures)));
                        }
                    var section = Section(page);
                    if (n < pages.Count - 1) paragraphs[^1].PrependChild(new ParagraphProperties(section));
                    body.Append(paragraphs);
                    if (n == pages.Count - 1) body.Append(section);
                }
                if (pages.Count == 0) body.Append(new Paragraph(), Section(new PageContent()));
                main.Document = new Document(body);
            }
            buffer.Position = 0;
            buffer.CopyTo(output);
        }

        /// <summary>The page's section: its size in twips, one-inch margins, starting on a new page.</summary>
        static SectionProperties Section(PageContent page)
        {
            uint w = (uint)Math.Round(page.Width * 20), h = (uint)Math.Round(page.Height * 20);
            return new SectionProperties(
                new SectionType { Val = SectionMarkValues.NextPage },
                new PageSize { Width = w, Height = h, Orient = w > h ? PageOrientationValues.Landscape : PageOrientationValues.Portrait },
                new PageMargin { Top = 1440, Bottom = 1440, Left = 1440U, Right = 1440U, Header = 720U, Footer = 720U, Gutter = 0U });
        }

        /// <summary>A picture anchored to the page at its box (EMU = points * 12700), in front of the text.</summary>
        static Drawing Anchor(string relId, ImageItem image, uint id)
        {
            long Emu(double points) => (long)Math.Round(points * 12700);
            long cx = Math.Max(1, Emu(image.Width)), cy = Math.Max(1, Emu(image.Height));
            return new Drawing(new DW.Anchor(
                new DW.SimplePosition { X = 0L, Y = 0L },
                new DW.HorizontalPosition(new DW.PositionOffset(Emu(image.X).ToString())) { RelativeFrom = DW.HorizontalRelativePositionValues.Page },
                new DW.VerticalPosition(new DW.PositionOffset(Emu(image.Y).ToString())) { RelativeFrom = DW.VerticalRelativePositionValues.Page },
                new DW.Extent { Cx = cx, Cy = cy },
                new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new DW.WrapNone(),
                new DW.DocProperties { Id = id, Name = $"Picture {id}" },
                new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
                new A.Graphic(new A.GraphicData(new PIC.Picture(
                        new PIC.NonVisualPictureProperties(
                            new PIC.NonVisualDrawingProperties { Id = id, Name = $"image{id}" },
                            new PIC.NonVisualPictureDrawingProperties()),
                        new PIC.BlipFill(new A.Blip { Embed = relId }, new A.Stretch(new A.FillRectangle())),
                        new PIC.ShapeProperties(
                            new A.Transform2D(new A.Offset { X = 0L, Y = 0L }, new A.Extents { Cx = cx, Cy = cy }),
                            new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
            {
                DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U,
                SimplePos = false, RelativeHeight = id, BehindDoc = false, Locked = false, LayoutInCell = true, AllowOverlap = true
            });
        }
    }
}
