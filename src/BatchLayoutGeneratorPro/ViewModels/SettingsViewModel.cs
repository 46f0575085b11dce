/*
 * Backs the settings window by editing a clone of the global settings, so bound controls change
 * only that draft until Save & Close passes it to the store. When the store accepts it, layout
 * styles in the active drawing are refreshed and regenerated; Cancel only raises RequestClose,
 * which drops the draft. When the host exposes a license manager, it also turns that manager's
 * snapshot into display strings. Setters skip unchanged values and raise PropertyChanged for the
 * property and any preview built from it, and the static ComposeLabel builds both the sample label
 * and real viewport labels.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using App.Licensing;
using BatchLayoutGeneratorPro.Infrastructure;
using BatchLayoutGeneratorPro.Models;

namespace BatchLayoutGeneratorPro.ViewModels
{
    public sealed class SettingsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Cloned once in the constructor. Every settings property reads and writes this copy, and
        /// it is the object handed to UpdateSettings on save.
        /// </summary>
        private readonly GlobalSettings _draft;
        private bool _hasUnsavedChanges;
        /// <summary>
        /// Step used by the spinner commands. The scale setters clamp at 0.01, so 0.05 minus 0.1 is
        /// stored as 0.01, not -0.05.
        /// </summary>
        private const double ScaleSpinnerStep = 0.1;

        // License / activation panel state
        private string _licenseStatusText   = "—";
        /// <summary>
        /// These dashes stay on screen when no license manager exists, because RefreshLicenseInfo
        /// returns before assigning them.
        /// </summary>
        private string _licenseKeyText      = "—";
        private string _licenseExpiryText   = "—";
        private string _licenseUsageText    = "—";
        private string _licenseRenewNotice  = string.Empty;
        private bool   _canDeactivateLicense;

        // Informational string showing which licensing path is active.
        private string _licenseSourceText = "Licensed via Autodesk App Store";

        // Raised when the Settings window should close (Save & Close or Cancel).
        public event EventHandler RequestClose;

        public SettingsViewModel()
        {
            // Must run before the FontName checks below, because FontName reads and writes the
            // draft.
            _draft = GlobalSettingsStore.Instance.Settings.Clone();

            LineTypeOptions = new ObservableCollection<string>
            {
                "Continuous",
                "DASHED",
                "DASHDOT",
                "HIDDEN",
                "CENTER",
                "DOT"
            };

            HatchPatternOptions = new ObservableCollection<string>
            {
                "SOLID",
                "ANSI31",
                "ANSI37",
                "NET",
                "DOTS",
                "GRASS",
                "HONEY"
            };

            CommonColors = new ObservableCollection<AciColorOption>(GetStandardColors());

            AvailableFonts = new ObservableCollection<string>
            {
                "Arial",
                "Calibri",
                "Comic Sans MS",
                "Consolas",
                "Courier New",
                "Segoe UI",
                "Tahoma",
                "Times New Roman",
                "Trebuchet MS",
                "Verdana",
                "Georgia",
                "Impact",
                "Lucida Console",
                "Palatino Linotype",
                "Segoe UI Semibold"
            };

            // Ensure the persisted FontName always has an explicit value when settings are loaded.
            if (string.IsNullOrWhiteSpace(FontName) && AvailableFonts.Count > 0)
            {
                // An empty saved font becomes the first list entry, "Arial", and this value is
                // written into the draft.
                FontName = AvailableFonts[0];
            }

            if (!string.IsNullOrWhiteSpace(FontName) && !AvailableFonts.Contains(FontName))
            {
                // A saved font name that is not in this list is put at the top, so the combo box
                // can still show the current value.
                AvailableFonts.Insert(0, FontName);
            }

            // Raised whether or not the value changed, so bindings always read the font resolved
            // above.
            OnPropertyChanged(nameof(FontName));

            // Per the labels, -1 and -2 select ByLayer and ByBlock; the other values are
            // hundredths of a millimetre, for example 25 is "0.25 mm".
            LineWeightOptions = new ObservableCollection<LineWeightOption>
            {
                new LineWeightOption(-1, "ByLayer"),
                new LineWeightOption(-2, "ByBlock"),
                new LineWeightOption(0, "0.00 mm"),
                new LineWeightOption(13, "0.13 mm"),
                new LineWeightOption(18, "0.18 mm"),
                new LineWeightOption(25, "0.25 mm"),
                new LineWeightOption(35, "0.35 mm"),
                new LineWeightOption(50, "0.50 mm"),
                new LineWeightOption(70, "0.70 mm"),
                new LineWeightOption(100, "1.00 mm")
            };

            SaveAndCloseCommand = new RelayCommand(ExecuteSaveAndClose);
            // Closes without calling UpdateSettings, so the stored settings stay as they were.
            CancelCommand = new RelayCommand(_ => RequestClose?.Invoke(this, EventArgs.Empty));

            IncrementVpLineTypeScaleCommand = new RelayCommand(_ => VpLineTypeScale += ScaleSpinnerStep);
            // Disabled once the scale is at or below 0.01, the lowest value the setter keeps.
            DecrementVpLineTypeScaleCommand = new RelayCommand(_ => VpLineTypeScale -= ScaleSpinnerStep, _ => VpLineTypeScale > 0.01d);

            IncrementMasterLineTypeScaleCommand = new RelayCommand(_ => MasterLineTypeScale += ScaleSpinnerStep);
            DecrementMasterLineTypeScaleCommand = new RelayCommand(_ => MasterLineTypeScale -= ScaleSpinnerStep, _ => MasterLineTypeScale > 0.01d);

            IncrementHatchPatternScaleCommand = new RelayCommand(_ => HatchPatternScale += ScaleSpinnerStep);
            DecrementHatchPatternScaleCommand = new RelayCommand(_ => HatchPatternScale -= ScaleSpinnerStep, _ => HatchPatternScale > 0.01d);

            // Fills the license panel once at construction; callers can run it again to pick up a
            // newer snapshot.
            RefreshLicenseInfo();
        }

        // --- Licensing edition discriminators ---

        public bool IsKeyLicensedEdition   => BatchLayoutGeneratorPro.Abstractions.HostServices.LicenseManager != null;
        /// <summary>
        /// Both flags test the same field, so exactly one of them is true at any moment.
        /// </summary>
        public bool IsStoreLicensedEdition => BatchLayoutGeneratorPro.Abstractions.HostServices.LicenseManager == null;

        // --- License info properties bound by the License GroupBox ---

        public string LicenseSourceText
        {
            get => _licenseSourceText;
            private set { if (_licenseSourceText != value) { _licenseSourceText = value; OnPropertyChanged(); } }
        }

        public string LicenseStatusText
        {
            get => _licenseStatusText;
            private set { if (_licenseStatusText != value) { _licenseStatusText = value; OnPropertyChanged(); } }
        }

        public string LicenseKeyText
        {
            get => _licenseKeyText;
            private set { if (_licenseKeyText != value) { _licenseKeyText = value; OnPropertyChanged(); } }
        }

        public string LicenseExpiryText
        {
            get => _licenseExpiryText;
            private set { if (_licenseExpiryText != value) { _licenseExpiryText = value; OnPropertyChanged(); } }
        }

        public string LicenseUsageText
        {
            get => _licenseUsageText;
            private set { if (_licenseUsageText != value) { _licenseUsageText = value; OnPropertyChanged(); } }
        }

        public string LicenseRenewNotice
        {
            get => _licenseRenewNotice;
            private set { if (_licenseRenewNotice != value) { _licenseRenewNotice = value; OnPropertyChanged(); } }
        }

        public bool CanDeactivateLicense
        {
            get => _canDeactivateLicense;
            private set { if (_canDeactivateLicense != value) { _canDeactivateLicense = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Refreshes every license display string from the live snapshot.
        /// No-op for Store-licensed site builds (the Activation GroupBox is hidden there).
        /// </summary>
        public void RefreshLicenseInfo()
        {
            var mgr = BatchLayoutGeneratorPro.Abstractions.HostServices.LicenseManager;
            if (mgr is null) return;

            var snap = mgr.GetSnapshot();

            // Statuses not listed here fall to "Invalid".
            LicenseStatusText = snap.Status switch
            {
                BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Valid          => "Active",
                BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Expired        => "Expired",
                BatchLayoutGeneratorPro.Abstractions.LicenseStatus.NotActivated   => "Not activated",
                BatchLayoutGeneratorPro.Abstractions.LicenseStatus.OfflineGrace   => "Needs online validation",
                _                                                                 => "Invalid",
            };

            LicenseKeyText = snap.MaskedKey ?? "—";

            // Shown as a local date in "dd MMM yyyy" using the invariant culture. With no expiry,
            // a not-activated license shows a dash and any other status shows "No expiry".
            LicenseExpiryText = snap.ExpiresAtUtc.HasValue
                ? snap.ExpiresAtUtc.Value.ToLocalTime().ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)
                : snap.Status == BatchLayoutGeneratorPro.Abstractions.LicenseStatus.NotActivated ? "—" : "No expiry";

            // Shown only when both counts are present; usage 2 and limit 3 give "2 of 3
            // activations used".
            LicenseUsageText = (snap.ActivationUsage is { } used && snap.ActivationLimit is { } cap)
                ? $"{snap.ActivationUsage} of {snap.ActivationLimit} activations used"
                : "—";

            // Empty for every status except Expired, so the notice disappears after a renewal and
            // a refresh.
            LicenseRenewNotice = snap.Status == BatchLayoutGeneratorPro.Abstractions.LicenseStatus.Expired
                ? "Subscription expired — renew at https://plugin-vendor.example/en/plugins/batch-layout-generator-pro"
                : string.Empty;

            // Deactivation stays available for Expired, OfflineGrace and invalid states, and is
            // blocked only when nothing is activated.
            CanDeactivateLicense = snap.Status != BatchLayoutGeneratorPro.Abstractions.LicenseStatus.NotActivated;

            // Returns early with fixed text, so neither the expiry clause nor the seat clause is
            // built.
            if (snap.Status == BatchLayoutGeneratorPro.Abstractions.LicenseStatus.NotActivated)
            {
                LicenseSourceText = "Licensed by key — not activated on this machine";
                return;
            }

            var expiryClause = snap.ExpiresAtUtc.HasValue
                ? "expires " + snap.ExpiresAtUtc.Value.ToLocalTime().ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)
                : "no expiry";
            var seatClause = (snap.ActivationUsage is { } seatsUsed && snap.ActivationLimit is { } seatLimit)
                ? $", {seatsUsed} of {seatLimit} machines"
                : string.Empty;

            // With an expiry and 1 of 2 seats, the result is "Licensed by key — expires <date>, 1
            // of 2 machines"; without seat counts the seat clause is left out.
            LicenseSourceText = $"Licensed by key — {expiryClause}{seatClause}";
        }

        public ObservableCollection<string> LineTypeOptions { get; }
        public ObservableCollection<string> HatchPatternOptions { get; }
        public ObservableCollection<AciColorOption> CommonColors { get; }
        public ObservableCollection<LineWeightOption> LineWeightOptions { get; }
        public ObservableCollection<string> AvailableFonts { get; }

        /// <summary>
        /// Looks up TextColor among CommonColors. An index missing from that list, such as 42,
        /// falls back to "#00FFFF", the same colour as the cyan entry (index 4).
        /// </summary>
        public string PreviewColorBrush
            => CommonColors.FirstOrDefault(c => c.Value == TextColor)?.HexColor ?? "#00FFFF";

        /// <summary>
        /// Set to true by the three scale setters and cleared in ExecuteSaveAndClose.
        /// </summary>
        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            private set
            {
                if (_hasUnsavedChanges != value)
                {
                    _hasUnsavedChanges = value;
                    OnPropertyChanged(nameof(HasUnsavedChanges));
                }
            }
        }

        public string FontName
        {
            get => _draft.FontName;
            set
            {
                if (_draft.FontName == value) return;
                // The equality check runs before null is turned into an empty string, so assigning
                // null when the font is already empty still counts as a change.
                _draft.FontName = value ?? string.Empty;
                OnPropertyChanged();
            }
        }

        public double TextHeight
        {
            get => _draft.TextHeight;
            set
            {
                // Values that differ by no more than double.Epsilon count as equal, and no
                // notification is raised.
                if (Math.Abs(_draft.TextHeight - value) <= double.Epsilon) return;
                _draft.TextHeight = value;
                OnPropertyChanged();
            }
        }

        public short TextColor
        {
            get => _draft.TextColor;
            set
            {
                if (_draft.TextColor == value) return;
                _draft.TextColor = value;
                OnPropertyChanged();
                // The preview brush is derived from TextColor, so it is raised as well.
                OnPropertyChanged(nameof(PreviewColorBrush));
            }
        }

        public bool IsBold
        {
            get => _draft.IsBold;
            set
            {
                if (_draft.IsBold == value) return;
                _draft.IsBold = value;
                OnPropertyChanged();
            }
        }

        public bool IsItalic
        {
            get => _draft.IsItalic;
            set
            {
                if (_draft.IsItalic == value) return;
                _draft.IsItalic = value;
                OnPropertyChanged();
            }
        }

        public bool ShowRole
        {
            get => _draft.ShowRole;
            set
            {
                if (_draft.ShowRole == value) return;
                _draft.ShowRole = value;
                OnPropertyChanged();
                // Each Show flag setter also raises LabelPreview, because the preview is rebuilt
                // from all of these flags.
                OnPropertyChanged(nameof(LabelPreview));
            }
        }

        public bool ShowPageNumber
        {
            get => _draft.ShowPageNumber;
            set
            {
                if (_draft.ShowPageNumber == value) return;
                _draft.ShowPageNumber = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(LabelPreview));
            }
        }

        public bool ShowAssemblyName
        {
            get => _draft.ShowAssemblyName;
            set
            {
                if (_draft.ShowAssemblyName == value) return;
                _draft.ShowAssemblyName = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(LabelPreview));
            }
        }

        public bool ShowPageName
        {
            get => _draft.ShowPageName;
            set
            {
                if (_draft.ShowPageName == value) return;
                _draft.ShowPageName = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(LabelPreview));
            }
        }

        public bool ShowScale
        {
            get => _draft.ShowScale;
            set
            {
                if (_draft.ShowScale == value) return;
                _draft.ShowScale = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(LabelPreview));
            }
        }

        public bool ShowRepeatTag
        {
            get => _draft.ShowRepeatTag;
            set
            {
                if (_draft.ShowRepeatTag == value) return;
                _draft.ShowRepeatTag = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(LabelPreview));
            }
        }

        public bool ShowHatchTag
        {
            get => _draft.ShowHatchTag;
            set
            {
                if (_draft.ShowHatchTag == value) return;
                _draft.ShowHatchTag = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(LabelPreview));
            }
        }

        /// <summary>
        /// Uses fixed sample values. With every flag on except the tags, the result is "VP: Pg 1 |
        /// Sample Assembly | Layout-01 | Plan View | 1:500", where 1 / 0.002 = 500.
        /// </summary>
        public string LabelPreview
            => ComposeLabel(
                pageNumber: 1,
                roleLabel: "Plan View",
                customScale: 0.002,
                assemblyName: "Sample Assembly",
                pageName: "Layout-01",
                showRole: ShowRole,
                showPageNumber: ShowPageNumber,
                showScale: ShowScale,
                showAssemblyName: ShowAssemblyName,
                showPageName: ShowPageName,
                showRepeatTag: ShowRepeatTag,
                showHatchTag: ShowHatchTag);

        public short VpColor
        {
            get => _draft.VpColor;
            set
            {
                if (_draft.VpColor == value) return;
                _draft.VpColor = value;
                OnPropertyChanged();
            }
        }

        public int VpLineWeight
        {
            get => _draft.VpLineWeight;
            set
            {
                if (_draft.VpLineWeight == value) return;
                _draft.VpLineWeight = value;
                OnPropertyChanged();
            }
        }

        public string VpLineType
        {
            get => _draft.VpLineType;
            set
            {
                if (_draft.VpLineType == value) return;
                // A null line type is stored as "Continuous".
                _draft.VpLineType = value ?? "Continuous";
                OnPropertyChanged();
            }
        }

        public double VpLineTypeScale
        {
            get => _draft.VpLineTypeScale;
            set
            {
                // Values below 0.01, including zero and negative numbers, are stored as 0.01.
                var normalized = value < 0.01d ? 0.01d : value;
                if (Math.Abs(_draft.VpLineTypeScale - normalized) <= double.Epsilon)
                {
                    return;
                }

                _draft.VpLineTypeScale = normalized;
                OnPropertyChanged();
                // Only the scale setters raise this flag.
                HasUnsavedChanges = true;
            }
        }

        public short MasterColor
        {
            get => _draft.MasterColor;
            set
            {
                if (_draft.MasterColor == value) return;
                _draft.MasterColor = value;
                OnPropertyChanged();
            }
        }

        public int MasterLineWeight
        {
            get => _draft.MasterLineWeight;
            set
            {
                if (_draft.MasterLineWeight == value) return;
                _draft.MasterLineWeight = value;
                OnPropertyChanged();
            }
        }

        public string MasterLineType
        {
            get => _draft.MasterLineType;
            set
            {
                if (_draft.MasterLineType == value) return;
                _draft.MasterLineType = value ?? "Continuous";
                OnPropertyChanged();
            }
        }

        public double MasterLineTypeScale
        {
            get => _draft.MasterLineTypeScale;
            set
            {
                // Uses the same 0.01 lower bound as the viewport scale.
                var normalized = value < 0.01d ? 0.01d : value;
                if (Math.Abs(_draft.MasterLineTypeScale - normalized) <= double.Epsilon)
                {
                    return;
                }

                _draft.MasterLineTypeScale = normalized;
                OnPropertyChanged();
                HasUnsavedChanges = true;
            }
        }

        public string HatchPattern
        {
            get => _draft.HatchPattern;
            set
            {
                if (_draft.HatchPattern == value) return;
                // A null pattern is stored as "SOLID".
                _draft.HatchPattern = value ?? "SOLID";
                OnPropertyChanged();
            }
        }

        public short HatchColor
        {
            get => _draft.HatchColor;
            set
            {
                if (_draft.HatchColor == value) return;
                _draft.HatchColor = value;
                OnPropertyChanged();
            }
        }

        public double HatchPatternScale
        {
            get => _draft.HatchPatternScale;
            set
            {
                // Uses the same 0.01 lower bound as the line type scales.
                var normalized = value < 0.01d ? 0.01d : value;
                if (Math.Abs(_draft.HatchPatternScale - normalized) <= double.Epsilon)
                {
                    return;
                }

                _draft.HatchPatternScale = normalized;
                OnPropertyChanged();
                HasUnsavedChanges = true;
            }
        }

        public byte HatchTransparency
        {
            get => _draft.HatchTransparency;
            set
            {
                // Upper bound only, since a byte is never negative; for example 120 is stored as
                // 90.
                var clamped = value > 90 ? (byte)90 : value;
                if (_draft.HatchTransparency == clamped)
                {
                    return;
                }

                _draft.HatchTransparency = clamped;
                OnPropertyChanged();
            }
        }

        public ICommand SaveAndCloseCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand IncrementVpLineTypeScaleCommand { get; }
        public ICommand DecrementVpLineTypeScaleCommand { get; }
        public ICommand IncrementMasterLineTypeScaleCommand { get; }
        public ICommand DecrementMasterLineTypeScaleCommand { get; }
        public ICommand IncrementHatchPatternScaleCommand { get; }
        public ICommand DecrementHatchPatternScaleCommand { get; }

        private void ExecuteSaveAndClose(object _)
        {
            // Refresh and regen run only when the store reports success, and they use the store's
            // settings after the update rather than the draft.
            if (GlobalSettingsStore.Instance.UpdateSettings(_draft))
            {
                // If no drawing is open, the refresh is skipped and the save still counts.
                var doc = BatchLayoutGeneratorPro.Abstractions.HostServices.App.ActiveDocument;
                if (doc != null)
                {
                    try
                    {
                        ViewportHelpers.RefreshLayoutStyles(doc, GlobalSettingsStore.Instance.Settings);
                        doc.Editor.Regen();
                    }
                    catch (Exception)
                    {
                        // Settings UI must remain usable even when AutoCAD command/regen is blocked.
                    }
                }
            }

            // The flag is cleared and the window closes even when UpdateSettings returns false.
            HasUnsavedChanges = false;
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each option is a colour index, a label and a hex swatch used by PreviewColorBrush; the
        /// four indices 251 to 254 share the label "Grey".
        /// </summary>
        private static IReadOnlyList<AciColorOption> GetStandardColors()
        {
            return new[]
            {
                new AciColorOption(1,   "Red",         "#FF0000"),
                new AciColorOption(2,   "Yellow",      "#FFFF00"),
                new AciColorOption(3,   "Green",       "#00FF00"),
                new AciColorOption(4,   "Cyan",        "#00FFFF"),
                new AciColorOption(5,   "Blue",        "#0000FF"),
                new AciColorOption(6,   "Magenta",     "#FF00FF"),
                new AciColorOption(7,   "White/Black", "#FFFFFF"),
                new AciColorOption(8,   "Dark Grey",   "#808080"),
                new AciColorOption(9,   "Light Grey",  "#C0C0C0"),
                new AciColorOption(30,  "Orange",      "#FF7F00"),
                new AciColorOption(150, "Blue-Grey",   "#6B8E9F"),
                new AciColorOption(250, "Charcoal",    "#333333"),
                new AciColorOption(251, "Grey",        "#505050"),
                new AciColorOption(252, "Grey",        "#696969"),
                new AciColorOption(253, "Grey",        "#828282"),
                new AciColorOption(254, "Grey",        "#9B9B9B")
            };
        }

        /// <summary>
        /// Builds a viewport label from the optional pieces in a fixed order: assembly name, page
        /// name, role, then scale. The page number decides which separator is used, and tags are
        /// added at the end.
        /// </summary>
        public static string ComposeLabel(
            int pageNumber,
            string roleLabel,
            double customScale,
            string assemblyName,
            string pageName,
            bool showRole,
            bool showPageNumber,
            bool showScale,
            bool showAssemblyName,
            bool showPageName,
            bool showRepeatTag = false,
            bool showHatchTag = false)
        {
            // Capacity 4 matches the four optional pieces.
            var pieces = new List<string>(4);

            // Blank strings are skipped even when their flag is set.
            if (showAssemblyName && !string.IsNullOrWhiteSpace(assemblyName))
            {
                pieces.Add(assemblyName);
            }

            if (showPageName && !string.IsNullOrWhiteSpace(pageName))
            {
                pieces.Add(pageName);
            }

            if (showRole && !string.IsNullOrWhiteSpace(roleLabel))
            {
                pieces.Add(roleLabel);
            }

            // The scale has no blank check and is added whenever its flag is set.
            if (showScale)
            {
                pieces.Add(FormatScale(customScale));
            }

            string left;
            // With a page number, pieces follow "VP: Pg n" and are separated by " | ". Without it
            // they are joined by " - ", and an empty list gives just "VP"; for example, role alone
            // gives "Plan View".
            if (showPageNumber)
            {
                var right = string.Join(" | ", pieces);
                left = pieces.Count > 0
                    ? $"VP: Pg {pageNumber} | {right}"
                    : $"VP: Pg {pageNumber}";
            }
            else
            {
                left = pieces.Count > 0 ? string.Join(" - ", pieces) : "VP";
            }

            // Tags always come after the text, REPEAT before HATCH, so "VP" with both becomes "VP
            // [REPEAT] [HATCH]".
            if (showRepeatTag)
            {
                left += " [REPEAT]";
            }

            if (showHatchTag)
            {
                left += " [HATCH]";
            }

            return left;
        }

        private static string FormatScale(double customScale)
        {
            // Zero or a negative scale is shown as "Fit", which also avoids dividing by zero.
            if (customScale <= 0)
            {
                return "Fit";
            }

            var drawingUnits = 1.0 / customScale;
            // The ratio is rounded with Math.Round's default round-half-to-even. For example,
            // 0.004 gives "1:250" and 0.3 (3.33) gives "1:3".
            return "1:" + Math.Round(drawingUnits).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// ToString returns the label, so list controls show a readable name without an item
        /// template.
        /// </summary>
        public sealed class AciColorOption
        {
            public short Value { get; }
            public string Label { get; }
            public string HexColor { get; }

            public AciColorOption(short value, string label, string hexColor)
            {
                Value = value;
                Label = label;
                HexColor = hexColor;
            }

            public override string ToString() => Label;
        }

        /// <summary>
        /// Value holds the numeric code from the constructor list, and ToString returns the label
        /// for display.
        /// </summary>
        public sealed class LineWeightOption
        {
            public int Value { get; }
            public string Label { get; }

            public LineWeightOption(int value, string label)
            {
                Value = value;
                Label = label;
            }

            public override string ToString() => Label;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so dependent properties must be
        /// raised by passing their names explicitly.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
