using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BatchLayoutGeneratorPro.Models;
using BatchLayoutGeneratorPro.ViewModels;

namespace BatchLayoutGeneratorPro.Views
{
    /// <summary>
    /// Modeless Bulk Layout Manager over <see cref="BulkLayoutManagerViewModel"/>, owned by
    /// LayoutWindowCoordinator. The window refuses to close while changes are being applied,
    /// except through <see cref="ForceCloseForDocumentTeardown"/>.
    /// </summary>
    public partial class BulkLayoutManagerView : Window
    {
        private bool _forceClose;

        public BulkLayoutManagerView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closes the window because its drawing is being destroyed, even while an apply is in
        /// progress.
        /// </summary>
        public void ForceCloseForDocumentTeardown()
        {
            _forceClose = true;
            Close();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (_forceClose) return;
            if (DataContext is BulkLayoutManagerViewModel vm && vm.IsApplyingProgress)
                e.Cancel = true;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is BulkLayoutManagerViewModel oldVm) oldVm.ScrollItemIntoViewRequested -= OnScrollItemIntoViewRequested;
            if (e.NewValue is BulkLayoutManagerViewModel newVm)
            {
                newVm.ScrollItemIntoViewRequested += OnScrollItemIntoViewRequested;
                newVm.UpdateSelectedItems(LayoutGrid.SelectedItems);
            }
        }

        private void OnScrollItemIntoViewRequested(object sender, LayoutRenameItem item)
        {
            if (item != null) LayoutGrid.ScrollIntoView(item);
        }

        private void LayoutGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is BulkLayoutManagerViewModel vm)
                vm.UpdateSelectedItems(LayoutGrid.SelectedItems);
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
