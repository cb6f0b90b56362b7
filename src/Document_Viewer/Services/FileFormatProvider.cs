using Document_Viewer.ViewModels;
using System;
using System.Linq;

namespace Document_Viewer.Services
{
    /// <summary>Checks a conversion against the file types the tool opens.</summary>
    public static class FileFormatProvider
    {
        private static readonly LogGenerator _logger = new LogGenerator("FileFormatProvider");

        /// <summary>
        /// True when the source extension (with or without its dot) is a type the tool opens and
        /// the target format is not the source's own type, so "xps" to "XPS" is refused.
        /// </summary>
        public static bool CanConvert(string ext, string format)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(ext) || string.IsNullOrWhiteSpace(format))
                    return false;

                string source = ext.Trim().TrimStart('.');
                bool opens = HomePageViewModel.FileTypes.Any(t =>
                    string.Equals(t.Extension.TrimStart('.'), source, StringComparison.OrdinalIgnoreCase));

                return opens && !string.Equals(format.Trim().TrimStart('.'), source, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in CanConvert: " + ex.Message);
                return false;
            }
        }
    }
}
