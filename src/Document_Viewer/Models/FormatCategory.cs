using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Document_Viewer.Models
{
    /// <summary>
    /// A group of target formats on the converter page (e.g. "Document" with DOCX, RTF, ...).
    /// The first selected category's SelectedExtension is the conversion target.
    /// </summary>
    public class FormatCategory : INotifyPropertyChanged
    {
        private string _name = string.Empty;
        private bool _isSelected;
        private ObservableCollection<string> _extensions = new ObservableCollection<string>();
        private string _selectedExtension = string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public string Name
        {
            get => _name;
            set { if (_name == value) return; _name = value; OnPropertyChanged(nameof(Name)); }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected == value) return; _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        public ObservableCollection<string> Extensions
        {
            get => _extensions;
            set { _extensions = value; OnPropertyChanged(nameof(Extensions)); }
        }

        public string SelectedExtension
        {
            get => _selectedExtension;
            set { if (_selectedExtension == value) return; _selectedExtension = value; OnPropertyChanged(nameof(SelectedExtension)); }
        }
    }
}
