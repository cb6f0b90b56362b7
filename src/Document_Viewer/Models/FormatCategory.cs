using DocumentOprations.ViewModels;
using System.Collections.ObjectModel;

namespace Document_Viewer.Models
{
    /// <summary>
    /// A group of target formats on the converter page (e.g. "Document" with DOCX, RTF, ...).
    /// The first selected category's SelectedExtension is the conversion target.
    /// </summary>
    public class FormatCategory : ViewModelBase
    {
        private string _name = string.Empty;
        private bool _isSelected;
        private ObservableCollection<string> _extensions = new ObservableCollection<string>();
        private string _selectedExtension = string.Empty;

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public ObservableCollection<string> Extensions
        {
            get => _extensions;
            set => SetProperty(ref _extensions, value);
        }

        public string SelectedExtension
        {
            get => _selectedExtension;
            set => SetProperty(ref _selectedExtension, value);
        }
    }
}
