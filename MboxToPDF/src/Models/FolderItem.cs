using System;
using System.ComponentModel;

namespace MboxToPDF.Models
{
    /// <summary>
    /// One added MBOX file in the sidebar.
    /// </summary>
    public class FolderItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public string Name        { get; set; }
        public string IconKind    { get; set; }
        public string FilePath    { get; set; }
        public int    Count       { get; set; }
        public bool   CanRemove   { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Raises PropertyChanged and then CheckedChanged, only on a real change.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                CheckedChanged?.Invoke(this, value);
            }
        }

        public event Action<FolderItem, bool> CheckedChanged;
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
