using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using App.Licensing;
using BatchLayoutGeneratorPro.Infrastructure;
using BatchLayoutGeneratorPro.Models;

namespace BatchLayoutGeneratorPro.ViewModels
{
    /// <summary>
    /// ViewModel for the Assembly Manager window.
    ///
    /// Persists static layout assemblies to the drawing via LayoutStore and
    /// syncs assembly names on existing Smart Block members via ViewportHelpers.
    ///
    /// Source File features:
    ///   • "Current Drawing" radio — loads layout names from the live drawing database.
    ///   • "External File" radio    — BrowseSourceFile opens an OpenFileDialog
    ///                                filtered to .dwt/.dwg; LoadLayoutsFromExternalFile
    ///                                opens that file with a side AutoCAD Database
    ///                                to read its DBDictionary layout names.
    ///   • Selected layouts are stored as the assembly's PageList when the selection
    ///     changes or the assemblies are saved.
    ///
    /// Design-time mode (HostDatabase == null):
    ///   The XAML-designer / no-drawing scenario.  Sample data is loaded so the UI
    ///   renders correctly and the window can be opened without an AutoCAD session.
    ///   Save only closes the window and Load Layouts is disabled in design mode.
    /// </summary>
    public sealed class AssemblyManagerViewModel : INotifyPropertyChanged
    {
        // ----------------------------------------------------------------
        // Private fields
        // ----------------------------------------------------------------

        private readonly Database _db;

        /// <summary>
        /// Rows wrap the LayoutAssembly models; the list order here is the order passed to
        /// LayoutStore.SaveAssemblies, so MoveUp/MoveDown change the saved order.
        /// </summary>
        private ObservableCollection<AssemblyRowViewModel> _assemblies;
        private string _statusMessage = string.Empty;
        private bool _isStatusError;
        private bool _isStatusSuccess;
        private bool _hasUnsavedChanges;
        private bool _isSourceCurrentDwg = true;
        private string _externalSourcePath = string.Empty;
        private AssemblyRowViewModel? _selectedAssembly;

        /// <summary>Layout items loaded from the current drawing or an external file.</summary>
        private ObservableCollection<LayoutSelectionItem> _availableLayouts;

        // ----------------------------------------------------------------
        // Constructors
        // ----------------------------------------------------------------

        /// <summary>Design-time constructor — no drawing is loaded.</summary>
        public AssemblyManagerViewModel()
        {
            // Design-time marker: every database-dependent path checks _db for null. Here that
            // means Load Layouts is disabled and Save only closes.
            _db = null!;
            _assemblies = new ObservableCollection<AssemblyRowViewModel>
            {
                new AssemblyRowViewModel(new LayoutAssembly("Plan and Profile – Mainline",
                    @"C:\CAD\Standards\Templates\PP_A1_Landscape.dwt", "{1}-{0:D3}"), null),
                new AssemblyRowViewModel(new LayoutAssembly("Cross Sections – Ch 0+000 to 5+000",
                    string.Empty, "{1}-{0:D3}"), null),
            };
            _availableLayouts = new ObservableCollection<LayoutSelectionItem>
            {
                new LayoutSelectionItem("Plan-Sheet",     isSelected: true),
                new LayoutSelectionItem("Profile-Sheet",  isSelected: true),
                new LayoutSelectionItem("XS-Sheet",       isSelected: false),
                new LayoutSelectionItem("Keyplan-Sheet",  isSelected: false),
            };

            InitialiseCommands();
            SetStatus("Design-time mode — no drawing loaded.", success: false, error: false);
        }

