using System;
using System.Windows;
using System.Windows.Controls;

namespace Document_Viewer.Views
{
    /// <summary>The program's one main window; it shows one page at a time.</summary>
    public partial class ProgramMainWindow : Window
    {
        private readonly LogGenerator _logger = new LogGenerator("ProgramMainWindow");

        public ProgramMainWindow()
        {
            try
            {
                InitializeComponent();
                Title = ApplicationConfig.GetObject.GetToolObject().GetToolName();
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in ProgramMainWindow constructor: " + ex);
            }
        }

        /// <summary>Shows <paramref name="page"/> in place of the current page.</summary>
        public void OpenPage(UserControl page)
        {
            try
            {
                PageHost.Content = page;
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in OpenPage: " + ex);
            }
        }
    }
}
