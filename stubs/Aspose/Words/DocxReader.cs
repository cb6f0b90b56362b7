// Part of the stand-in for Aspose.Words, which cannot be had here: reads Word packages (docx, docm,
// dotx, dotm) with Open XML into the node tree: sections with their page size and margins,
// paragraphs, runs of text with their size, breaks, and pictures inline or anchored.
using System.Globalization;
using System.Text;
using Aspose.Words.Drawing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Aspose.Words
{
    internal static class DocxReader
    {
        public static void Read(Document doc, Stream input)
        {
            using var package = WordprocessingDocument.Open(input, false);
            var main = package.MainDocumentPart ?? throw new InvalidDataException("The package holds no Word document.");
            var body = main.Document?.Body ?? throw new InvalidDataException("The Word document has no body.");
            double size = HalfPoints(main.StyleDefinitionsPart?.Styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle?.FontSize?.Val) ?? 12;

            Section section = null;
            // Only the main body's paragraphs are read here; headers, footers and footnotes are
            // skipped, unlike Aspose.Words, which loads them into the document as well.
            foreach (var element in body.Elements())
            {
                if (element is W.SectionProperties last)
                {
                    // The body's own section properties belong to the paragraphs since the last break.
                    if (section != null)
                        ApplySection(section, last);
                    section = null;
                    continue;
                }
                // Paragraphs in tables and content controls are read in their order, one after another.
                var paragraphs = element is W.Paragraph p ? new[] { p } : element.Descendants<W.Paragraph>();
                foreach (var paragraph in paragraphs)
                {
                    section ??= doc.AddSection();
                    section.Body.AppendChild(ReadParagraph(doc, main, paragraph, size));
                    // A paragraph holding section properties ends its section.
                    if (paragraph.ParagraphProperties?.SectionProperties is { } properties)
                    {
                        ApplySection(section, properties);
                        section = null;
                    }
                }
            }
        }

        private static void ApplySection(Section section, W.SectionProperties properties)
        {
            var setup = section.PageSetup;
            if (properties.GetFirstChild<W.PageSize>() is { } size)
            {
                if (size.Width?.Value is uint width) setup.PageWidth = width / 20.0;
                if (size.Height?.Value is uint height) setup.PageHeight = height / 20.0;
            }
            if (properties.GetFirstChild<W.PageMargin>() is { } margin)
            {
                if (margin.Top?.Value is int top) setup.TopMargin = Math.Abs(top) / 20.0;
                if (margin.Bottom?.Value is int bottom) setup.BottomMargin = Math.Abs(bottom) / 20.0;
                if (margin.Left?.Value is uint left) setup.LeftMargin = left / 20.0;
                if (margin.Right?.Value is uint right) setup.RightMargin = right / 20.0;
            }
        }

        private static Paragraph ReadParagraph(Document doc, MainDocumentPart main, W.Paragraph source, double defaultSize)
        {
            var paragraph = new Paragraph(doc);
            double markSize = HalfPoints(source.ParagraphProperties?.ParagraphMarkRunProperties?.GetFirstChild<W.FontSize>()?.Val) ?? defaultSize;
            ReadInline(doc, main, source, paragraph, defaultSize);
            if (paragraph.Children.Count == 0)
                paragraph.AppendChild(new Run(doc, "") { Size = markSize });
            return paragraph;
        }

        /// <summary>Reads the runs under an element: in hyperlinks, fields, insertions and the like too.</summary>
        private static void ReadInline(Document doc, MainDocumentPart main, OpenXmlElement element, Paragraph paragraph, double defaultSize)
        {
            foreach (var child in element.ChildElements)
            {
                switch (child)
                {
                    case W.Run run:
                        ReadRun(doc, main, run, paragraph, defaultSize);
                        break;
                    // Deleted and moved-away runs are dropped, unlike Aspose.Words, which keeps
                    // them in the tree as tracked revisions.
                    case W.ParagraphProperties or W.DeletedRun or W.MoveFromRun:
                        break;
                    default:
                        ReadInline(doc, main, child, paragraph, defaultSize);
                        break;
                }
            }
        }

        private static void ReadRun(Document doc, MainDocumentPart main, W.Run run, Paragraph paragraph, double defaultSize)
        {
            // A run's size comes only from its direct formatting or the document defaults, with
            // paragraph and character styles ignored, unlike Aspose.Words, which resolves sizes
            // through the style hierarchy.
            double size = HalfPoints(run.RunProperties?.FontSize?.Val) ?? defaultSize;
            var text = new StringBuilder();

            void Flush()
            {
                if (text.Length > 0)
                    paragraph.AppendChild(new Run(doc, text.ToString()) { Size = size });
                text.Clear();
            }

            void Visit(OpenXmlElement element)
            {
                foreach (var child in element.ChildElements)
                {
                    switch (child)
                    {
                        case W.Text t: text.Append(t.Text); break;
                        case W.TabChar: text.Append('\t'); break;
                        case W.Break br: text.Append(br.Type?.Value == W.BreakValues.Page ? '\f' : '\v'); break;
                        case W.CarriageReturn: text.Append('\v'); break;
                        case W.NoBreakHyphen: text.Append('-'); break;
                        case W.Drawing drawing:
                            if (ReadDrawing(doc, main, drawing) is { } shape)
                            {
                                Flush();
                                paragraph.AppendChild(shape);
                            }
                            break;
                        // Of alternative markup the first choice is read.
                        case AlternateContent alternatives:
                            if (alternatives.ChildElements.FirstOrDefault() is { } choice)
                                Visit(choice);
                            break;
                    }
                }
            }

            Visit(run);
            Flush();
        }

        /// <summary>A picture shape from a drawing, or null when it holds no picture that can be read.</summary>
        private static Shape ReadDrawing(Document doc, MainDocumentPart main, W.Drawing drawing)
        {
            var id = drawing.Descendants<A.Blip>().FirstOrDefault()?.Embed?.Value;
            if (id == null)
                return null;
            var shape = new Shape(doc, ShapeType.Image);
            try
            {
                using var part = ((ImagePart)main.GetPartById(id)).GetStream();
                shape.ImageData.SetImage(part);
            }
            catch (Exception)
            {
                return null;
            }

            if (drawing.Inline is { } inline)
            {
                (shape.Width, shape.Height) = (Emu(inline.Extent?.Cx?.Value), Emu(inline.Extent?.Cy?.Value));
                shape.WrapType = WrapType.Inline;
            }
            else if (drawing.Anchor is { } anchor)
            {
                var extent = anchor.GetFirstChild<DW.Extent>();
                (shape.Width, shape.Height) = (Emu(extent?.Cx?.Value), Emu(extent?.Cy?.Value));
                shape.WrapType = anchor.GetFirstChild<DW.WrapNone>() != null ? WrapType.None : WrapType.Square;
                shape.BehindText = anchor.BehindDoc?.Value ?? false;
                if (anchor.SimplePos?.Value == true && anchor.SimplePosition is { } simple)
                {
                    shape.RelativeHorizontalPosition = RelativeHorizontalPosition.Page;
                    shape.RelativeVerticalPosition = RelativeVerticalPosition.Page;
                    (shape.Left, shape.Top) = (Emu(simple.X?.Value), Emu(simple.Y?.Value));
                    return shape;
                }
                if (anchor.GetFirstChild<DW.HorizontalPosition>() is { } h)
                {
                    shape.RelativeHorizontalPosition = h.RelativeFrom?.InnerText switch
                    {
                        "page" => RelativeHorizontalPosition.Page,
                        "margin" => RelativeHorizontalPosition.Margin,
                        "character" => RelativeHorizontalPosition.Character,
                        _ => RelativeHorizontalPosition.Column
                    };
                    shape.HorizontalAlignment = h.HorizontalAlignment?.Text switch
                    {
                        "left" or "inside" => HorizontalAlignment.Left,
                        "center" => HorizontalAlignment.Center,
                        "right" or "outside" => HorizontalAlignment.Right,
                        _ => HorizontalAlignment.None
                    };
                    shape.Left = Emu(h.PositionOffset?.Text);
                }
                if (anchor.GetFirstChild<DW.VerticalPosition>() is { } v)
                {
                    shape.RelativeVerticalPosition = v.RelativeFrom?.InnerText switch
                    {
                        "page" => RelativeVerticalPosition.Page,
                        "margin" => RelativeVerticalPosition.Margin,
                        "line" => RelativeVerticalPosition.Line,
                        _ => RelativeVerticalPosition.Paragraph
                    };
                    shape.VerticalAlignment = v.VerticalAlignment?.Text switch
                    {
                        "top" or "inside" => VerticalAlignment.Top,
                        "center" => VerticalAlignment.Center,
                        "bottom" or "outside" => VerticalAlignment.Bottom,
                        _ => VerticalAlignment.None
                    };
                    shape.Top = Emu(v.PositionOffset?.Text);
                }
            }
            return shape;
        }

        /// <summary>English metric units (12700 to the point) as points.</summary>
        private static double Emu(long? emu) => (emu ?? 0) / 12700.0;

        private static double Emu(string emu) => long.TryParse(emu, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value / 12700.0 : 0;

        /// <summary>A size given in half-points as points, or null when not given.</summary>
        private static double? HalfPoints(StringValue value) =>
            double.TryParse(value?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var half) ? half / 2 : null;
    }
}
