using System.ComponentModel;

namespace Document_Viewer.Models
{
    /// <summary>A file type the tool opens: its extension with the dot, a display name and a check state.</summary>
    public class FileTypeItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Extension { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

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
