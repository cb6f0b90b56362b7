/*
 * Opens the main window with its closing handler and shows the home page; any failure is logged,
 * reported in a message box titled with the tool name, and ends the program.
 */
using Document_Viewer.Views;
using System;
using System.Windows;

namespace Document_Viewer
{
    /// <summary>Starts the program on the main window showing the home page.</summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                var window = new ProgramMainWindow();
                window.Closing += WindowCloseHelper.Window_Closing;
                MainWindow = window;
                window.Show();
                window.OpenPage(GetHomeObject.HomeViewObject);
            }
            catch (Exception ex)
            {
                new LogGenerator("App").WriteLog("Error in OnStartup: " + ex);
                MessageBox.Show("The program could not start. Please check the log.",
                    ApplicationConfig.GetObject.GetToolObject().GetToolName(), MessageBoxButton.OK, MessageBoxImage.Error);
                // This also ends the program when the window is already shown, so a failed home
                // page does not leave it open.
                Shutdown();
            }
        }
    }
}
