// Part of the stand-in for Aspose.Words, which cannot be had here: shapes (pictures and WordArt
// text) with their size, place on the page, colours and rotation.
using Aspose.Core;
using Color = System.Drawing.Color;

namespace Aspose.Words.Drawing
{
    public enum ShapeType
    {
        Image,
        TextPlainText
    }

    /// <summary>What a floating shape's horizontal place is measured from.</summary>
    public enum RelativeHorizontalPosition
    {
        Margin,
        Page,
        Column,
        Character
    }

    /// <summary>What a floating shape's vertical place is measured from.</summary>
    public enum RelativeVerticalPosition
    {
        Margin,
        Page,
        Paragraph,
        Line
    }

    /// <summary>None places the shape at its offset; the others align it in its frame.</summary>
    public enum HorizontalAlignment
    {
        None,
        Left,
        Center,
        Right
    }

    /// <summary>None places the shape at its offset; the others align it in its frame.</summary>
    public enum VerticalAlignment
    {
        None,
        Top,
        Center,
        Bottom
    }

    /// <summary>Inline shapes take their place in the text; all others float at their position.</summary>
    public enum WrapType
    {
        None,
        Inline,
        Square
    }

    public sealed class Shape : Node
    {
        public Shape(Document doc, ShapeType shapeType) : base(doc)
        {
            ShapeType = shapeType;
            ImageData = new ImageData(this);
        }

        public override NodeType NodeType => NodeType.Shape;

        public ShapeType ShapeType { get; }

        public string Name { get; set; } = "";

        /// <summary>Size in points.</summary>
        public double Width { get; set; }

        public double Height { get; set; }

        /// <summary>Offsets in points of a floating shape that has no alignment, from its frame's corner.</summary>
        internal double Left { get; set; }

        internal double Top { get; set; }

        /// <summary>Clockwise rotation in degrees about the shape's centre.</summary>
        public double Rotation { get; set; }

        public RelativeHorizontalPosition RelativeHorizontalPosition { get; set; } = RelativeHorizontalPosition.Column;

        public RelativeVerticalPosition RelativeVerticalPosition { get; set; } = RelativeVerticalPosition.Paragraph;

        public HorizontalAlignment HorizontalAlignment { get; set; }

        public VerticalAlignment VerticalAlignment { get; set; }

        public WrapType WrapType { get; set; } = WrapType.Inline;

        /// <summary>Stored only: pages draw their pictures first and their text over them.</summary>
        public bool BehindText { get; set; }

        /// <summary>Stored only.</summary>
        public int ZOrder { get; set; }

        /// <summary>Stored only: the stand-in has no tables.</summary>
        public bool IsLayoutInCell { get; set; }

        /// <summary>Stored only: the size given is the size drawn.</summary>
        public bool AspectRatioLocked { get; set; }

        /// <summary>Stored only: WordArt text is drawn filled, without outline.</summary>
        public Color StrokeColor { get; set; } = Color.Black;

        /// <summary>The colour of WordArt text.</summary>
        public Color FillColor { get; set; } = Color.Black;

        public ImageData ImageData { get; private set; }

        /// <summary>The text of a <see cref="ShapeType.TextPlainText"/> shape.</summary>
        public TextPath TextPath { get; private set; } = new();

        public bool HasImage => ImageData.HasImage;

        internal override Node CloneTo(Document doc, bool deep)
        {
            var copy = (Shape)base.CloneTo(doc, deep);
            copy.ImageData = ImageData.CopyFor(copy);
            copy.TextPath = TextPath.Copy();
            return copy;
        }
    }

    /// <summary>A shape's picture, kept as its encoded bytes.</summary>
    public sealed class ImageData
    {
        private readonly Shape shape;

        internal ImageData(Shape shape)
        {
            this.shape = shape;
        }

        internal byte[] Bytes = Array.Empty<byte>();

        public bool HasImage => Bytes.Length > 0;

        /// <summary>The picture's pixel size (zero before a picture is set).</summary>
        public ImageSize ImageSize { get; private set; } = new(0, 0);

        /// <summary>Takes a picture from the stream; a shape with no size yet takes the picture's size at 96 dpi.</summary>
        public void SetImage(Stream stream) => SetImage(ContentLoader.Bytes(stream));

        /// <summary>Takes an encoded picture; throws when the bytes are not a picture.</summary>
        internal void SetImage(byte[] data)
        {
            var (width, height) = PageRenderer.PixelSize(data);
            Bytes = data;
            ImageSize = new ImageSize(width, height);
            if (shape.Width <= 0 && shape.Height <= 0)
            {
                shape.Width = ImageSize.WidthPoints;
                shape.Height = ImageSize.HeightPoints;
            }
        }

        internal ImageData CopyFor(Shape owner) => new(owner) { Bytes = Bytes, ImageSize = ImageSize };
    }

    /// <summary>A picture's size in pixels, and in points as read at 96 dpi.</summary>
    public sealed class ImageSize
    {
        internal ImageSize(int widthPixels, int heightPixels)
        {
            WidthPixels = widthPixels;
            HeightPixels = heightPixels;
        }

        public int WidthPixels { get; }

        public int HeightPixels { get; }

        public double WidthPoints => WidthPixels * 72.0 / 96;

        public double HeightPoints => HeightPixels * 72.0 / 96;
    }

    /// <summary>The text of a WordArt shape.</summary>
    public sealed class TextPath
    {
        internal TextPath()
        {
        }

        public string Text { get; set; } = "";

        /// <summary>Stored only: the stand-in draws every text with one typeface.</summary>
        public string FontFamily { get; set; } = "Arial";

        /// <summary>Stored only.</summary>
        public bool Bold { get; set; }

        /// <summary>Font size in points, used when <see cref="FitShape"/> is off.</summary>
        public double Size { get; set; } = 36;

        /// <summary>When on, the text is sized to fill the shape's width.</summary>
        public bool FitShape { get; set; }

        internal TextPath Copy() => (TextPath)MemberwiseClone();
    }
}
