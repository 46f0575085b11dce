/*
 * Drives a batch-export dialog for layouts. The naming controls (search/replace, prefix, suffix
 * and numbering) rewrite the ExportFileName of selected layouts through ApplyLivePreview, and
 * RunValidation then sets each layout's IsValid and ErrorMessage. Every change to a naming
 * control, a layout's file name or the collection ends in RunValidation and
 * CommandManager.InvalidateRequerySuggested, so Export and Reset re-check whether they are
 * enabled. Handlers on the collection and on each item keep validation current when items are
 * edited, added or replaced. Export itself only raises ExportRequested, and the class never
 * assigns IsExporting or the progress properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Input;
using BatchLayoutGeneratorPro.Infrastructure;
using BatchLayoutGeneratorPro.Models;

namespace BatchLayoutGeneratorPro.ViewModels
{
    public sealed class ExportLayoutViewModel : INotifyPropertyChanged
    {
        // ---------- backing fields ----------

        private string _searchText = string.Empty;
        private string _replaceText = string.Empty;
        private string _prefixText = string.Empty;
        private string _suffixText = string.Empty;
        private int _startNumber = 1;
        private int _increment = 1;
        /// <summary>
        /// When true, ApplyLivePreview returns at once. ExecuteReset and ReloadLayouts set it while
        /// clearing several controls, so names are not recomputed after each single change.
        /// </summary>
        private bool _suppressLivePreview;
        private NumberingPosition _numberingPosition;
        private string _outputDirectory = string.Empty;
        private bool _isExporting;
        private int _exportProgress;
        private int _exportTotal;
        private string _exportProgressText = string.Empty;

        /// <summary>
        /// Characters that RunValidation rejects in a file name, in addition to any control
        /// character.
        /// </summary>
        private const string IllegalFileNameChars = "<>:\"/\\|?*";

        // ---------- construction ----------

        public ExportLayoutViewModel()
        {
            // The parameterless constructor fills the list with four fixed items whose ObjectIds
            // are Null.
            Layouts = new ObservableCollection<ExportLayoutItem>
            {
                new ExportLayoutItem(Autodesk.AutoCAD.DatabaseServices.ObjectId.Null, "Plan-Sheet-01"),
                new ExportLayoutItem(Autodesk.AutoCAD.DatabaseServices.ObjectId.Null, "Plan-Sheet-02"),
                new ExportLayoutItem(Autodesk.AutoCAD.DatabaseServices.ObjectId.Null, "Profile-Sheet-01"),
                new ExportLayoutItem(Autodesk.AutoCAD.DatabaseServices.ObjectId.Null, "XS-Sheet-01")
            };
            // RunValidation runs last so that every item has IsValid and ErrorMessage set before
            // anything binds; an item with an empty name, for example, is flagged at once.
            InitialiseCommands();
            WireLayoutValidationHandlers();
            RunValidation();
        }

        public ExportLayoutViewModel(IEnumerable<ExportLayoutItem> layouts)
        {
            if (layouts == null)
                throw new ArgumentNullException(nameof(layouts));

            // The incoming sequence is copied into a new collection, so later changes to the
            // source enumerable are not seen here.
            Layouts = new ObservableCollection<ExportLayoutItem>(layouts);
            InitialiseCommands();
            WireLayoutValidationHandlers();
            RunValidation();
        }

        // ---------- properties ----------

        public ObservableCollection<ExportLayoutItem> Layouts { get; }

        public string OutputDirectory
        {
            get => _outputDirectory;
            set
            {
                // SetField returns false when the value is unchanged, so nothing further happens;
                // null is stored as an empty string.
                if (!SetField(ref _outputDirectory, value ?? string.Empty))
                    return;

                // Export's CanExecute depends on OutputDirectory being non-blank, so WPF is asked
                // to re-query it.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Each naming setter rebuilds the preview only when the value really changed.
        /// </summary>
        public string SearchText { get => _searchText; set { if (!SetField(ref _searchText, value ?? string.Empty)) return; ApplyLivePreview(); } }
        public string ReplaceText { get => _replaceText; set { if (!SetField(ref _replaceText, value ?? string.Empty)) return; ApplyLivePreview(); } }
        public string PrefixText { get => _prefixText; set { if (!SetField(ref _prefixText, value ?? string.Empty)) return; ApplyLivePreview(); } }
        public string SuffixText { get => _suffixText; set { if (!SetField(ref _suffixText, value ?? string.Empty)) return; ApplyLivePreview(); } }
        public int StartNumber { get => _startNumber; set { if (!SetField(ref _startNumber, value)) return; ApplyLivePreview(); } }
        /// <summary>
        /// Values below 1 are clamped, so setting 0 or -5 stores 1. If Increment is already 1, the
        /// clamp makes SetField see no change and no preview runs.
        /// </summary>
        public int Increment { get => _increment; set { if (!SetField(ref _increment, Math.Max(1, value))) return; ApplyLivePreview(); } }
        public NumberingPosition NumberingPosition { get => _numberingPosition; set { if (!SetField(ref _numberingPosition, value)) return; ApplyLivePreview(); } }

        /// <summary>True while the export loop is running; disables buttons and shows the overlay.</summary>
        public bool IsExporting
        {
            get => _isExporting;
            set
            {
                if (!SetField(ref _isExporting, value))
                    return;

                // CanExecuteExport returns false while exporting, so commands are re-queried
                // whenever this flag flips.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>Number of layouts exported so far in the current batch.</summary>
        public int ExportProgress { get => _exportProgress; set => SetField(ref _exportProgress, value); }

        /// <summary>Total layouts queued for the current export batch.</summary>
        public int ExportTotal { get => _exportTotal; set => SetField(ref _exportTotal, value); }

        /// <summary>User-friendly progress label, e.g. "Exporting 3 of 12".</summary>
        public string ExportProgressText { get => _exportProgressText; set => SetField(ref _exportProgressText, value ?? string.Empty); }

        // ---------- commands ----------

        public ICommand BrowseDirectoryCommand { get; private set; }
        public ICommand ExportCommand { get; private set; }
        public ICommand ResetCommand { get; private set; }
        public ICommand IncrementStartNumberCommand { get; private set; }
        public ICommand DecrementStartNumberCommand { get; private set; }
        public ICommand IncrementStepCommand { get; private set; }
        public ICommand DecrementStepCommand { get; private set; }

        /// <summary>
        /// Raised by ExportCommand with a snapshot list of every layout, selected or not.
        /// </summary>
        public event EventHandler<IEnumerable<ExportLayoutItem>> ExportRequested;

        private void InitialiseCommands()
        {
            BrowseDirectoryCommand = new RelayCommand(ExecuteBrowseDirectory, null);
            ExportCommand = new RelayCommand(ExecuteExport, CanExecuteExport);
            ResetCommand = new RelayCommand(ExecuteReset, CanExecuteReset);
            // The step buttons go through the property setters, so each click triggers the live
            // preview. DecrementStepCommand is disabled at 1, which matches the clamp in
            // Increment.
            IncrementStartNumberCommand = new RelayCommand(_ => StartNumber += 1, null);
            DecrementStartNumberCommand = new RelayCommand(_ => StartNumber -= 1, null);
            IncrementStepCommand = new RelayCommand(_ => Increment += 1, null);
            DecrementStepCommand = new RelayCommand(_ => Increment -= 1, _ => Increment > 1);
        }

        private void ExecuteBrowseDirectory(object _)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select the output folder for exported layout DWG files",
                ShowNewFolderButton = true
            };

            // The dialog opens at the current folder only if that folder still exists; otherwise
            // it opens in My Documents.
            if (!string.IsNullOrWhiteSpace(OutputDirectory) && System.IO.Directory.Exists(OutputDirectory))
                dialog.SelectedPath = OutputDirectory;
            else
                dialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // Cancelling or returning a blank path leaves OutputDirectory unchanged.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                OutputDirectory = dialog.SelectedPath;
        }

        private bool CanExecuteExport(object _)
        {
            if (_isExporting)
                return false;

            if (string.IsNullOrWhiteSpace(OutputDirectory))
                return false;

            // Only selected layouts count. An invalid unselected layout does not block export, but
            // a single invalid selected layout does.
            var selected = Layouts.Where(l => l.IsSelected).ToList();
            if (selected.Count == 0)
                return false;

            return selected.All(l => l.IsValid);
        }

        private void ExecuteExport(object _)
        {
            ExportRequested?.Invoke(this, Layouts.ToList());
        }

        private bool CanExecuteReset(object _)
        {
            // Reset is offered when any file name differs from its layout name or any naming
            // control is off its default. The comparison is ordinal, so a case-only change counts.
            return Layouts.Any(l => !string.Equals(l.ExportFileName, l.OriginalLayoutName, StringComparison.Ordinal))
                   || !string.IsNullOrEmpty(_searchText)
                   || !string.IsNullOrEmpty(_replaceText)
                   || !string.IsNullOrEmpty(_prefixText)
                   || !string.IsNullOrEmpty(_suffixText)
                   || _startNumber != 1
                   || _increment != 1
                   || _numberingPosition != NumberingPosition.None;
        }

        private void ExecuteReset(object _)
        {
            // Without suppression, each of the seven setters below would rerun the preview against
            // half-cleared settings.
            _suppressLivePreview = true;
            try
            {
                SearchText = string.Empty;
                ReplaceText = string.Empty;
                PrefixText = string.Empty;
                SuffixText = string.Empty;
                StartNumber = 1;
                Increment = 1;
                NumberingPosition = NumberingPosition.None;
            }
            finally
            {
                // The finally block clears the flag even if a PropertyChanged handler throws
                // during a setter.
                _suppressLivePreview = false;
            }

            // Unlike the revert in ApplyLivePreview, this restores unselected layouts too.
            foreach (var layout in Layouts)
                layout.ExportFileName = layout.OriginalLayoutName;

            RunValidation();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Replaces the layout collection with fresh items and resets all derived state.
        /// Keeps the existing OutputDirectory.
        /// </summary>
        public void ReloadLayouts(IEnumerable<ExportLayoutItem> freshLayouts)
        {
            if (freshLayouts == null)
                throw new ArgumentNullException(nameof(freshLayouts));

            // Clear raises a Reset event, in which the handler cannot see the removed items, so
            // their handlers are removed first. Each Add wires its new item.
            foreach (var item in Layouts)
                item.PropertyChanged -= OnLayoutItemPropertyChanged;
            Layouts.Clear();
            foreach (var item in freshLayouts)
                Layouts.Add(item);

            // Re-wiring removes each handler before adding it, so items already wired by Add are
            // not subscribed twice.
            WireLayoutValidationHandlers();

            // This is the same suppressed reset as in ExecuteReset, but the file names come from
            // the fresh items rather than being restored.
            _suppressLivePreview = true;
            try
            {
                SearchText = string.Empty;
                ReplaceText = string.Empty;
                PrefixText = string.Empty;
                SuffixText = string.Empty;
                StartNumber = 1;
                Increment = 1;
                NumberingPosition = NumberingPosition.None;
            }
            finally
            {
                _suppressLivePreview = false;
            }

            RunValidation();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Recomputes the preview ExportFileName for every SELECTED layout based on
        /// the current naming controls. Non-selected layouts are left untouched.
        /// </summary>
        private void ApplyLivePreview()
        {
            if (_suppressLivePreview)
                return;

            // Renaming and numbering walk the selected layouts in collection order, so an
            // unselected layout uses up no number.
            var targets = Layouts.Where(l => l.IsSelected).ToList();

            bool anyActive =
                !string.IsNullOrEmpty(_searchText) ||
                !string.IsNullOrEmpty(_replaceText) ||
                !string.IsNullOrEmpty(_prefixText) ||
                !string.IsNullOrEmpty(_suffixText) ||
                _numberingPosition != NumberingPosition.None;

            if (!anyActive)
            {
                // Nothing to preview — revert selected items to original names.
                foreach (var item in targets)
                    item.ExportFileName = item.OriginalLayoutName;

                RunValidation();
                CommandManager.InvalidateRequerySuggested();
                return;
            }

            int runningNumber = _startNumber;

            foreach (var item in targets)
            {
                // Each name is rebuilt from OriginalLayoutName, so repeated previews do not stack
                // prefixes. The search text is escaped to a literal and matched ignoring case, and
                // '$' in the replacement is doubled so it stays literal. Searching 'sheet' with
                // replacement 'SHT' turns 'Plan-Sheet-01' into 'Plan-SHT-01'.
                string name = item.OriginalLayoutName;

                // 1. Search / Replace
                if (!string.IsNullOrEmpty(_searchText))
                    name = Regex.Replace(name, Regex.Escape(_searchText), _replaceText.Replace("$", "$$"), RegexOptions.IgnoreCase);

                // 2. Prefix / Suffix
                if (!string.IsNullOrEmpty(_prefixText)) name = _prefixText + name;
                if (!string.IsNullOrEmpty(_suffixText)) name = name + _suffixText;

                // 3. Numbering, zero-padded to the width of the last number used
                if (_numberingPosition != NumberingPosition.None)
                {
                    // The padding width comes from the largest number this batch will reach. Start
                    // 8, step 1 and 3 selected layouts give 10, which is width 2, so the names get
                    // 08, 09 and 10.
                    int lastNumberUsed = _startNumber + (targets.Count - 1) * _increment;
                    int width = lastNumberUsed.ToString().Length;
                    string numberText = runningNumber.ToString().PadLeft(width, '0');

                    // Numbers are applied after the prefix and suffix, so the Prefix position puts
                    // the number before the user's prefix, and any other position puts it after
                    // the suffix.
                    if (_numberingPosition == NumberingPosition.Prefix)
                        name = numberText + name;
                    else
                        name = name + numberText;

                    runningNumber += _increment;
                }

                // Assigning ExportFileName can reach OnLayoutItemPropertyChanged, which
                // revalidates for each item; the call below covers the whole batch once more.
                item.ExportFileName = name;
            }

            RunValidation();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Validates every layout's ExportFileName: flags empty, over-length,
        /// illegal characters, and duplicates (trimmed, case-insensitive).
        /// </summary>
        private void RunValidation()
        {
            // The first pass counts trimmed names case-insensitively across all layouts, selected
            // or not, so 'Sheet1 ' and 'sheet1' collide. Blank names are not counted.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in Layouts)
            {
                if (string.IsNullOrWhiteSpace(item.ExportFileName))
                    continue;

                string key = item.ExportFileName.Trim();
                counts.TryGetValue(key, out int current);
                counts[key] = current + 1;
            }

            var duplicateNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in counts)
            {
                if (kvp.Value > 1)
                    duplicateNames.Add(kvp.Key);
            }

            foreach (var item in Layouts)
            {
                string name = item.ExportFileName;

                // Checks run in the order empty, length, illegal character, duplicate, and only
                // the first failure is reported.
                if (string.IsNullOrWhiteSpace(name))
                {
                    item.IsValid = false;
                    item.ErrorMessage = "Export file name cannot be empty.";
                    continue;
                }

                // The 255-character limit applies to the untrimmed name.
                if (name.Length > 255)
                {
                    item.IsValid = false;
                    item.ErrorMessage = $"File name exceeds 255 characters ({name.Length}).";
                    continue;
                }

                char? offendingChar = null;
                foreach (char c in name)
                {
                    if (IllegalFileNameChars.IndexOf(c) >= 0)
                    {
                        offendingChar = c;
                        break;
                    }
                    if (c != ' ' && char.IsControl(c))
                    {
                        offendingChar = c;
                        break;
                    }
                }

                if (offendingChar != null)
                {
                    // Control characters are shown as two-digit hex, so a tab reads as \x09.
                    string shown = char.IsControl(offendingChar.Value)
                        ? $"\\x{(int)offendingChar.Value:X2}"
                        : offendingChar.Value.ToString();
                    item.IsValid = false;
                    item.ErrorMessage = $"Illegal character '{shown}' in file name.";
                    continue;
                }

                // This uses the same trimmed key as the counting pass, so every layout that shares
                // a name is flagged, not just the later ones.
                if (duplicateNames.Contains(name.Trim()))
                {
                    item.IsValid = false;
                    item.ErrorMessage = "Duplicate export file name.";
                    continue;
                }

                item.IsValid = true;
                item.ErrorMessage = string.Empty;
            }
        }

        /// <summary>
        /// Removing each handler before adding it makes this safe to call repeatedly without double
        /// subscriptions.
        /// </summary>
        private void WireLayoutValidationHandlers()
        {
            Layouts.CollectionChanged -= OnLayoutsCollectionChanged;
            Layouts.CollectionChanged += OnLayoutsCollectionChanged;

            foreach (var item in Layouts)
                WireItemValidationHandler(item);
        }

        private void WireItemValidationHandler(ExportLayoutItem item)
        {
            item.PropertyChanged -= OnLayoutItemPropertyChanged;
            item.PropertyChanged += OnLayoutItemPropertyChanged;
        }

        /// <summary>
        /// Only file-name changes need revalidation. A selection change only alters which layouts
        /// CanExecuteExport inspects, so it just re-queries commands.
        /// </summary>
        private void OnLayoutItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ExportLayoutItem.ExportFileName))
            {
                RunValidation();
            }

            if (e.PropertyName == nameof(ExportLayoutItem.ExportFileName) ||
                e.PropertyName == nameof(ExportLayoutItem.IsSelected))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Add and Remove events carry the affected items. A Reset event carries none, so all
        /// current items are re-wired instead.
        /// </summary>
        private void OnLayoutsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (ExportLayoutItem item in e.OldItems)
                    item.PropertyChanged -= OnLayoutItemPropertyChanged;
            }

            if (e.NewItems != null)
            {
                foreach (ExportLayoutItem item in e.NewItems)
                    WireItemValidationHandler(item);
            }

            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                foreach (var item in Layouts)
                    WireItemValidationHandler(item);
            }

            RunValidation();
            CommandManager.InvalidateRequerySuggested();
        }

        // ---------- INotifyPropertyChanged ----------

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Uses object.Equals, so strings compare by value. CallerMemberName supplies the property
        /// name for the notification.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }
}
