/*
 * Plain option items for the theme and accent pickers. Only AccentOption tells bindings about
 * changes, and only for IsSelected, so a selection marker can update while every other property
 * raises no notification.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MboxToPDF.ViewModels
{
    public class ThemeOption
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string IconKind { get; set; }
        public string Tag { get; set; }
    }

    public class AccentOption : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string Name { get; set; }
        public string ColorHex { get; set; }
        public string Tag { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Returning when the value is unchanged means setting the same state twice raises
                // no event.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