        /// <summary>
        /// Normal runtime constructor.  Loads existing assemblies from the drawing.
        /// </summary>
        public AssemblyManagerViewModel(Database db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            var loaded = new List<LayoutAssembly>();
            try
            {
                // A load failure is not fatal. The window still opens with an empty list, and the
                // error status set in the catch suppresses the "assemblies loaded" message below.
                loaded = LayoutStore.LoadAssemblies(db);
            }
            catch (System.Exception ex)
            {
                SetStatus("Warning: Could not load assemblies from drawing — " + ex.Message,
                          success: false, error: true);
            }

            _assemblies = new ObservableCollection<AssemblyRowViewModel>(
                loaded.Select(CreateAssemblyRow));
            _availableLayouts = new ObservableCollection<LayoutSelectionItem>();

            InitialiseCommands();

            // This only runs when the load did not set an error status. For example, 3 loaded rows
            // give "3 assemblies loaded." and 1 gives "1 assembly loaded."
            if (!_isStatusError)
            {
                string msg = _assemblies.Count == 1
                    ? "1 assembly loaded."
                    : $"{_assemblies.Count} assemblies loaded.";
                SetStatus(msg, success: false, error: false);
            }
        }

        // ----------------------------------------------------------------
        // Public properties (used by AssemblyManagerWindow XAML)
        // ----------------------------------------------------------------

        public ObservableCollection<AssemblyRowViewModel> Assemblies => _assemblies;

