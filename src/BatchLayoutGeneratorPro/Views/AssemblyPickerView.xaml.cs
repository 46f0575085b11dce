using System.Windows;
using BatchLayoutGeneratorPro.ViewModels;

namespace BatchLayoutGeneratorPro.Views
{
    /// <summary>
    /// Modal picker over <see cref="AssemblyPickerViewModel"/>; the dialog result comes from the
    /// view model's RequestClose.
    /// </summary>
    public partial class AssemblyPickerView : Window
    {
        public AssemblyPickerView()
        {
            InitializeComponent();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is AssemblyPickerViewModel oldVm) oldVm.RequestClose -= OnRequestClose;
            if (e.NewValue is AssemblyPickerViewModel newVm) newVm.RequestClose += OnRequestClose;
        }

        private void OnRequestClose(object sender, bool result)
        {
            DialogResult = result;
        }
    }
}
