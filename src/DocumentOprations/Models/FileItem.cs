using System.ComponentModel;

namespace DocumentOprations.Models
{
    /// <summary>
    /// One file in the lists: its full path, name, extension (with its dot, e.g. ".xps"), check
    /// state and the password that opens it, if any. Only IsSelected raises PropertyChanged,
    /// because it is the only property the screens change after the item is made.
    /// </summary>
    public class FileItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string FilePath { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        public string Extension { get; set; } = string.Empty;

        public string? Password { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
    }
}
