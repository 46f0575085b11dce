using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using App.Licensing;

namespace BatchLayoutGeneratorPro.Views
{
    /// <summary>
    /// About dialog: product name and version on the first tab, the license panel on the second.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public const string ProductDisplayName = "Batch Layout Generator Pro";

        private bool _showLicenseTab;

        public AboutWindow()
        {
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            ProductNameText.Text = ProductDisplayName;
            VersionText.Text = "Version " + (version?.ToString(3) ?? "unknown");
            ProductCodeText.Text = "Product code: " + LicenseService.AnnualProductCode;

            ProductLink.NavigateUri = new Uri(LicenseService.ProductPageUrl);
            ProductLinkText.Text = LicenseService.ProductPageUrl;
            SupportLink.NavigateUri = new Uri("mailto:" + LicenseService.SupportEmail);
            SupportLinkText.Text = LicenseService.SupportEmail;
            if (_showLicenseTab) Tabs.SelectedItem = LicenseTab;
        }

        /// <summary>Selects the License tab when the window loads; call before showing the window.</summary>
        public void ShowLicenseTab()
        {
            _showLicenseTab = true;
        }

        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch
            {
                // A failure to launch a browser or mail client must not crash the dialog.
            }
            e.Handled = true;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
