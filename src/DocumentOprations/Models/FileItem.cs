using DocumentOprations.ViewModels;

namespace DocumentOprations.Models
{
    /// <summary>
    /// One file in the lists: its full path, name, extension (with its dot, e.g. ".xps"), check
    /// state and the password that opens it, if any. Only IsSelected raises PropertyChanged,
    /// because it is the only property the screens change after the item is made.
    /// </summary>
    public class FileItem : ViewModelBase
    {
        private bool _isSelected;

        public string FilePath { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        public string Extension { get; set; } = string.Empty;

        public string? Password { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
