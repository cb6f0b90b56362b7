using DocumentOprations.ViewModels;

namespace Document_Viewer.Models
{
    /// <summary>A file type the tool opens: its extension with the dot, a display name and a check state.</summary>
    public class FileTypeItem : ViewModelBase
    {
        private bool _isSelected;

        public string Extension { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
