using Document_Viewer.Models;
using DocumentOprations.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Document_Viewer.ViewModels
{
    /// <summary>
    /// The file types this tool opens, the open-file dialog filter built from them and the
    /// making of a list item for a chosen file.
    /// </summary>
    public static class HomePageViewModel
    {
        private static readonly LogGenerator _logger = new LogGenerator("HomePageViewModel");

        /// <summary>The types the tool opens, with their dot, as FileItem.Extension holds them.</summary>
        public static IReadOnlyList<FileTypeItem> FileTypes { get; } = new List<FileTypeItem>
        {
            new FileTypeItem { Extension = ".xps", DisplayName = "XPS Document", IsSelected = true },
            new FileTypeItem { Extension = ".oxps", DisplayName = "OpenXPS Document", IsSelected = true }
        };

        /// <summary>
        /// The filter starts with one entry for every supported type, then one entry per type,
        /// e.g. "Supported files (*.xps;*.oxps)|*.xps;*.oxps|XPS Document (*.xps)|*.xps|...".
        /// </summary>
        public static string BuildFilter()
        {
            try
            {
                var patterns = FileTypes.Select(t => "*" + t.Extension.ToLowerInvariant()).ToList();
                string all = string.Join(";", patterns);
                var parts = new List<string> { $"Supported files ({all})|{all}" };
                parts.AddRange(FileTypes.Select((t, i) => $"{t.DisplayName} ({patterns[i]})|{patterns[i]}"));
                return string.Join("|", parts);
            }
            catch (Exception ex)
            {
                _logger.WriteLog("Error in BuildFilter: " + ex.Message);
                return "All files (*.*)|*.*";
            }
        }

        /// <summary>
        /// A selected item with the file's full path for a file that exists; null for a missing
        /// file or a path that cannot be read.
        /// </summary>
        public static Task<FileItem?> ProcessSingleFileAsync(string path)
        {
            return Task.Run<FileItem?>(() =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                        return null;

                    string fullPath = Path.GetFullPath(path);
                    return new FileItem
                    {
                        FilePath = fullPath,
                        FileName = Path.GetFileName(fullPath),
                        Extension = Path.GetExtension(fullPath).ToLowerInvariant(),
                        IsSelected = true
                    };
                }
                catch (Exception ex)
                {
                    _logger.WriteLog($"Error in ProcessSingleFileAsync for '{path}': {ex.Message}");
                    return null;
                }
            });
        }
    }
}
