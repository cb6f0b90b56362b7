using Aspose.Pdf;
using Aspose.Pdf.Text;
using LicenseApi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Document_Viewer.ViewModels.Converters
{
    /// <summary>
    /// Extraction from XPS and OpenXPS documents (tool 58): TXT writes the document's text, and each
    /// image format writes every picture the document holds, in that format, into a sub-folder named
    /// after the document.
    /// </summary>
    public static class ImageExtractor
    {
        /// <summary>
        /// Each format is extracted on its own; a failure is logged and the next format still runs.
        /// XPS documents carry no password, so <paramref name="password"/> is not needed to open them.
        /// </summary>
        public static void Convert(string filePath, IEnumerable<string> targetFormats, string outputFolder,
            ToolVersion toolVersion, LogGenerator logger, string password)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Document not found: " + filePath);

            Directory.CreateDirectory(outputFolder);
            string fileName = Path.GetFileNameWithoutExtension(filePath);

            using (var document = new Document(filePath, new XpsLoadOptions()))
            {
                foreach (var format in targetFormats)
                {
                    try
                    {
                        if (string.Equals(format, "TXT", StringComparison.OrdinalIgnoreCase))
                            ExtractText(document, XPSConverter.GetUniqueOutputPath(outputFolder, fileName, "txt"));
                        else
                            ExtractImages(document, outputFolder, fileName, format.ToLowerInvariant(), toolVersion, logger);
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog($"Extraction of {filePath} to {format} failed: {ex}", 0, "Convert");
                    }
                }
            }
        }

        private static void ExtractText(Document document, string outputFile)
        {
            var text = new StringBuilder();
            foreach (Page page in document.Pages)
            {
                var absorber = new TextAbsorber();
                absorber.Visit(page);
                text.AppendLine(absorber.Text);
            }

            File.WriteAllText(outputFile, text.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Pictures are numbered in page order, e.g. "report_image_3.png". The sub-folder is made only
        /// when the document holds a picture.
        /// </summary>
        private static void ExtractImages(Document document, string outputFolder, string fileName, string ext,
            ToolVersion toolVersion, LogGenerator logger)
        {
            ImageFormat format;
            switch (ext)
            {
                case "jpg":
                case "jpeg": format = ImageFormat.Jpeg; break;
                case "png": format = ImageFormat.Png; break;
                case "bmp": format = ImageFormat.Bmp; break;
                case "gif": format = ImageFormat.Gif; break;
                case "tif":
                case "tiff": format = ImageFormat.Tiff; break;
                default: throw new NotSupportedException($"Extraction to {ext} is not supported.");
            }

            string? imageFolder = null;
            int index = 0;
            foreach (Page page in document.Pages)
            {
                foreach (XImage image in page.Resources.Images)
                {
                    imageFolder ??= XPSConverter.GetDocumentOutputFolder(outputFolder, fileName);
                    string imagePath = Path.Combine(imageFolder, $"{fileName}_image_{++index}.{ext}");
                    using (var stream = new FileStream(imagePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        image.Save(stream, format);
                    }

                    if (toolVersion == ToolVersion.Demo || toolVersion == ToolVersion.Trail)
                        PDFConverter.AddImageWatermark(imagePath, toolVersion, ApplicationConfig.GetObject.GetToolObject().GetToolName());
                }
            }

            logger.WriteLog($"{index} picture(s) extracted as {ext}.", 0, "ExtractImages");
        }
    }
}