        /// <summary>
        /// The setter commits checkbox ticks to the outgoing row before the reference changes.
        /// Otherwise the ticks would be lost when the available-layout list is cleared for the new
        /// row.
        /// </summary>
        public AssemblyRowViewModel? SelectedAssembly
        {
            get => _selectedAssembly;
            set
            {
                // Commit current layout selections to the previously selected assembly
                if (_selectedAssembly != null && _availableLayouts.Count > 0)
                {
                    // This is skipped when no layouts were loaded. Selecting a row and leaving it
                    // without loading therefore keeps that row's existing PageList untouched.
                    CommitCurrentLayoutsToAssembly(_selectedAssembly);
                }

                // The clear and source sync run only when the selection really changes.
                // Re-selecting the same row keeps the loaded checkbox list.
                if (SetField(ref _selectedAssembly, value))
                {
                    // Clear available layouts when switching assemblies
                    _availableLayouts.Clear();

                    // Update source type based on new assembly
                    if (value != null)
                    {
                        // A row with an empty or whitespace DWTPath is treated as sourced from the
                        // current drawing. Any other value switches the radios to External File.
                        bool hasExternalSource = !string.IsNullOrWhiteSpace(value.DWTPath);
                        // The backing fields are written directly and then notified by hand. Going
                        // through the property setters would re-run their own notifications and
                        // requery.
                        _isSourceCurrentDwg = !hasExternalSource;
                        _externalSourcePath = value.DWTPath;
                        OnPropertyChanged(nameof(IsSourceCurrentDwg));
                        OnPropertyChanged(nameof(IsSourceExternal));
                        OnPropertyChanged(nameof(ExternalSourcePath));
                    }

                    // Invalidate Load Layouts command when selection changes
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetField(ref _statusMessage, value);
        }

        public bool IsStatusError
        {
            get => _isStatusError;
            private set => SetField(ref _isStatusError, value);
        }

        public bool IsStatusSuccess
        {
            get => _isStatusSuccess;
            private set => SetField(ref _isStatusSuccess, value);
        }

        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            private set => SetField(ref _hasUnsavedChanges, value);
        }

        // ----------------------------------------------------------------
        // Source File properties (Current Drawing / External File)
        // ----------------------------------------------------------------

        /// <summary>
        /// True when the assembly source is set to "Load layouts from Current Drawing".
        /// Bound to the RadioButton "CurrentDwgRadio" IsChecked in XAML.
        /// </summary>
        public bool IsSourceCurrentDwg
        {
            get => _isSourceCurrentDwg;
            set
            {
                // IsSourceExternal is computed from the same field, so it must be notified as well
                // for the other radio to update.
                if (!SetField(ref _isSourceCurrentDwg, value)) return;
                OnPropertyChanged(nameof(IsSourceExternal));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// True when the assembly source is set to "Load layouts from External File".
        /// Bound to the RadioButton "ExternalFileRadio" IsChecked in XAML.
        /// Inverse of <see cref="IsSourceCurrentDwg"/> — setting one updates both.
        /// </summary>
        public bool IsSourceExternal
        {
            get => !_isSourceCurrentDwg;
            set
            {
                // This is a no-op when the value is unchanged. Without it, both radios would keep
                // re-raising change notifications.
                if (value == !_isSourceCurrentDwg) return;
                _isSourceCurrentDwg = !value;
                OnPropertyChanged(nameof(IsSourceCurrentDwg));
                OnPropertyChanged(nameof(IsSourceExternal));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>Full path to the external .dwt / .dwg file.</summary>
        public string ExternalSourcePath
        {
            get => _externalSourcePath;
            set
            {
                if (!SetField(ref _externalSourcePath, value)) return;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Layouts loaded from the source file, displayed as a checkbox list.
        /// The user checks which layout names to save as the assembly's PageList.
        /// </summary>
        public ObservableCollection<LayoutSelectionItem> AvailableLayouts => _availableLayouts;

        // ----------------------------------------------------------------
        // Commands
        // ----------------------------------------------------------------

        public ICommand AddAssemblyCommand    { get; private set; } = null!;
        public ICommand RemoveAssemblyCommand { get; private set; } = null!;
        public ICommand MoveUpCommand         { get; private set; } = null!;
        public ICommand MoveDownCommand       { get; private set; } = null!;
        public ICommand SaveAndCloseCommand   { get; private set; } = null!;
        public ICommand CancelCommand         { get; private set; } = null!;
        public ICommand BrowseSourceFileCommand { get; private set; } = null!;

        /// <summary>
        /// Loads available layouts from the current drawing or the specified external file.
        /// Populates <see cref="AvailableLayouts"/> with the found layouts
        /// which the user can then select to include in the assembly.
        /// </summary>
        public ICommand LoadLayoutsCommand { get; private set; } = null!;

        // ----------------------------------------------------------------
        // Events
        // ----------------------------------------------------------------

        public event EventHandler? RequestClose;

        // ----------------------------------------------------------------
        // Command initialisation and handlers
        // ----------------------------------------------------------------

        private void InitialiseCommands()
        {
            // Add has no canExecute condition, so it is always enabled, including in design-time
            // mode.
            AddAssemblyCommand = new RelayCommand(
                execute:   ExecuteAdd);

            RemoveAssemblyCommand = new RelayCommand(
                execute:   ExecuteRemove,
                canExecute: _ => _selectedAssembly != null);

            // IndexOf returns -1 when the selected row is not in the list. The "> 0" test disables
            // Move Up in that case as well as for the first row.
            MoveUpCommand = new RelayCommand(
                execute:   ExecuteMoveUp,
                canExecute: _ => _selectedAssembly != null
                                 && _assemblies.IndexOf(_selectedAssembly) > 0);

            // When the selected row is missing, IndexOf is -1 and this condition is still true.
            // ExecuteMoveDown guards against idx < 0 itself.
            MoveDownCommand = new RelayCommand(
                execute:   ExecuteMoveDown,
                canExecute: _ => _selectedAssembly != null
                                 && _assemblies.IndexOf(_selectedAssembly) < _assemblies.Count - 1);

            SaveAndCloseCommand = new RelayCommand(
                execute: ExecuteSaveAndClose);

            CancelCommand = new RelayCommand(
                execute: _ => RequestClose?.Invoke(this, EventArgs.Empty));

            // Browse is enabled only in External File mode. Switching radios calls
            // InvalidateRequerySuggested so the button state refreshes.
            BrowseSourceFileCommand = new RelayCommand(
                execute:    ExecuteBrowseSourceFile,
                canExecute: _ => !_isSourceCurrentDwg);

            LoadLayoutsCommand = new RelayCommand(
                execute:    ExecuteLoadLayouts,
                canExecute: CanExecuteLoadLayouts);
        }

        /// <summary>Adds a new empty assembly row and selects it.</summary>
        private void ExecuteAdd(object? parameter)
        {
            // The default name uses count + 1 and is not checked for uniqueness. For example,
            // after adding 2 rows and removing 1, the next one is again "New Assembly 2".
            var model  = new LayoutAssembly { Name = $"New Assembly {_assemblies.Count + 1}", DWTPath = string.Empty, IsActive = true };
            var row    = CreateAssemblyRow(model);

            _assemblies.Add(row);
            SelectedAssembly = row;
            HasUnsavedChanges = true;
            SetStatus("Added '" + model.Name + "'.  Double-click the Name cell to rename.", false, false);
        }

        /// <summary>Removes the selected assembly.</summary>
        private void ExecuteRemove(object? parameter)
        {
            if (_selectedAssembly == null) return;

            // The name and index are read before Remove, because afterwards the row is gone from
            // the list.
            string removedName = _selectedAssembly.Name;
            int    removedIdx  = _assemblies.IndexOf(_selectedAssembly);
            _assemblies.Remove(_selectedAssembly);

            // The selection moves to the row that took the removed row's place, or to the new last
            // row. For example, removing index 2 of 3 selects index 1, and removing the only row
            // selects null.
            SelectedAssembly  = _assemblies.Count > 0
                ? _assemblies[Math.Min(removedIdx, _assemblies.Count - 1)]
                : null;
            HasUnsavedChanges = true;
            SetStatus("Removed '" + removedName + "'.", false, false);
        }

        /// <summary>Moves the selected assembly up one position.</summary>
        private void ExecuteMoveUp(object? parameter)
        {
            if (_selectedAssembly == null) return;
            int idx = _assemblies.IndexOf(_selectedAssembly);
            if (idx <= 0) return;

            // ObservableCollection.Move keeps the same row object, so the grid's selection follows
            // the moved row.
            _assemblies.Move(idx, idx - 1);
            HasUnsavedChanges = true;
            // SelectedAssembly stays the same object — UI tracks by reference
        }

        /// <summary>Moves the selected assembly down one position.</summary>
        private void ExecuteMoveDown(object? parameter)
        {
            if (_selectedAssembly == null) return;
            int idx = _assemblies.IndexOf(_selectedAssembly);
            if (idx < 0 || idx >= _assemblies.Count - 1) return;

            _assemblies.Move(idx, idx + 1);
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Opens an OpenFileDialog so the user can select an external .dwt or .dwg file.
        /// Populates <see cref="ExternalSourcePath"/> with the chosen path.
        /// </summary>
        private void ExecuteBrowseSourceFile(object? parameter)
        {
            var dlg = new OpenFileDialog
            {
                Title  = "Select Layout Source File (DWT or DWG)",
                Filter = "AutoCAD Template / Drawing|*.dwt;*.dwg|All Files|*.*"
            };

            // Determine starting directory with fallback chain
            string initialDir = string.Empty;

            // 1. Try last used path
            if (!string.IsNullOrEmpty(_lastUsedPath) && Directory.Exists(_lastUsedPath))
            {
                initialDir = _lastUsedPath;
            }

            // 2. Try AutoCAD preferences (default template path)
            if (string.IsNullOrEmpty(initialDir))
            {
                try
                {
                    // Preferences is a COM object, so it is accessed dynamically. Any failure
                    // here, such as a missing member or COM error, falls through to the My
                    // Documents fallback.
                    dynamic prefs = Autodesk.AutoCAD.ApplicationServices.Application.Preferences;
                    // Files.TemplateDwgPath returns the default template path from preferences
                    string prefsPath = prefs.Files.TemplateDwgPath as string ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(prefsPath))
                    {
                        // Could be a file or directory
                        if (Directory.Exists(prefsPath))
                            initialDir = prefsPath;
                        else if (File.Exists(prefsPath))
                            initialDir = Path.GetDirectoryName(prefsPath) ?? string.Empty;
                    }
                }
                catch
                {
                    // Fall through to next fallback
                }
            }

            // 3. Fall back to My Documents
            if (string.IsNullOrEmpty(initialDir) || !Directory.Exists(initialDir))
            {
                // This also catches a remembered or preference directory that has been deleted
                // since it was stored.
                initialDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }

            dlg.InitialDirectory = initialDir;

            // ShowDialog returns bool?, so only an explicit OK counts; a cancel returns false and
            // is ignored.
            if (dlg.ShowDialog() == true)
            {
                // Remember the directory of the successfully selected file
                _lastUsedPath = Path.GetDirectoryName(dlg.FileName) ?? string.Empty;
                ExternalSourcePath = dlg.FileName;
                // The path is kept even if the file is missing, with an error status shown.
                // CanExecuteLoadLayouts then disables Load until a file that exists is chosen.
                bool fileExists = File.Exists(dlg.FileName);
                SetStatus(
                    fileExists
                        ? $"Source: {Path.GetFileName(dlg.FileName)}.  Click 'Load Layouts ▶' to scan."
                        : $"WARNING: File not found — {dlg.FileName}",
                    success: false,
                    error:   !fileExists);
            }
        }

        /// <summary>
        /// LoadLayouts is enabled when a database is present (not design-time)
        /// and either the current DWG is being used or a valid external file is selected.
        /// </summary>
        private bool CanExecuteLoadLayouts(object? parameter)
        {
            // In design-time mode there is no database, so loading layouts is disabled.
            if (_db == null) return false;
            if (_isSourceCurrentDwg) return true;
            // File.Exists is checked on every requery, so the button turns off if the file
            // disappears between browsing and loading.
            return !string.IsNullOrWhiteSpace(_externalSourcePath)
                && File.Exists(_externalSourcePath);
        }

        /// <summary>
        /// Loads layout names from the current drawing or the selected external file
        /// and populates the available layouts list.
        /// </summary>
        private void ExecuteLoadLayouts(object? parameter)
        {
            if (_selectedAssembly == null)
            {
                SetStatus("Please add or select an assembly first before loading layouts.", false, true);
                return;
            }

            // The list is cleared before loading, so a failed load leaves it empty. An empty list
            // means the next commit or save does not touch this row's PageList.
            _availableLayouts.Clear();

            try
            {
                List<string> layouts;

                if (_isSourceCurrentDwg)
                {
                    layouts = LoadLayoutsFromCurrentDwg();
                    SetStatus(
                        layouts.Count > 0
                            ? $"Loaded {layouts.Count} layout(s) from the current drawing.  Select which to include."
                            : "No paper-space layouts found in the current drawing.",
                        success: layouts.Count > 0,
                        error:   false);
                }
                else
                {
                    // This check is repeated because the file may have been removed after the
                    // command was enabled.
                    if (!File.Exists(_externalSourcePath))
                    {
                        SetStatus("File no longer found: " + _externalSourcePath, false, true);
                        return;
                    }
                    layouts = LoadLayoutsFromExternalFile(_externalSourcePath);
                    string fileName = Path.GetFileName(_externalSourcePath);
                    SetStatus(
                        layouts.Count > 0
                            ? $"Loaded {layouts.Count} layout(s) from {fileName}.  Select which to include."
                            : $"No paper-space layouts found in {fileName}.",
                        success: layouts.Count > 0,
                        error:   false);
                }

                // Add each layout as a checkbox item.
                // The layouts already among the row's pages come ticked, so a commit keeps them;
                // the user picks any others that belong to this assembly.
                var saved = _selectedAssembly.GetModel().PageList.Select(p => p.SourceLayoutName).ToList();
                foreach (string l in layouts)
                {
                    // Event handlers are attached to each new item. Old items are dropped on Clear
                    // without being detached, so they stay referenced only through their own
                    // events.
                    var item = new LayoutSelectionItem(l, isSelected: saved.Contains(l, StringComparer.OrdinalIgnoreCase));
                    item.PropertyChanged += OnLayoutItemSelectionChanged;
                    _availableLayouts.Add(item);
                }

                // Update the assembly's display path to reflect the chosen source
                UpdateSelectedAssemblyDisplay();

                // Refresh page count display on the selected row
                UpdateSelectedAssemblyPageCount();
            }
            catch (System.Exception ex)
            {
                SetStatus("Error loading layouts: " + ex.Message, success: false, error: true);
            }
        }

        /// <summary>
        /// Validates the data, persists all assemblies to the drawing database,
        /// and closes the window.
        /// </summary>
        private void ExecuteSaveAndClose(object? parameter)
        {
            if (_db == null)
            {
                // Design-time: just echo the status and close
                SetStatus("Design-time mode: save is a no-op.", false, false);
                RequestClose?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Pre-save validation
            int missingSourceCount = _assemblies.Count(r => r.IsSourceMissing);
            if (missingSourceCount > 0)
            {
                string assemblyWord = missingSourceCount == 1 ? "assembly is" : "assemblies are";
                SetStatus(
                    $"Warning: {missingSourceCount} {assemblyWord} missing their source file.  " +
                    "Saved anyway — fix source paths before generating layouts.",
                    success: false,
                    error: false);
            }

            // Commit current selected layouts to the selected assembly before saving
            if (_selectedAssembly != null && _availableLayouts.Count > 0)
            {
                // This commit is needed because the commit in the selection setter only runs when
                // switching rows. Without it, ticks on the last-selected row would not be saved.
                CommitCurrentLayoutsToAssembly(_selectedAssembly);
                HasUnsavedChanges = true;
            }

            // Convert view-model rows back to models
            int selectedAssemblyPageCount = _selectedAssembly?.GetModel().PageList.Count ?? 0;
            var models = _assemblies.Select(row => row.GetModel()).ToList();
            try
            {
                LayoutStore.SaveAssemblies(_db, models);

                // Sync the assembly names stored on existing Smart Block members.
                bool syncWarned = false;
                try
                {
                    // This runs only after SaveAssemblies succeeds. If it fails, the saved
                    // assemblies are kept and only a non-error warning is shown.
                    ViewportHelpers.UpdateAssemblyNames(_db, models);
                }
                catch (System.Exception memberEx)
                {
                    // Non-fatal: the assemblies were saved. Report the warning
                    // but don't block the save result.
                    SetStatus(
                        "Saved to drawing; Smart Block assembly name sync warning: "
                        + memberEx.Message,
                        success: false,
                        error:   false);
                    syncWarned = true;
                }

                // This is cleared even if the name sync failed, because the assemblies themselves
                // were saved.
                HasUnsavedChanges = false;
                // When sources are missing or the name sync failed, the success message is skipped
                // so the earlier warning stays visible.
                if (missingSourceCount == 0 && !syncWarned)
                {
                    string pageInfo = selectedAssemblyPageCount > 0
                        ? $"  ({selectedAssemblyPageCount} layout page{(selectedAssemblyPageCount == 1 ? "" : "s")} assigned to '{_selectedAssembly?.Name}')"
                        : string.Empty;
                    SetStatus(
                        $"Saved {models.Count} assembl{(models.Count == 1 ? "y" : "ies")} successfully.{pageInfo}",
                        success: true,
                        error:   false);
                }

                RequestClose?.Invoke(this, EventArgs.Empty);
            }
            catch (System.Exception ex)
            {
                // The window stays open on failure so the user can retry or cancel, and
                // HasUnsavedChanges is left set.
                SetStatus("Error saving to drawing: " + ex.Message, success: false, error: true);
            }
        }

        /// <summary>
        /// Commits the current layout selections to the specified assembly row.
        /// Called before switching assemblies and before saving.
        /// </summary>
        private void CommitCurrentLayoutsToAssembly(AssemblyRowViewModel targetRow)
        {
            if (targetRow == null || _availableLayouts.Count == 0) return;

            // The model is edited in place through the row, so there is nothing to copy back.
            var model = targetRow.GetModel();
            // PageList is replaced, not merged. Pages are numbered 0, 1, 2… in the order of the
            // ticked items, which is the case-insensitive sorted order from the loaders.
            model.PageList.Clear();
            var selectedLayouts = _availableLayouts.Where(l => l.IsSelected).ToList();
            for (int i = 0; i < selectedLayouts.Count; i++)
            {
                model.PageList.Add(new LayoutPage(
                    selectedLayouts[i].LayoutName,
                    pageIndex:  i,
                    sourceLayoutName: selectedLayouts[i].LayoutName));
            }
            model.MarkModified();

            // Refresh display on the assembly row
            targetRow.RefreshCounts();
        }

        /// <summary>
        /// Handles CheckBox state changes — refreshes the selected assembly's
        /// page count display whenever any checkbox is toggled.
        /// </summary>
        private void OnLayoutItemSelectionChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LayoutSelectionItem.IsSelected))
            {
                UpdateSelectedAssemblyPageCount();
            }
        }

        /// <summary>
        /// Updates the PendingPageCount property of the selected assembly row.
        /// Called whenever the checkbox state changes.
        /// </summary>
        private void UpdateSelectedAssemblyPageCount()
        {
            if (_selectedAssembly == null) return;
            // PendingPageCount shows the ticks not yet committed, while the model's PageList keeps
            // the last committed set.
            _selectedAssembly.PendingPageCount = _availableLayouts.Count(l => l.IsSelected);
        }

        /// <summary>
        /// Updates the display path in the present assembly row to reflect whether
        /// the source is external file or current drawing.
        /// </summary>
        private void UpdateSelectedAssemblyDisplay()
        {
            if (_selectedAssembly == null) return;
            // An empty string marks the current drawing as the source. This is the same convention
            // the SelectedAssembly setter reads back.
            _selectedAssembly.DWTPath = _isSourceCurrentDwg ? string.Empty : _externalSourcePath;
        }

        // ----------------------------------------------------------------
        // Layout loaders
        // ----------------------------------------------------------------

        /// <summary>
        /// Loads layout names from the current paper-space drawing database.
        /// Returns an empty list if no database is available.
        /// </summary>
        private List<string> LoadLayoutsFromCurrentDwg()
        {
            if (_db == null) return new List<string>();

            var result = new List<string>();

            using (var tr = _db.TransactionManager.StartTransaction())
            {
                var layDict = (DBDictionary)tr.GetObject(_db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in layDict)
                {
                    // Skip the Model layout — it is not a printable paper-space sheet
                    if (string.Equals(entry.Key, "Model", StringComparison.OrdinalIgnoreCase))
                        continue;

                    result.Add(entry.Key);
                }
                tr.Commit();
            }

            // The case-insensitive sort sets both the checkbox order and the committed page
            // sequence numbers.
            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>
        /// Opens an external .dwt or .dwg file in a separate AutoCAD Database
        /// (no document), iterates its paper-space layout names,
        /// and returns them as a sorted list.
        /// </summary>
        private static List<string> LoadLayoutsFromExternalFile(string filePath)
        {
            var result = new List<string>();

            // This uses a side database with no document, so the file is read without opening it
            // in the editor. The using block disposes it and releases the file.
            using (var db = new Database(buildDefaultDrawing: false, noDocument: true))
            {
                // ReadDwgFile works for both .dwt (template) and .dwg
                db.ReadDwgFile(filePath, FileShare.Read, allowCPConversion: false, password: null);

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var layDict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                    foreach (DBDictionaryEntry entry in layDict)
                    {
                        // Skip the Model layout — only collect paper-space sheets
                        if (string.Equals(entry.Key, "Model", StringComparison.OrdinalIgnoreCase))
                            continue;

                        result.Add(entry.Key);
                    }
                    // Commit on a read-only transaction only ends it; nothing in the file is
                    // changed.
                    tr.Commit();
                }
            }

            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }

        // ----------------------------------------------------------------
        // Private helper methods
        // ----------------------------------------------------------------

        /// <summary>
        /// Creates a new AssemblyRowViewModel from a LayoutAssembly model.
        /// Wires the Action callback so that editing any cell marks the view model
        /// as having unsaved changes.
        /// </summary>
        private AssemblyRowViewModel CreateAssemblyRow(LayoutAssembly model)
        {
            return new AssemblyRowViewModel(model, onDirty: MarkAsDirty);
        }

        /// <summary>Marks the ViewModel as having unsaved changes.</summary>
        private void MarkAsDirty()
        {
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Updates the status message and sets the error flag.
        /// A success result clears any previous error flag.
        /// </summary>
        private void SetStatus(string message, bool success, bool error)
        {
            // If both flags are passed, neither is set. The status is then shown as neutral.
            IsStatusSuccess = success && !error;
            IsStatusError   = error   && !success;
            StatusMessage   = message;
        }

        /// <summary>Shared between pickers so the user always returns to their last folder.</summary>
        private static string _lastUsedPath = string.Empty;

        // ----------------------------------------------------------------
        // INotifyPropertyChanged
        // ----------------------------------------------------------------

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Uses Equals, so an unchanged value raises no notification and returns false. Callers
            // use that result to skip their follow-up work.
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }
}
