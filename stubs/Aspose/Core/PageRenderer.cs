// Part of the stand-in for the Aspose document engines: draws pages and encodes pictures.
// SkiaSharp draws and writes PNG and JPEG; BMP, GIF and TIFF are written by the ImageSharp that NPOI brings.
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Formats.Tiff.Constants;
using SkiaSharp;
using SharpImage = SixLabors.ImageSharp.Image;

namespace Aspose.Core
{
    internal static class PageRenderer
    {
        /// <summary>
        /// Draws the page at <paramref name="dpi"/> (a page of W points becomes W*dpi/72 pixels wide) and
        /// encodes it as <paramref name="format"/>: png, jpg, jpeg, bmp, gif, tif or tiff.
        /// </summary>
        public static void Render(PageContent page, double dpi, string format, Stream output, bool transparent = false)
        {
            format = Normalize(format);
            var k = dpi / 72;
            using var bitmap = new SKBitmap(Pixels(page.Width * k), Pixels(page.Height * k), SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(bitmap))
            {
                // JPEG keeps no transparency, so its page stays white.
                canvas.Clear(transparent && format != "jpg" ? SKColors.Transparent : SKColors.White);
                using var imagePaint = new SKPaint { FilterQuality = SKFilterQuality.Medium };
                foreach (var image in page.Images)
                {
                    using var picture = Decode(image.Data);
                    if (picture != null)
                        canvas.DrawBitmap(picture, SKRect.Create((float)(image.X * k), (float)(image.Y * k), (float)(image.Width * k), (float)(image.Height * k)), imagePaint);
                }
                using var textPaint = new SKPaint { IsAntialias = true };
                using var font = new SKFont(SKTypeface.Default);
                foreach (var run in page.Texts)
                {
                    font.Size = (float)(run.Size * k);
                    textPaint.Color = new SKColor(run.Color);
                    canvas.Save();
                    canvas.Translate((float)(run.X * k), (float)(run.Y * k));
                    canvas.RotateDegrees((float)run.Rotation);
                    canvas.DrawText(new string(run.Text.Select(c => char.IsControl(c) ? ' ' : c).ToArray()), 0, 0, font, textPaint);
                    canvas.Restore();
                }
            }
            Save(bitmap, format, output);
        }

        /// <summary>Re-encodes a picture (PNG, JPEG, ...) in <paramref name="format"/>.</summary>
        public static byte[] Encode(byte[] image, string format)
        {
            format = Normalize(format);
            using var bitmap = Decode(image) ?? throw new InvalidDataException("The data is not a picture that can be read.");
            var output = new MemoryStream();
            if (format == "jpg" && bitmap.AlphaType != SKAlphaType.Opaque)
            {
                // JPEG keeps no transparency: lay the picture on white first.
                using var flat = new SKBitmap(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
                using (var canvas = new SKCanvas(flat))
                {
                    canvas.Clear(SKColors.White);
                    canvas.DrawBitmap(bitmap, 0, 0);
                }
                Save(flat, format, output);
            }
            else
                Save(bitmap, format, output);
            return output.ToArray();
        }

        /// <summary>The picture's size in pixels.</summary>
        public static (int Width, int Height) PixelSize(byte[] image)
        {
            using (var codec = SKCodec.Create(new SKMemoryStream(image)))
            {
                if (codec != null)
                    return (codec.Info.Width, codec.Info.Height);
            }
            var info = SharpImage.Identify(image) ?? throw new InvalidDataException("The data is not a picture.");
            return (info.Width, info.Height);
        }

        /// <summary>The text's width at size 1 in the typeface pages are drawn with.</summary>
        public static double WidthPerPoint(string text)
        {
            using var paint = new SKPaint { Typeface = SKTypeface.Default, TextSize = 100 };
            return paint.MeasureText(text) / 100;
        }

        /// <summary>The format's plain name: png, jpg, bmp, gif or tiff.</summary>
        private static string Normalize(string format)
        {
            var name = (format ?? "").Trim().TrimStart('.').ToLowerInvariant();
            return name switch
            {
                "png" or "bmp" or "gif" => name,
                "jpg" or "jpeg" => "jpg",
                "tif" or "tiff" => "tiff",
                _ => throw new NotSupportedException($"Pictures cannot be written as '{format}'."),
            };
        }

        /// <summary>Pixels for a length, rounded up (a hair of rounding error aside), at least one.</summary>
        private static int Pixels(double length) => Math.Max(1, (int)Math.Ceiling(length - 1e-6));

        /// <summary>Decodes a picture with Skia, or with ImageSharp for what Skia does not read (TIFF); null when neither can.</summary>
        private static SKBitmap Decode(byte[] data)
        {
            if (data == null || data.Length == 0)
                return null;
            try
            {
                using (var codec = SKCodec.Create(new SKMemoryStream(data)))
                {
                    if (codec != null)
                        return SKBitmap.Decode(codec);
                }
                using var image = SharpImage.Load(data);
                var png = new MemoryStream();
                image.Save(png, new PngEncoder());
                return SKBitmap.Decode(png.ToArray());
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Save(SKBitmap bitmap, string format, Stream output)
        {
            using var image = SKImage.FromBitmap(bitmap);
            if (format == "png" || format == "jpg")
            {
                using var data = image.Encode(format == "png" ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 90);
                data.SaveTo(output);
                return;
            }
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            using var sharp = SharpImage.Load(png.ToArray());
            IImageEncoder encoder = format switch
            {
                "bmp" => new BmpEncoder { BitsPerPixel = BmpBitsPerPixel.Pixel32, SupportTransparency = true },
                "gif" => new GifEncoder(),
                _ => new TiffEncoder { Compression = TiffCompression.Deflate },
            };
            sharp.Save(output, encoder);
        }
    }
}
