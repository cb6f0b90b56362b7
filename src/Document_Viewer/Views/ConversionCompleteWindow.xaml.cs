/*
 * Shows that a conversion finished, with the output folder's path, and lets the user open that
 * folder or simply close the window. The folder handed to the constructor is kept and checked
 * again when the user clicks, so a folder that has since gone is reported rather than opened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Document_Viewer.Views
{
    /// <summary>Says that a conversion finished and offers to open its output folder.</summary>
    public partial class ConversionCompleteWindow : Window
    {
        private readonly LogGenerator _logger = new LogGenerator("ConversionCompleteWindow");
        private readonly string _outputFolder;

        public ConversionCompleteWindow(string outputFolder)
        {
            // Stored before the try, so the click handler still has the folder even if loading the
            // layout fails.
            _outputFolder = outputFolder;
            try
            {
                InitializeComponent();
                Title = ApplicationConfig.GetObject.GetToolObject().GetToolName();
                FolderText.Text = outputFolder;
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in ConversionCompleteWindow constructor: " + ex);
            }
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A blank path or a missing folder gets a message instead of a shell call, and the
                // window stays open.
                if (string.IsNullOrWhiteSpace(_outputFolder) || !Directory.Exists(_outputFolder))
                {
                    MessageBox.Show($"The output folder could not be found:\n\n{_outputFolder}",
                        ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Without UseShellExecute, Process.Start would try to run the folder as a program
                // and fail; the window closes only after the start succeeds.
                Process.Start(new ProcessStartInfo { FileName = _outputFolder, UseShellExecute = true });
                Close();
            }
            catch (Exception ex)
            {
                // A failed start is only logged, and the window stays open.
                _logger.WriteLog("Error in OpenFolderButton_Click: " + ex);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
