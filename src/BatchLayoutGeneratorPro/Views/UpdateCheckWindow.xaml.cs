/*
 * Displays the outcome of an update check, either one passed in or one fetched from the given
 * IUpdateChecker once the window loads. OnLoaded fills in the running version, then either renders
 * the supplied UpdateInfo or awaits the checker. A missing checker, an exception or a null result
 * each becomes an UpdateInfo with checkSucceeded false. Render maps the UpdateInfo onto the status
 * line and fields, and the Download button opens the URL held in _info.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using BatchLayoutGeneratorPro.Abstractions;

namespace BatchLayoutGeneratorPro.Views
{
    /// <summary>
    /// Shows the result of an update check. With no result given, the check runs when the window
    /// loads.
    /// </summary>
    public partial class UpdateCheckWindow : Window
    {
        private readonly IUpdateChecker _checker;
        /// <summary>
        /// Replaced by the fetched result, so DownloadBtn_Click reads the same data that Render
        /// displayed.
        /// </summary>
        private UpdateInfo _info;

        public UpdateCheckWindow(IUpdateChecker checker, UpdateInfo info)
        {
            InitializeComponent();
            _checker = checker;
            _info = info;
        }

        /// <summary>
        /// The checker's exceptions are caught below because an exception leaving an async void
        /// handler cannot be caught by any caller.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            CurrentVersionText.Text = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? string.Empty;
            if (_info != null)
            {
                Render(_info);
                return;
            }

            StatusText.Text = "Checking for updates…";

            UpdateInfo result;
            try
            {
                result = _checker != null
                    ? await _checker.CheckAsync()
                    : new UpdateInfo(false, null, null, checkSucceeded: false);
            }
            catch
            {
                result = new UpdateInfo(false, null, null, checkSucceeded: false);
            }

            // The window may have been closed while the check ran.
            if (!IsLoaded) return;
            _info = result ?? new UpdateInfo(false, null, null, checkSucceeded: false);
            Render(_info);
        }

        private void Render(UpdateInfo info)
        {
            // The order decides the message: a failed check wins over unavailable info, which wins
            // over an available update, so CheckSucceeded false with IsUpdateAvailable true still
            // reports a failure.
            if (!info.CheckSucceeded)
                StatusText.Text = "The update check could not be completed. Check your internet connection and try again.";
            else if (info.InfoUnavailable)
                StatusText.Text = "Update information is currently unavailable.";
            else if (info.IsUpdateAvailable)
                StatusText.Text = "A new version is available.";
            else
                StatusText.Text = "You are running the latest version.";

            // The assembly version written in OnLoaded stays unless the result carries a non-empty
            // current version of its own.
            if (!string.IsNullOrEmpty(info.CurrentVersion))
                CurrentVersionText.Text = info.CurrentVersion;
            LatestVersionText.Text = info.LatestVersion ?? string.Empty;
            ReleasedText.Text = info.ReleasedDate ?? string.Empty;
            ReleaseNotesBox.Text = info.ReleaseNotes ?? string.Empty;
            // The reinstall note appears only when an update is available and that update needs a
            // reinstall.
            ReinstallText.Visibility = info.IsUpdateAvailable && info.RequiresReinstall ? Visibility.Visible : Visibility.Collapsed;
            DownloadBtn.IsEnabled = !string.IsNullOrWhiteSpace(info.DownloadUrl);
        }

        private void DownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            var url = _info?.DownloadUrl;
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // A failure to launch a browser must not crash the window.
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
