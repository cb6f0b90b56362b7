using System;
using System.Collections.Generic;

namespace Document_Viewer.Services
{
    /// <summary>
    /// The source and target pairs a converter performs. Sources are extensions in lower case
    /// without the dot; targets are the format names the categories show ("PDF", "PDF (OCR)",
    /// "DOCX", ...), compared without regard to case.
    /// </summary>
    public static class ConversionMatrix
    {
        private static readonly LogGenerator _logger = new LogGenerator("ConversionMatrix");

        /// <summary>The tool that extracts text and images instead of converting.</summary>
        private const int ExtractToolIndex = 58;

        /// <summary>The formats XPSConverter.ConvertSingle handles; it reads XPS and OpenXPS alike.</summary>
        private static readonly HashSet<string> XpsFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PDF", "PDF (OCR)",
            "DOCX", "DOCM", "DOTX", "DOT", "DOTM", "DOC", "RTF", "TXT", "ODT",
            "XLSX", "XLS", "XLSB", "ODS", "CSV", "TSV", "XLSM", "XLTX", "XLTM", "XLAM",
            "SVG", "EPUB", "PPTX", "PPT", "HTML",
            "PNG", "JPEG", "JPG", "BMP", "GIF", "TIFF", "TIF"
        };

        /// <summary>The formats ImageExtractor writes for the extraction tool.</summary>
        private static readonly HashSet<string> ExtractFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TXT", "JPG", "JPEG", "PNG", "BMP", "GIF", "TIFF", "TIF"
        };

        private static readonly HashSet<string> SourceExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "xps", "oxps"
        };

        public static bool IsSupported(string ext, string format)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ext) || string.IsNullOrWhiteSpace(format))
                    return false;

                if (!SourceExtensions.Contains(ext.Trim().TrimStart('.')))
                    return false;

                var formats = ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == ExtractToolIndex
                    ? ExtractFormats
                    : XpsFormats;
                return formats.Contains(format.Trim());
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in IsSupported: " + ex.Message);
                return false;
            }
        }
    }
}
