// ViewModels/AssemblyRowViewModel.cs
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using BatchLayoutGeneratorPro.Models;

namespace BatchLayoutGeneratorPro.ViewModels
{
    /// <summary>
    /// Lightweight view-model wrapper around <see cref="LayoutAssembly"/>.
    /// Used by the Assembly Manager grid to drive ItemsSource binding without
    /// leaking UI concerns back into the domain models.
    /// </summary>
    public sealed class AssemblyRowViewModel : INotifyPropertyChanged
    {
        // ─────────────────────────────────────────────────────────────────────
        // BACKING MODEL
        // ─────────────────────────────────────────────────────────────────────
        private readonly LayoutAssembly _model;
        private readonly Action _onDirty;   // called whenever a property changes

        // ─────────────────────────────────────────────────────────────────────
        // MUTABLE FIELDS (mirrored from model; published via INPC)
        // ─────────────────────────────────────────────────────────────────────
        private string _name;
        private string _dwtPath;
        private string _description;
        private string _pageNamingPattern;
        private bool _isActive;

        // Publish-only collection counts (not stored on model)
        private int _pendingPageCount;

        // ─────────────────────────────────────────────────────────────────────
        // CONSTRUCTOR
        // ─────────────────────────────────────────────────────────────────────
        /// <param name="model">The wrapped assembly model.</param>
        /// <param name="onDirty">Called after each property change (e.g. to mark session dirty).</param>
        public AssemblyRowViewModel(LayoutAssembly model, Action onDirty = null)
        {
            // A null model throws at once, because every property reads through _model.
            _model = model ?? throw new ArgumentNullException(nameof(model));
            // The callback is optional. NotifyDirty does nothing when it is null.
            _onDirty = onDirty;

            // Initialise mirrored fields from model
            _name = model.Name ?? string.Empty;
            _dwtPath = model.DWTPath ?? string.Empty;
            _description = model.Description ?? string.Empty;
            // This default must match the one in the PageNamingPattern setter, so that a missing
            // pattern and a cleared pattern behave the same way.
            _pageNamingPattern = model.PageNamingPattern ?? "{1}-{0:D3}";
            _isActive = model.IsActive;
            // A null page list counts as zero pages.
            _pendingPageCount = model.PageList?.Count ?? 0;
        }

        // ─────────────────────────────────────────────────────────────────────
        // PUBLIC READ-ONLY PROPERTIES
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>Stable GUID — used as RadioButton GroupName.</summary>
        public Guid AssemblyId => _model.AssemblyId;

        // ── Text properties (editable via TextBox) ────────────────────────

        public string Name
        {
            get => _name;
            set
            {
                // Returns early when the value is unchanged, so re-typing the same text neither
                // marks the model modified nor calls the dirty callback. The model is updated
                // before NotifyDirty so the callback sees the new value.
                if (!SetField(ref _name, value ?? string.Empty))
                    return;
                _model.Name = _name;
                _model.MarkModified();
                NotifyDirty();
            }
        }

        public string DWTPath
        {
            get => _dwtPath;
            set
            {
                // A null value is stored as an empty string, which makes the row fall back to the
                // current drawing as its source.
                if (!SetField(ref _dwtPath, value ?? string.Empty))
                    return;
                _model.DWTPath = _dwtPath;
                _model.MarkModified();

                // Notify all dependent computed properties
                OnPropertyChanged(nameof(SourceDisplayText));
                OnPropertyChanged(nameof(IsSourceCurrentDwg));
                // IsSourceValid calls File.Exists on every read, so each notification here checks
                // the disk again.
                OnPropertyChanged(nameof(IsSourceValid));
                OnPropertyChanged(nameof(IsSourceMissing));
                OnPropertyChanged(nameof(SourceStatusText));
                OnPropertyChanged(nameof(SourceStatusTooltip));
                NotifyDirty();
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                if (!SetField(ref _description, value ?? string.Empty))
                    return;
                _model.Description = _description;
                _model.MarkModified();
                NotifyDirty();
            }
        }

