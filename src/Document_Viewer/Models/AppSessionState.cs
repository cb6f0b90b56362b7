using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DocumentOprations.Models;

namespace Document_Viewer.Models
{
    /// <summary>
    /// State shared by the screens for the life of the program: the files added, the preview's
    /// temporary folder and the extensions the open-file dialog offers.
    /// </summary>
    public static class AppSessionState
    {
        private static ObservableCollection<FileItem> _selectedFiles = new ObservableCollection<FileItem>();

        /// <summary>Never null: assigning null gives a new empty collection.</summary>
        public static ObservableCollection<FileItem> SelectedFiles
        {
            get => _selectedFiles;
            set => _selectedFiles = value ?? new ObservableCollection<FileItem>();
        }

        /// <summary>The preview's temporary folder, deleted when the user leaves the file list.</summary>
        public static string? PreviewPath { get; set; }

        /// <summary>Lower-case extensions with their dot, compared without regard to case.</summary>
        public static readonly HashSet<string> _selectedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
