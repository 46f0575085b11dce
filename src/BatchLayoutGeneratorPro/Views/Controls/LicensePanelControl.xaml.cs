/*
 * Shows the host's licensing state in a WPF user control and runs the actions that change it.
 * Product settings arrive as dependency properties or through the write-only Options setter, and
 * changes made after load re-render at once. Refresh takes a snapshot from the license manager
 * published by HostServices, fills the key, expiry, seat and trial rows, and picks the status
 * text, colour and visible buttons for each status. The activate, deactivate and start-trial
 * handlers run the manager call on a worker thread while inputs are disabled. If the panel is
 * still loaded afterwards, they show a result message, call Refresh and raise LicenseStateChanged.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BatchLayoutGeneratorPro.Abstractions;

namespace BatchLayoutGeneratorPro.Views.Controls
{
    /// <summary>
    /// A self-contained license panel: it reads the manager, renders a snapshot,
    /// drives activate / deactivate / start-trial / buy-renew, and reports
    /// LicenseStateChanged so the host can react to the new state.
    ///
    /// Product identity and endpoints flow in through the dependency properties
    /// below.
    /// </summary>
    public partial class LicensePanelControl : UserControl
    {
        /// <summary>
        /// ProductName and ProductCode share OnOptionChanged, so changing either re-renders both
        /// identity lines once the panel is loaded; the empty default hides the line.
        /// </summary>
        public static readonly DependencyProperty ProductNameProperty =
            DependencyProperty.Register(nameof(ProductName), typeof(string), typeof(LicensePanelControl),
                new PropertyMetadata(string.Empty, OnOptionChanged));

        public static readonly DependencyProperty ProductCodeProperty =
            DependencyProperty.Register(nameof(ProductCode), typeof(string), typeof(LicensePanelControl),
                new PropertyMetadata(string.Empty, OnOptionChanged));

        public static readonly DependencyProperty ApiBaseUrlProperty =
            DependencyProperty.Register(nameof(ApiBaseUrl), typeof(string), typeof(LicensePanelControl),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// RenewUrl has no change callback; ShowButtons and the Buy / Renew click read it, so a new
        /// value shows up at the next Refresh.
        /// </summary>
        public static readonly DependencyProperty RenewUrlProperty =
            DependencyProperty.Register(nameof(RenewUrl), typeof(string), typeof(LicensePanelControl),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// The default is only the hint text; the callback refreshes the overlay once the panel is
        /// loaded.
        /// </summary>
        public static readonly DependencyProperty KeyPlaceholderProperty =
            DependencyProperty.Register(nameof(KeyPlaceholder), typeof(string), typeof(LicensePanelControl),
                new PropertyMetadata("XXXX-XXXX-XXXX-XXXX", OnKeyPlaceholderChanged));

        public string ProductName
        {
            get => (string)GetValue(ProductNameProperty);
            set => SetValue(ProductNameProperty, value);
        }

        public string ProductCode
        {
            get => (string)GetValue(ProductCodeProperty);
            set => SetValue(ProductCodeProperty, value);
        }

        public string ApiBaseUrl
        {
            get => (string)GetValue(ApiBaseUrlProperty);
            set => SetValue(ApiBaseUrlProperty, value);
        }

        public string RenewUrl
        {
            get => (string)GetValue(RenewUrlProperty);
            set => SetValue(RenewUrlProperty, value);
        }

        public string KeyPlaceholder
        {
            get => (string)GetValue(KeyPlaceholderProperty);
            set => SetValue(KeyPlaceholderProperty, value);
        }

        /// <summary>
        /// Copies a whole options bundle; null is ignored and null members become empty strings,
        /// and each assignment fires that property's callback. A null KeyPlaceholder therefore
        /// becomes empty and hides the hint instead of restoring the default pattern.
        /// </summary>
        public LicensePanelOptions Options
        {
            set
            {
                if (value == null) return;
                ProductName = value.ProductName ?? string.Empty;
                ProductCode = value.ProductCode ?? string.Empty;
                ApiBaseUrl = value.ApiBaseUrl ?? string.Empty;
                RenewUrl = value.RenewUrl ?? string.Empty;
                KeyPlaceholder = value.KeyPlaceholder ?? string.Empty;
            }
        }

        private const string DeactivateConfirmText =
            "Release this machine's license activation?\n\n"
          + "The plugin will stop working here until a key is activated again, and the freed "
          + "seat can be used on another computer.";

        /// <summary>
        /// Raised after every activate, deactivate and start-trial attempt, whatever the outcome,
        /// and always after Refresh, so handlers see the panel already showing the new state.
        /// </summary>
        public event EventHandler LicenseStateChanged;

        public LicensePanelControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// First full render; option callbacks do nothing before load, so this call picks up values
        /// set earlier.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        private static void OnOptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LicensePanelControl panel && panel.IsLoaded)
                panel.RenderProductIdentity();
        }

        private static void OnKeyPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LicensePanelControl panel && panel.IsLoaded)
                panel.UpdateKeyWatermark();
        }

        // The placeholder hint lives in a separate TextBlock overlaid on the
        // entry box. It is shown only while the box is empty and unfocused.
        private void UpdateKeyWatermark()
        {
            // Returns quietly if either element is not yet available.
            if (KeyWatermark == null || KeyBox == null) return;
            KeyWatermark.Text = KeyPlaceholder ?? string.Empty;
            // Example: with the default pattern, an empty box and no focus, the hint shows; one
            // typed character or focusing the box hides it.
            bool showHint = !string.IsNullOrEmpty(KeyWatermark.Text)
                && KeyBox.Text.Length == 0
                && !KeyBox.IsKeyboardFocusWithin;
            KeyWatermark.Visibility = showHint ? Visibility.Visible : Visibility.Collapsed;
        }

        private void KeyBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateKeyWatermark();
        }

        private void KeyBox_FocusChanged(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            UpdateKeyWatermark();
        }

        private void RenderProductIdentity()
        {
            ProductNameText.Text = ProductName;
            // A whitespace-only name or code also hides its line.
            ProductNameText.Visibility = string.IsNullOrWhiteSpace(ProductName) ? Visibility.Collapsed : Visibility.Visible;
            ProductCodeText.Text = ProductCode;
            ProductCodeText.Visibility = string.IsNullOrWhiteSpace(ProductCode) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Re-render from the current manager snapshot.</summary>
        public void Refresh()
        {
            RenderProductIdentity();
            UpdateKeyWatermark();

            // IsInitialized is checked before LicenseManager is read; with no manager the panel
            // shows the store-edition text and no facts, key box or buttons.
            var manager = HostServices.IsInitialized ? HostServices.LicenseManager : null;
            if (manager == null)
            {
                SetStatus("Licensing is managed by the app store for this edition.", "Brush.TextSecondary");
                HideAllFacts();
                KeyEntryPanel.Visibility = Visibility.Collapsed;
                ShowButtons(activate: false, deactivate: false, buyRenew: false, startTrial: false);
                return;
            }

            LicenseSnapshot snap;
            // Any exception from GetSnapshot becomes an Error snapshot with no facts, which lands
            // in the default branch below.
            try { snap = manager.GetSnapshot(); }
            catch { snap = new LicenseSnapshot(LicenseStatus.Error, null, null, null, null, null, false); }

            // Facts are rendered for every status, Error included, before the status-specific
            // layout is chosen.
            RenderFacts(snap);

            switch (snap.Status)
            {
                case LicenseStatus.Valid:
                    SetStatus(snap.IsTrial ? "Free trial active" : "Licensed",
                              snap.IsTrial ? "Brush.Accent" : "Brush.Success");
                    // A paid key can be activated on top of a trial, so the
                    // entry box shows even on a trial.
                    KeyEntryPanel.Visibility = snap.IsTrial ? Visibility.Visible : Visibility.Collapsed;
                    // On a trial, Activate is offered for a paid key and Deactivate is hidden; on
                    // a paid license it is the reverse.
                    ShowButtons(activate: snap.IsTrial, deactivate: !snap.IsTrial,
                                buyRenew: true, startTrial: false);
                    break;

                // Offline grace still allows releasing the seat, but offers no key entry.
                case LicenseStatus.OfflineGrace:
                    SetStatus("Licensed — offline grace (needs online validation)", "Brush.Warning");
                    KeyEntryPanel.Visibility = Visibility.Collapsed;
                    ShowButtons(activate: false, deactivate: true, buyRenew: true, startTrial: false);
                    break;

                case LicenseStatus.Expired:
                    SetStatus(snap.IsTrial ? "Free trial ended" : "Expired", "Brush.Warning");
                    KeyEntryPanel.Visibility = Visibility.Visible;
                    ShowButtons(activate: true, deactivate: false, buyRenew: true, startTrial: false);
                    break;

                // Only this branch can offer Start Trial, and only when the manager reports
                // support; Buy / Renew stays hidden here.
                case LicenseStatus.NotActivated:
                    SetStatus("Not activated", "Brush.TextSecondary");
                    KeyEntryPanel.Visibility = Visibility.Visible;
                    ShowButtons(activate: true, deactivate: false, buyRenew: false,
                                startTrial: IsTrialOffered(manager));
                    break;

                // Covers Error and any other status value, always with key entry and Activate.
                default:
                    SetStatus("License needs attention", "Brush.Error");
                    KeyEntryPanel.Visibility = Visibility.Visible;
                    ShowButtons(activate: true, deactivate: false, buyRenew: true, startTrial: false);
                    break;
            }
        }

        private static bool IsTrialOffered(ILicenseManager manager)
        {
            // A failing SupportsTrial read counts as no trial.
            try { return manager.SupportsTrial; }
            catch { return false; }
        }

        private void RenderFacts(LicenseSnapshot snap)
        {
            // The key row shows only when a masked key is non-empty.
            bool hasKey = !string.IsNullOrEmpty(snap.MaskedKey);
            KeyValue.Text = snap.MaskedKey ?? string.Empty;
            SetRowVisible(KeyLabel, KeyValue, hasKey);

            bool hasExpiry = snap.ExpiresAtUtc.HasValue;
            ExpiryValue.Text = hasExpiry ? FormatDate(snap.ExpiresAtUtc.Value) : string.Empty;
            SetRowVisible(ExpiryLabel, ExpiryValue, hasExpiry);

            // Both values are needed; for example usage 2 and limit 3 give "2 of 3 used".
            bool hasSeats = snap.ActivationUsage.HasValue && snap.ActivationLimit.HasValue;
            SeatsValue.Text = hasSeats ? $"{snap.ActivationUsage} of {snap.ActivationLimit} used" : string.Empty;
            SetRowVisible(SeatsLabel, SeatsValue, hasSeats);

            bool isTrialCountdown = snap.IsTrial && snap.ExpiresAtUtc.HasValue;
            if (isTrialCountdown)
            {
                // Rounding up counts a partial day: 1.2 days left gives 2, 0.3 gives 1, and an
                // expiry now or in the past gives 0 or less, shown as "ended".
                int daysLeft = (int)Math.Ceiling((snap.ExpiresAtUtc.Value - DateTime.UtcNow).TotalDays);
                TrialValue.Text = daysLeft <= 0 ? "ended" : daysLeft == 1 ? "1 day remaining" : $"{daysLeft} days remaining";
            }
            else TrialValue.Text = string.Empty;
            SetRowVisible(TrialLabel, TrialValue, isTrialCountdown);
        }

        /// <summary>
        /// Used only when there is no manager, so no stale rows remain.
        /// </summary>
        private void HideAllFacts()
        {
            SetRowVisible(KeyLabel, KeyValue, false);
            SetRowVisible(ExpiryLabel, ExpiryValue, false);
            SetRowVisible(SeatsLabel, SeatsValue, false);
            SetRowVisible(TrialLabel, TrialValue, false);
        }

        // Visibility comes from what the manager says right now (in Refresh).
        private void ShowButtons(bool activate, bool deactivate, bool buyRenew, bool startTrial)
        {
            ActivateBtn.Visibility = activate ? Visibility.Visible : Visibility.Collapsed;
            DeactivateBtn.Visibility = deactivate ? Visibility.Visible : Visibility.Collapsed;
            // Buy / Renew also needs a non-blank RenewUrl, whatever the caller asks for.
            BuyRenewBtn.Visibility = (buyRenew && !string.IsNullOrWhiteSpace(RenewUrl)) ? Visibility.Visible : Visibility.Collapsed;
            StartTrialBtn.Visibility = startTrial ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void ActivateBtn_Click(object sender, RoutedEventArgs e)
        {
            var manager = HostServices.LicenseManager;
            if (manager == null) return;

            // The key is trimmed, and an empty key is rejected before any manager call.
            string key = (KeyBox.Text ?? string.Empty).Trim();
            if (key.Length == 0)
            {
                ShowResult("Please paste your license key first.", "Brush.Warning");
                return;
            }

            SetBusy(true);
            ShowResult("Activating…", "Brush.TextSecondary");

            LicenseStatus result;
            // Task.Run keeps the UI thread free during activation; any exception maps to Error.
            try { result = await Task.Run(() => manager.Activate(key)); }
            catch { result = LicenseStatus.Error; }

            // After the await the handler is back on the UI thread; if the panel was unloaded
            // meanwhile it stops with no message, Refresh or event.
            if (!IsLoaded) return;
            SetBusy(false);

            // The result is shown before Refresh because Refresh rewrites StatusText and the rows
            // but not ResultText, so the message stays visible.
            PresentActivationResult(manager, result);
            KeyBox.Clear();
            Refresh();
            LicenseStateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void PresentActivationResult(ILicenseManager manager, LicenseStatus status)
        {
            switch (status)
            {
                case LicenseStatus.Valid:
                    // A fresh snapshot supplies the expiry date for the success text.
                    var snap = manager.GetSnapshot();
                    ShowResult(snap.ExpiresAtUtc.HasValue
                                  ? "License activated. Subscription active until " + FormatDate(snap.ExpiresAtUtc.Value) + "."
                                  : "License activated.",
                               "Brush.Success");
                    break;
                case LicenseStatus.Expired:
                    ShowResult("This subscription has expired. Use Buy / Renew to extend it.", "Brush.Warning");
                    break;
                default:
                    // Any other status shows the manager's message, or generic text when it is
                    // null.
                    ShowResult(manager.StatusMessage ?? "The license key could not be activated.", "Brush.Error");
                    break;
            }
        }

        private async void DeactivateBtn_Click(object sender, RoutedEventArgs e)
        {
            var manager = HostServices.LicenseManager;
            if (manager == null) return;

            // Deactivating releases the license seat and stops the plugin on this
            // machine, so it asks for confirmation first.
            var owner = Window.GetWindow(this);
            // Using the owner window keeps the dialog modal to the host; the default button is No,
            // so pressing Enter keeps the activation.
            var confirm = owner != null
                ? MessageBox.Show(owner, DeactivateConfirmText, "Deactivate License",
                                  MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                : MessageBox.Show(DeactivateConfirmText, "Deactivate License",
                                  MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes) return;

            SetBusy(true);
            ShowResult("Releasing this machine's activation…", "Brush.TextSecondary");

            bool deactivated;
            // An exception from Deactivate counts as a failed release.
            try { deactivated = await Task.Run(() => manager.Deactivate()); }
            catch { deactivated = false; }

            if (!IsLoaded) return;
            SetBusy(false);

            // On failure, the manager's message is shown in warning colour, or the fallback text
            // when it is null.
            ShowResult(deactivated
                          ? "License deactivated — the activation is now free for another computer."
                          : (manager.StatusMessage ?? "License deactivated on this computer."),
                       deactivated ? "Brush.Success" : "Brush.Warning");
            Refresh();
            LicenseStateChanged?.Invoke(this, EventArgs.Empty);
        }

        private async void StartTrialBtn_Click(object sender, RoutedEventArgs e)
        {
            var manager = HostServices.LicenseManager;
            if (manager == null) return;

            SetBusy(true);
            ShowResult("Starting your free trial…", "Brush.TextSecondary");

            LicenseStatus result;
            try { result = await Task.Run(() => manager.StartTrial()); }
            catch { result = LicenseStatus.Error; }

            if (!IsLoaded) return;
            SetBusy(false);

            if (result == LicenseStatus.Valid)
            {
                // The snapshot supplies the trial end date for the message when one exists.
                var snap = manager.GetSnapshot();
                string prefix = snap.ExpiresAtUtc.HasValue
                    ? "Free trial started — every feature is unlocked until " + FormatDate(snap.ExpiresAtUtc.Value) + "."
                    : "Free trial started — every feature is unlocked.";
                // Any message from the manager is appended even on a successful start.
                var message = manager.StatusMessage;
                bool hadMessage = !string.IsNullOrWhiteSpace(message);
                // Example: with a manager message "M", the text becomes the prefix plus " M" in
                // warning colour instead of success colour.
                ShowResult(hadMessage ? prefix + " " + message : prefix,
                           hadMessage ? "Brush.Warning" : "Brush.Success");
            }
            else
            {
                // A failed start uses neutral colour, not error colour.
                ShowResult(manager.StatusMessage ?? "The free trial could not be started.", "Brush.TextSecondary");
            }

            // Refresh must run first: for NotActivated it hides Buy / Renew, and the override
            // below would otherwise be undone.
            Refresh();
            // When the trial could not be started, offer Buy / Renew instead.
            if (result != LicenseStatus.Valid && !string.IsNullOrWhiteSpace(RenewUrl))
                BuyRenewBtn.Visibility = Visibility.Visible;
            LicenseStateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void BuyRenewBtn_Click(object sender, RoutedEventArgs e)
        {
            var url = RenewUrl;
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler
                // instead of treating it as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // A failure to launch a browser must not crash the host window.
            }
        }

        /// <summary>
        /// Buy / Renew is not disabled, so it stays usable during a long call.
        /// </summary>
        private void SetBusy(bool busy)
        {
            ActivateBtn.IsEnabled = !busy;
            DeactivateBtn.IsEnabled = !busy;
            KeyBox.IsEnabled = !busy;
            StartTrialBtn.IsEnabled = !busy;
        }

        /// <summary>
        /// StatusText holds the state chosen by Refresh, while ResultText below holds the outcome
        /// of the last action.
        /// </summary>
        private void SetStatus(string text, string brushKey)
        {
            StatusText.Text = text;
            StatusText.Foreground = GetBrush(brushKey);
        }

        private void ShowResult(string message, string brushKey)
        {
            ResultText.Text = message;
            ResultText.Foreground = GetBrush(brushKey);
        }

        /// <summary>
        /// Label and value always change together, so a row never shows half.
        /// </summary>
        private static void SetRowVisible(UIElement label, UIElement value, bool visible)
        {
            var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            label.Visibility = visibility;
            value.Visibility = visibility;
        }

        private Brush GetBrush(string key)
        {
            // Foreground follows the host's theme resources; when the key cannot
            // be resolved, the system control text brush is used instead.
            return TryFindResource(key) as Brush ?? SystemColors.ControlTextBrush;
        }

        /// <summary>
        /// Converts to local time and uses the invariant culture, so the format gives a two-digit
        /// day, an English month abbreviation and a four-digit year on every system.
        /// </summary>
        private static string FormatDate(DateTime utc)
        {
            return utc.ToLocalTime().ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
        }
    }
}