        public string PageNamingPattern
        {
            get => _pageNamingPattern;
            set
            {
                // A null value resets to the same default pattern the constructor uses. With an
                // int as argument 0, {0:D3} zero-pads it to three digits, so 7 becomes "007".
                if (!SetField(ref _pageNamingPattern, value ?? "{1}-{0:D3}"))
                    return;
                _model.PageNamingPattern = _pageNamingPattern;
                _model.MarkModified();
                NotifyDirty();
            }
        }

        // ── Radio-button bool (TwoWay binds to RadioButton.IsChecked) ─────

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (!SetField(ref _isActive, value))
                    return;
                _model.IsActive = _isActive;
                _model.MarkModified();
                NotifyDirty();
            }
        }

        // ── Source status indicators (for the source panel) ───────────────

        /// <summary>True when the assembly uses the current active DWG as its source.</summary>
        public bool IsSourceCurrentDwg => string.IsNullOrWhiteSpace(_dwtPath);

        /// <summary>
        /// Display text for the source path label.
        /// Shows "(Current DWG)" or just the file name — never the full path,
        /// which can be very long and clutters the palette.
        /// </summary>
        public string SourceDisplayText =>
            !string.IsNullOrWhiteSpace(_dwtPath)
                ? Path.GetFileName(_dwtPath)    // just "ARCH_B.dwt"
                : "(Current DWG)";

        /// <summary>True when the assembly has no external source or that file exists on disk.</summary>
        public bool IsSourceValid =>
            string.IsNullOrWhiteSpace(_dwtPath) || File.Exists(_dwtPath);

        /// <summary>Opposite of <see cref="IsSourceValid"/> — used for visibility binding.</summary>
        public bool IsSourceMissing => !IsSourceValid;

        /// <summary>
        /// Short status label shown in the source label.
        /// </summary>
        public string SourceStatusText
        {
            get
            {
                // A path that is only whitespace counts as no path, which matches
                // IsSourceCurrentDwg.
                if (!string.IsNullOrWhiteSpace(_dwtPath))
                    return IsSourceValid ? "✓  File" : "⚠  Missing";
                return "✓  DWG";
            }
        }

        /// <summary>
        /// Full tooltip text shown on hover over the status label,
        /// giving the user the complete file path and status details.
        /// </summary>
        public string SourceStatusTooltip
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_dwtPath))
                {
                    return IsSourceValid
                        ? $"File found:\n{_dwtPath}"
                        : $"File NOT found:\n{_dwtPath}";
                }
                return "Source: current active drawing.  No external file required.";
            }
        }

        // ── Summary counts (read-only, published for status bar) ──────────

        public int PendingPageCount
        {
            get => _pendingPageCount;
            // This setter only publishes the count. It does not write to the model or call the
            // dirty callback.
            set => SetField(ref _pendingPageCount, value);
        }

        public int TotalViewportCount => _model.TotalViewportCount;

        /// <summary>
        /// The stored time is UTC and is converted to the machine's local time only for display.
        /// </summary>
        public string LastGeneratedDisplay =>
            _model.LastGeneratedUtc.HasValue
                ? _model.LastGeneratedUtc.Value.ToLocalTime().ToString("yyyy-MM-dd  HH:mm")
                : "Never generated";

        // ─────────────────────────────────────────────────────────────────────
        // NAVIGATION
        // ─────────────────────────────────────────────────────────────────────

        public LayoutAssembly GetModel() => _model;

        /// <summary>Refresh counts after generation or page changes.</summary>
        public void RefreshCounts()
        {
            // This bypasses SetField, so both notifications are raised even when the count is
            // unchanged. TotalViewportCount has no backing field and is read live from the model,
            // so only an explicit notification refreshes it.
            _pendingPageCount = _model.PageList?.Count ?? 0;
            OnPropertyChanged(nameof(PendingPageCount));
            OnPropertyChanged(nameof(TotalViewportCount));
        }

        // ─────────────────────────────────────────────────────────────────────
        // INotifyPropertyChanged
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Raised when a bound property changes so WPF framework can
        /// update the UI.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // The static Equals compares strings by value, so an identical string raises no
            // notification. Ints and bools are boxed for the comparison.
            if (Equals(field, value)) return false;
            field = value;
            // The name is the calling property's name, supplied by CallerMemberName, so SetField
            // must be called directly from the property setter.
            OnPropertyChanged(name);
            return true;
        }

        private void NotifyDirty() => _onDirty?.Invoke();
    }
}
