// Part of the stand-in for Aspose.Pdf, which cannot be had here: devices that draw a page as a
// PNG, JPEG, BMP, GIF or TIFF picture at a given resolution.
using Aspose.Core;

namespace Aspose.Pdf.Devices
{
    /// <summary>A resolution in dots per inch.</summary>
    public sealed class Resolution
    {
        public Resolution(int dpi) => Dpi = dpi;

        internal int Dpi { get; }
    }

    /// <summary>Draws a page as a picture: a page of W points becomes W*dpi/72 pixels wide.</summary>
    public abstract class ImageDevice
    {
        private readonly Resolution resolution;
        private readonly string format;

        private protected ImageDevice(Resolution resolution, string format)
        {
            this.resolution = resolution;
            this.format = format;
        }

        /// <summary>Draws the page and writes the encoded picture to the stream.</summary>
        public void Process(Page page, Stream output) => PageRenderer.Render(page.Content, resolution.Dpi, format, output);
    }

    public sealed class PngDevice : ImageDevice
    {
        public PngDevice(Resolution resolution) : base(resolution, "png") { }
    }

    public sealed class JpegDevice : ImageDevice
    {
        public JpegDevice(Resolution resolution) : base(resolution, "jpeg") { }
    }

    public sealed class BmpDevice : ImageDevice
    {
        public BmpDevice(Resolution resolution) : base(resolution, "bmp") { }
    }

    public sealed class GifDevice : ImageDevice
    {
        public GifDevice(Resolution resolution) : base(resolution, "gif") { }
    }

    public sealed class TiffDevice : ImageDevice
    {
        public TiffDevice(Resolution resolution) : base(resolution, "tiff") { }
    }
}
