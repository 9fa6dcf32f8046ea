/*
 * Base for view-models that raise INotifyPropertyChanged; SetProperty stores a new value and
 * notifies under the calling property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MboxToPDF.ViewModels.Base
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Compares with object.Equals, so an unchanged value raises no event and returns
            // false, and callers can branch on the result.
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
