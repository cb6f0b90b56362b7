/*
 * Shows a message in a small window titled with the tool's name, and the message is set only once,
 * at construction. If loading the layout fails, the error is logged and the window has no title or
 * text.
 */
using System;
using System.Windows;

namespace Document_Viewer.Views
{
    /// <summary>A small window that shows a message while work goes on.</summary>
    public partial class LoadingWindow : Window
    {
        private readonly LogGenerator _logger = new LogGenerator("LoadingWindow");

        public LoadingWindow(string message)
        {
            try
            {
                InitializeComponent();
                Title = ApplicationConfig.GetObject.GetToolObject().GetToolName();
                MessageText.Text = message;
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in LoadingWindow constructor: " + ex);
            }
        }
    }
}
