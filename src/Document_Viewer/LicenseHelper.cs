using LicenseApi;
using System;

namespace Document_Viewer
{
    /// <summary>Asks the licence library which edition this tool runs as.</summary>
    public static class LicenseHelper
    {
        private static readonly LogGenerator _logger = new LogGenerator("LicenseHelper");

        /// <summary>
        /// The licence status for this tool's index and name; when the library cannot be asked,
        /// the free edition, the most limited one.
        /// </summary>
        public static ToolVersion GetCurrentToolVersion(int days)
        {
            try
            {
                var tool = ApplicationConfig.GetObject.GetToolObject();
                return new LicenseController(tool.GetToolIndex(), tool.GetToolName()).GetLicenceStatus(days);
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in GetCurrentToolVersion: " + ex.Message);
                return ToolVersion.Free;
            }
        }
    }
}
