/*
 * Base for these view models: OnPropertyChanged raises PropertyChanged with the caller's member
 * name filled in automatically. SetProperty writes a backing field and notifies only when the new
 * value differs by Equals, returning whether it changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DocumentOprations.ViewModels
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
