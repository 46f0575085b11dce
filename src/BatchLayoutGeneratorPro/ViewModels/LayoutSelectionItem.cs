/*
 * Holds a layout name that is fixed at construction and a selection flag that notifies bindings
 * only when it actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BatchLayoutGeneratorPro.ViewModels
{
    /// <summary>
    /// UI-layer wrapper over <see cref="Models.ExportLayoutItem"/> so the existing
    /// service-layer model stays untouched.
    /// </summary>
    public sealed class LayoutSelectionItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public LayoutSelectionItem(string layoutName, bool isSelected = false)
        {
            // A null name is stored as an empty string.
            LayoutName = layoutName ?? string.Empty;
            _isSelected = isSelected;
        }

        public string LayoutName { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Setting the same value returns early and raises no event.
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
