using System;
using System.ComponentModel;
using System.Windows;

namespace Document_Viewer.Views
{
    /// <summary>Asks before the main window closes.</summary>
    public static class WindowCloseHelper
    {
        private static readonly LogGenerator _logger = new LogGenerator("WindowCloseHelper");

        /// <summary>Hooked to the main window's Closing event: only a Yes lets the window close.</summary>
        public static void Window_Closing(object? sender, CancelEventArgs e)
        {
            try
            {
                var result = MessageBox.Show(
                    "Are you sure you want to exit?",
                    ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in Window_Closing: " + ex);
            }
        }
    }
}
