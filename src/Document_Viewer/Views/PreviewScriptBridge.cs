using System;
using System.Runtime.InteropServices;

namespace Document_Viewer.Views
{
    /// <summary>
    /// The object the preview page's script reaches as window.external: when the user scrolls
    /// near the bottom, the script asks for the next batch of pages. The request is queued on the
    /// page's dispatcher, so the script call returns at once.
    /// </summary>
    [ComVisible(true)]
    public class PreviewScriptBridge
    {
        private readonly ViewerPage _page;
        private readonly LogGenerator _logger = new LogGenerator("PreviewScriptBridge");

        public PreviewScriptBridge(ViewerPage page)
        {
            _page = page;
        }

        public void RequestNextXpsPage()
        {
            try
            {
                _page.Dispatcher.InvokeAsync(() => _page.LoadNextLazyXpsPageBatchAsync());
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in RequestNextXpsPage: " + ex);
            }
        }

        public void RequestNextOxpsPage()
        {
            try
            {
                _page.Dispatcher.InvokeAsync(() => _page.LoadNextLazyOxpsPageBatchAsync());
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in RequestNextOxpsPage: " + ex);
            }
        }
    }
}
