using System.Windows;

namespace BatchLayoutGeneratorPro.Views
{
    /// <summary>
    /// Tells the user that a licence is needed, with a single OK button.
    /// </summary>
    public partial class LicenseRequiredWindow : Window
    {
        public LicenseRequiredWindow(string message)
        {
            InitializeComponent();
            DataContext = message ?? string.Empty;
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
