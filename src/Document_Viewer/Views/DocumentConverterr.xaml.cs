/*
 * Hosts the converter page and gives it a view model built over the file collection it is handed,
 * so the page works on that same collection. If loading the layout or building the view model
 * fails, the error is logged and the page is left without a view model.
 */
using Document_Viewer.ViewModels;
using DocumentOprations.Models;
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace Document_Viewer.Views
{
    /// <summary>The converter page over the files handed on from the file list.</summary>
    public partial class DocumentConverterr : UserControl
    {
        private readonly LogGenerator _logger = new LogGenerator("DocumentConverterr");

        public DocumentConverterr(ObservableCollection<FileItem> files)
        {
            try
            {
                InitializeComponent();
                DataContext = new DocumentConvertervm(files);
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in DocumentConverterr constructor: " + ex);
            }
        }
    }
}
