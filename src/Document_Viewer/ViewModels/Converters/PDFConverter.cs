using Aspose.Pdf;
using Aspose.Words;
using Aspose.Words.Drawing;
using Aspose.Words.Saving;
using LicenseApi;
using System;
using System.IO;
using PdfDocument = Aspose.Pdf.Document;
using SaveFormat = Aspose.Words.SaveFormat;
using WordsDocument = Aspose.Words.Document;

namespace Document_Viewer.ViewModels.Converters
{
    /// <summary>
    /// The demo and trial watermarks for PDF documents and for image files.
    /// </summary>
    public static class PDFConverter
    {
        /// <summary>
        /// Stamps the text across every page of the document. Null or blank input does nothing, and
        /// errors are logged rather than thrown.
        /// </summary>
        public static void AddPdfWatermark(PdfDocument document, ToolVersion toolVersion, string text, LogGenerator logger)
        {
            try
            {
                if (document == null || string.IsNullOrWhiteSpace(text))
                    return;

                foreach (Page page in document.Pages)
                {
                    page.AddStamp(new TextStamp(text));
                }
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"AddPdfWatermark failed: {ex}");
            }
        }

        /// <summary>
        /// Draws the text over the image file and saves it in place, in the format its extension names:
        /// the rendered watermark of WordConverter is scaled to the picture and centred on it.
        /// </summary>
        public static void AddImageWatermark(string imagePath, ToolVersion toolVersion, string text)
        {
            var logger = new LogGenerator("PDFConverter");
            try
            {
                if (!File.Exists(imagePath) || string.IsNullOrWhiteSpace(text))
                    return;

                SaveFormat format;
                switch (Path.GetExtension(imagePath).TrimStart('.').ToLowerInvariant())
                {
                    case "png": format = SaveFormat.Png; break;
                    case "jpg":
                    case "jpeg": format = SaveFormat.Jpeg; break;
                    case "bmp": format = SaveFormat.Bmp; break;
                    case "gif": format = SaveFormat.Gif; break;
                    case "tif":
                    case "tiff": format = SaveFormat.Tiff; break;
                    default:
                        logger.WriteLog($"No watermark for the image type of {imagePath}.");
                        return;
                }

                // The picture becomes a page of its own size at 96 dpi, so saving at 96 dpi keeps its
                // pixels; it is placed like the watermark, centred on the page.
                byte[] picture = File.ReadAllBytes(imagePath);
                var doc = new WordsDocument();
                var probe = new Shape(doc, ShapeType.Image);
                using (var stream = new MemoryStream(picture, false))
                {
                    probe.ImageData.SetImage(stream);
                }

                double width = probe.ImageData.ImageSize.WidthPoints;
                double height = probe.ImageData.ImageSize.HeightPoints;
                PageSetup pageSetup = doc.Sections[0].PageSetup;
                pageSetup.PageWidth = width;
                pageSetup.PageHeight = height;
                pageSetup.TopMargin = 0;
                pageSetup.BottomMargin = 0;
                pageSetup.LeftMargin = 0;
                pageSetup.RightMargin = 0;

                Paragraph anchor = doc.FirstSection.Body.FirstParagraph;
                WordConverter.InsertWatermarkImage(anchor, picture, width, height);

                byte[]? watermarkPng = WordConverter.RenderWatermarkToPng(text, -45.0, out double watermarkWidth, out double watermarkHeight, logger);
                if (watermarkPng is null || watermarkPng.Length == 0)
                    return;

                double scale = Math.Min(width / watermarkWidth, height / watermarkHeight);
                WordConverter.InsertWatermarkImage(anchor, watermarkPng, watermarkWidth * scale, watermarkHeight * scale);

                doc.Save(imagePath, new ImageSaveOptions(format) { Resolution = 96 });
            }
            catch (Exception ex)
            {
                logger.WriteLog($"AddImageWatermark failed for {imagePath}: {ex}");
            }
        }
    }
}
