using System.ComponentModel;
using System.Windows;
using BatchLayoutGeneratorPro.ViewModels;

namespace BatchLayoutGeneratorPro.Views
{
    /// <summary>
    /// Modeless Batch Layout Exporter over <see cref="ExportLayoutViewModel"/>, owned by
    /// LayoutWindowCoordinator. The window refuses to close while an export runs, except through
    /// <see cref="ForceCloseForDocumentTeardown"/>.
    /// </summary>
    public partial class ExportLayoutView : Window
    {
        private bool _forceClose;

        public ExportLayoutView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closes the window because its drawing is being destroyed, even while an export is in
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
            if (DataContext is ExportLayoutViewModel vm && vm.IsExporting)
                e.Cancel = true;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
