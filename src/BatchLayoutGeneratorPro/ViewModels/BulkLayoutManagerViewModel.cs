/*
 * Holds the state behind a bulk layout editor: an ordered list of layout items, the rename
 * settings, the selection the view reports, and a status bar. Changing any rename setting runs
 * ApplyLivePreview, which rebuilds each item's NewName from its OriginalName and then revalidates.
 * Move, sort and deletion commands change list order or deletion marks and then renumber
 * NewTabOrder through SyncNewTabOrders. Nothing is written to the drawing here: ReloadCommand and
 * ApplyChangesCommand only raise events, and the list is replaced through ReloadLayouts. Per-item
 * and collection change handlers rerun validation when a name or deletion mark changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Autodesk.AutoCAD.DatabaseServices;
using BatchLayoutGeneratorPro.Infrastructure;
using BatchLayoutGeneratorPro.Models;

namespace BatchLayoutGeneratorPro.ViewModels
{
    public sealed class BulkLayoutManagerViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Flipped by each sort; it starts false, so the first sort is ascending. ReloadLayouts
        /// sets it back to false, and it drives SortButtonLabel.
        /// </summary>
        private bool _isSortedAscending;
        /// <summary>
        /// Set while several rename settings are reset together, so that each setter skips
        /// ApplyLivePreview instead of rebuilding names from half-reset settings; it is cleared in
        /// a finally block.
        /// </summary>
        private bool _suppressLivePreview;

        /// <summary>
        /// Character counts trimmed from each name; the setters clamp them to zero or more.
        /// </summary>
        private int _removeFromStart;
        private int _removeFromEnd;

        private NumberingPosition _numberingPosition;

        /// <summary>
        /// Written only through SetStatus, which never leaves both flags true.
        /// </summary>
        private bool _isStatusError;
        private bool _isStatusSuccess;

        /// <summary>
        /// Bindable progress values with public setters; this class only raises change
        /// notifications for them.
        /// </summary>
        private bool _isApplyingProgress;
        private int _applyProgressValue;
        private int _applyProgressTotal;

        // Item objects, not indices — survives changes to the Layouts collection.
        private List<LayoutRenameItem> _selectedItems = new List<LayoutRenameItem>();

        /// <summary>
        /// The setters turn null into an empty string, so these fields are never null.
        /// </summary>
        private string _searchText = string.Empty;
        private string _replaceText = string.Empty;
        private string _prefixText = string.Empty;
        private string _suffixText = string.Empty;
        /// <summary>
        /// The start number is not clamped and may be zero or negative; the increment is kept at 1
        /// or more by its setter.
        /// </summary>
        private int _startNumber = 1;
        private int _increment = 1;
        private string _statusMessage = string.Empty;

        /// <summary>
        /// Fills the list with five sample items that have no drawing object behind them, so a
        /// designer has rows to show.
        /// </summary>
        public BulkLayoutManagerViewModel()
        {
            Layouts = new ObservableCollection<LayoutRenameItem>
            {
                new LayoutRenameItem(ObjectId.Null, "Plan-Sheet-01", 1),
                new LayoutRenameItem(ObjectId.Null, "Plan-Sheet-02", 2),
                new LayoutRenameItem(ObjectId.Null, "Profile-Sheet-01", 3),
                new LayoutRenameItem(ObjectId.Null, "XS-Sheet-01", 4),
                new LayoutRenameItem(ObjectId.Null, "Keyplan", 5),
            };

            // Commands are built first. Handlers are wired so that later name or deletion edits
            // revalidate. RunValidation then sets each item's first IsValid and ErrorMessage.
            InitialiseCommands();
            WireLayoutValidationHandlers();
            RunValidation();

            SetStatus("Design-time preview — no drawing loaded.", false, false);
        }

        public BulkLayoutManagerViewModel(IEnumerable<LayoutRenameItem> layouts)
        {
            // A null sequence throws at once rather than leaving Layouts unset.
            if (layouts == null) throw new ArgumentNullException(nameof(layouts));

            // Copies the sequence into a new collection; the item objects themselves are shared
            // with the caller.
            Layouts = new ObservableCollection<LayoutRenameItem>(layouts);

            InitialiseCommands();
            WireLayoutValidationHandlers();
            RunValidation();

            // Uses the singular wording for exactly one layout.
            var countMessage = Layouts.Count == 1
                ? "1 layout loaded."
                : $"{Layouts.Count} layouts loaded.";
            SetStatus(countMessage, false, false);
        }

        #region Observables

        public ObservableCollection<LayoutRenameItem> Layouts { get; }

        #endregion

        #region Transform properties

        public string SearchText
        {
            get => _searchText;
            // SetField returns false when the value is unchanged, so the preview reruns only on a
            // real change. Null is stored as an empty string.
            set { if (SetField(ref _searchText, value ?? string.Empty)) ApplyLivePreview(); }
        }

        public string ReplaceText
        {
            get => _replaceText;
            set { if (SetField(ref _replaceText, value ?? string.Empty)) ApplyLivePreview(); }
        }

        public string PrefixText
        {
            get => _prefixText;
            set { if (SetField(ref _prefixText, value ?? string.Empty)) ApplyLivePreview(); }
        }

        public string SuffixText
        {
            get => _suffixText;
            set { if (SetField(ref _suffixText, value ?? string.Empty)) ApplyLivePreview(); }
        }

        public int RemoveFromStart
        {
            get => _removeFromStart;
            // Negative input is stored as 0, so setting -3 when the field is already 0 changes
            // nothing and raises no notification.
            set { if (SetField(ref _removeFromStart, Math.Max(0, value))) ApplyLivePreview(); }
        }

        public int RemoveFromEnd
        {
            get => _removeFromEnd;
            set { if (SetField(ref _removeFromEnd, Math.Max(0, value))) ApplyLivePreview(); }
        }

        public int StartNumber
        {
            get => _startNumber;
            // Any integer is accepted and becomes the first number in the numbering sequence.
            set { if (SetField(ref _startNumber, value)) ApplyLivePreview(); }
        }

        public int Increment
        {
            get => _increment;
            // Values below 1 are stored as 1, so successive numbers always increase.
            set { if (SetField(ref _increment, Math.Max(1, value))) ApplyLivePreview(); }
        }

        public NumberingPosition NumberingPosition
        {
            get => _numberingPosition;
            set { if (SetField(ref _numberingPosition, value)) ApplyLivePreview(); }
        }

        #endregion

        #region Bottom‑bar status properties

        public string StatusMessage
        {
            get => _statusMessage;
            // Only SetStatus writes the three status properties.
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

        public bool IsApplyingProgress
        {
            get => _isApplyingProgress;
            set => SetField(ref _isApplyingProgress, value);
        }

        public int ApplyProgressValue
        {
            get => _applyProgressValue;
            set => SetField(ref _applyProgressValue, value);
        }

        public int ApplyProgressTotal
        {
            get => _applyProgressTotal;
            set => SetField(ref _applyProgressTotal, value);
        }

        /// <summary>
        /// The label names the direction the next click will apply. It is a computed value, so code
        /// that flips _isSortedAscending raises its change notification by hand.
        /// </summary>
        public string SortButtonLabel => _isSortedAscending ? "Sort Z → A" : "Sort A → Z";

        #endregion

        #region Commands

        public ICommand MoveUpCommand { get; private set; }
        public ICommand MoveDownCommand { get; private set; }
        public ICommand SortByOriginalNameCommand { get; private set; }
        public ICommand ResetPreviewCommand { get; private set; }
        public ICommand ReloadCommand { get; private set; }
        public ICommand MarkForDeletionCommand { get; private set; }
        public ICommand UndeleteCommand { get; private set; }
        public ICommand ApplyChangesCommand { get; private set; }

        public ICommand IncrementRemoveFromStartCommand { get; private set; }
        public ICommand DecrementRemoveFromStartCommand { get; private set; }
        public ICommand IncrementRemoveFromEndCommand { get; private set; }
        public ICommand DecrementRemoveFromEndCommand { get; private set; }
        public ICommand IncrementStartNumberCommand { get; private set; }
        public ICommand DecrementStartNumberCommand { get; private set; }
        public ICommand IncrementStepCommand { get; private set; }
        public ICommand DecrementStepCommand { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// ReloadCommand only raises this event; the list itself is replaced through ReloadLayouts.
        /// </summary>
        public event EventHandler ReloadRequested;
        /// <summary>
        /// Receives a snapshot of every item in its current order, including items marked for
        /// deletion.
        /// </summary>
        public event EventHandler<IEnumerable<LayoutRenameItem>> ApplyRequested;

        /// <summary>Raised after move up/down so the view can scroll the moved item into view.</summary>
        public event EventHandler<LayoutRenameItem> ScrollItemIntoViewRequested;

        #endregion

        #region Selection sync

        /// <summary>
        /// Keeps only LayoutRenameItem entries, and a null list becomes an empty selection.
        /// Requerying refreshes the enabled state of commands that depend on the selection. The
        /// preview is not rerun here; it runs on the next settings change.
        /// </summary>
        public void UpdateSelectedItems(IList selectedItems)
        {
            _selectedItems = selectedItems?.OfType<LayoutRenameItem>().ToList() ?? new List<LayoutRenameItem>();
            CommandManager.InvalidateRequerySuggested();
        }

        #endregion

        #region Command initialisation

        private void InitialiseCommands()
        {
            MoveUpCommand = new RelayCommand(
                _ => ExecuteMoveUp(),
                _ => CanExecuteMoveUp());

            MoveDownCommand = new RelayCommand(
                _ => ExecuteMoveDown(),
                _ => CanExecuteMoveDown());

            // Sorting is enabled only when there are at least two items.
            SortByOriginalNameCommand = new RelayCommand(
                _ => ExecuteSortByOriginalName(),
                _ => Layouts.Count > 1);

            // Reset is enabled while any item's name differs from its original or any rename
            // setting differs from its neutral value.
            ResetPreviewCommand = new RelayCommand(
                _ => ExecuteResetPreview(),
                _ =>
                    Layouts.Any(l => l.HasNameChange) ||
                    !string.IsNullOrEmpty(_searchText) ||
                    !string.IsNullOrEmpty(_replaceText) ||
                    !string.IsNullOrEmpty(_prefixText) ||
                    !string.IsNullOrEmpty(_suffixText) ||
                    _removeFromStart > 0 ||
                    _removeFromEnd > 0 ||
                    _numberingPosition != NumberingPosition.None);

            ReloadCommand = new RelayCommand(
                _ => ReloadRequested?.Invoke(this, EventArgs.Empty));

            ApplyChangesCommand = new RelayCommand(
                _ => ExecuteApplyChanges(),
                _ => CanExecuteApplyChanges());

            MarkForDeletionCommand = new RelayCommand(
                _ => ExecuteMarkForDeletion(),
                _ => CanExecuteMarkForDeletion());

            UndeleteCommand = new RelayCommand(
                _ => ExecuteUndelete(),
                _ => CanExecuteUndelete());

            // These adjusters go through the public setters, so clamping and the live preview both
            // apply. The decrement predicates disable the button at the clamp floor.
            IncrementRemoveFromStartCommand = new RelayCommand(_ => RemoveFromStart = _removeFromStart + 1);
            DecrementRemoveFromStartCommand = new RelayCommand(
                _ => RemoveFromStart = _removeFromStart - 1,
                _ => _removeFromStart > 0);

            IncrementRemoveFromEndCommand = new RelayCommand(_ => RemoveFromEnd = _removeFromEnd + 1);
            DecrementRemoveFromEndCommand = new RelayCommand(
                _ => RemoveFromEnd = _removeFromEnd - 1,
                _ => _removeFromEnd > 0);

            IncrementStartNumberCommand = new RelayCommand(_ => StartNumber = _startNumber + 1);
            // This decrement has no predicate, so the start number can step below zero.
            DecrementStartNumberCommand = new RelayCommand(_ => StartNumber = _startNumber - 1);
            IncrementStepCommand = new RelayCommand(_ => Increment = _increment + 1);
            // Disabled at 1, which matches the floor the Increment setter keeps.
            DecrementStepCommand = new RelayCommand(
                _ => Increment = _increment - 1,
                _ => _increment > 1);
        }

        #endregion

        #region Command predicates

        /// <summary>
        /// Takes the smallest current index among the selected items that are still in the list;
        /// for selections at 0 and 3 the minimum is 0, so moving up is disabled.
        /// </summary>
        private bool CanExecuteMoveUp(object _ = null)
        {
            if (_selectedItems.Count == 0) return false;

            // Can move up only if no selected item is already first.
            return _selectedItems
                .Select(item => Layouts.IndexOf(item))
                .Where(idx => idx >= 0)
                .DefaultIfEmpty(-1)
                .Min() > 0;
        }

        /// <summary>
        /// Indices are captured once before any move. Ascending order keeps them correct: for items
        /// at 2 and 3, Move(2,1) touches only positions 1–2, and then Move(3,2) runs, so the items
        /// keep their relative order.
        /// </summary>
        private void ExecuteMoveUp(object _ = null)
        {
            if (_selectedItems.Count == 0) return;

            // Work lowest-index items first so moving items upward
            // doesn't invalidate the indices of the higher ones.
            var withIndex = _selectedItems
                .Select(item => (item, idx: Layouts.IndexOf(item)))
                .Where(p => p.idx > 0)
                .OrderBy(p => p.idx)
                .ToList();

            // Happens when every selected item is already first or no longer in the list.
            if (withIndex.Count == 0) return;

            foreach (var (_, currentIndex) in withIndex)
                Layouts.Move(currentIndex, currentIndex - 1);

            // Renumbers tab orders to match the new positions.
            SyncNewTabOrders();

            // Keep first moved item in view.
            ScrollItemIntoViewRequested?.Invoke(this, withIndex[0].item);

            SetStatus($"Moved {withIndex.Count} item(s) up.", false, false);
        }

        /// <summary>
        /// DefaultIfEmpty(lastIndex) makes a selection with no items left in the list report false
        /// instead of throwing on Max.
        /// </summary>
        private bool CanExecuteMoveDown(object _ = null)
        {
            if (_selectedItems.Count == 0) return false;

            int lastIndex = Layouts.Count - 1;

            return _selectedItems
                .Select(item => Layouts.IndexOf(item))
                .Where(idx => idx >= 0)
                .DefaultIfEmpty(lastIndex)
                .Max() < lastIndex;
        }

        /// <summary>
        /// Highest index first, for the same reason as moving up: with five items, selections at 3
        /// and 4 become Move(4,5) and then Move(3,4).
        /// </summary>
        private void ExecuteMoveDown(object _ = null)
        {
            if (_selectedItems.Count == 0) return;

            int lastIndex = Layouts.Count - 1;

            // Work highest-index items first so moving items downward
            // doesn't invalidate the indices of the lower ones.
            var withIndex = _selectedItems
                .Select(item => (item, idx: Layouts.IndexOf(item)))
                .Where(p => p.idx >= 0 && p.idx < lastIndex)
                .OrderByDescending(p => p.idx)
                .ToList();

            if (withIndex.Count == 0) return;

            foreach (var (_, currentIndex) in withIndex)
                Layouts.Move(currentIndex, currentIndex + 1);

            SyncNewTabOrders();

            // Keep first moved item in view.
            ScrollItemIntoViewRequested?.Invoke(this, withIndex[0].item);

            SetStatus($"Moved {withIndex.Count} item(s) down.", false, false);
        }

        /// <summary>
        /// A mixed selection enables both Mark for Deletion and Undelete, because each predicate
        /// needs only one item in the matching state.
        /// </summary>
        private bool CanExecuteMarkForDeletion(object _ = null) =>
            _selectedItems.Any(item => !item.IsMarkedForDeletion);

        private bool CanExecuteUndelete(object _ = null) =>
            _selectedItems.Any(item => item.IsMarkedForDeletion);

        /// <summary>
        /// Only unmarked items are flagged and counted, and their NewName is left as it is.
        /// SyncNewTabOrders then gives them -1 and renumbers the rest.
        /// </summary>
        private void ExecuteMarkForDeletion(object _ = null)
        {
            if (_selectedItems.Count == 0) return;

            int count = 0;
            foreach (var item in _selectedItems)
            {
                if (!item.IsMarkedForDeletion)
                {
                    item.IsMarkedForDeletion = true;
                    count++;
                }
            }

            if (count == 0) return;

            SyncNewTabOrders();
            RunValidation();

            int remaining = Layouts.Count(l => !l.IsMarkedForDeletion);
            // When nothing remains, this status is skipped so that RunValidation's error about
            // needing at least one layout stays on screen.
            if (remaining > 0)
            {
                SetStatus(count == 1
                    ? "1 layout marked for deletion. Click Apply Changes to commit, or Undelete to cancel."
                    : $"{count} layouts marked for deletion. Click Apply Changes to commit, or Undelete to cancel.",
                    false, false);
            }

            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Restored items keep whatever NewName they had; the preview is not rerun for them.
        /// </summary>
        private void ExecuteUndelete(object _ = null)
        {
            if (_selectedItems.Count == 0) return;

            int count = 0;
            foreach (var item in _selectedItems)
            {
                if (item.IsMarkedForDeletion)
                {
                    item.IsMarkedForDeletion = false;
                    count++;
                }
            }

            if (count == 0) return;

            SyncNewTabOrders();
            RunValidation();
            SetStatus(count == 1
                ? "1 layout restored — deletion mark removed."
                : $"{count} layouts restored — deletion marks removed.",
                false, false);

            CommandManager.InvalidateRequerySuggested();
        }

        #endregion

        #region Additional command logic

        /// <summary>
        /// Sorts by OriginalName, not NewName, and flips direction on each call. Tab orders follow
        /// the new order.
        /// </summary>
        private void ExecuteSortByOriginalName(object _ = null)
        {
            if (Layouts.Count <= 1) return;

            _isSortedAscending = !_isSortedAscending;

            var sorted = _isSortedAscending
                ? Layouts.OrderBy(l => l.OriginalName, NaturalNameComparer.Ascending).ToList()
                : Layouts.OrderBy(l => l.OriginalName, NaturalNameComparer.Descending).ToList();

            // Clear raises a Reset and each Add raises an add event. Re-adding the same items goes
            // through WireItemValidationHandler, whose remove-then-add leaves each item with one
            // subscription.
            Layouts.Clear();
            foreach (var item in sorted) Layouts.Add(item);

            SyncNewTabOrders();

            OnPropertyChanged(nameof(SortButtonLabel));
            string direction = _isSortedAscending ? "A → Z" : "Z → A";
            SetStatus($"Sorted {Layouts.Count} layouts {direction} by original name.", false, false);
        }

        /// <summary>
        /// Each run starts from OriginalName, so settings never stack on earlier previews. The
        /// steps run in a fixed order: trim, search and replace, prefix, suffix, then number.
        /// </summary>
        private void ApplyLivePreview()
        {
            if (_suppressLivePreview) return;

            // If items are selected, only those are transformed; non-selected items
            // keep their current NewName. If nothing is selected, all items are transformed.
            IReadOnlyList<LayoutRenameItem> workingSet =
                _selectedItems.Count > 0 ? _selectedItems : Layouts;

            // When every setting is neutral, the working set is restored to original names,
            // including items marked for deletion.
            bool hasAnyTransform =
                !string.IsNullOrEmpty(_searchText)      ||
                !string.IsNullOrEmpty(_replaceText)     ||
                !string.IsNullOrEmpty(_prefixText)      ||
                !string.IsNullOrEmpty(_suffixText)      ||
                _removeFromStart > 0                    ||
                _removeFromEnd   > 0                    ||
                _numberingPosition != NumberingPosition.None;

            if (!hasAnyTransform)
            {
                foreach (var layout in workingSet)
                    layout.NewName = layout.OriginalName;
                RunValidation();
                CommandManager.InvalidateRequerySuggested();
                return;
            }

            // The running number advances only for items that are not marked for deletion, so
            // numbers stay consecutive across deleted rows.
            int runningNumber = _startNumber;

            foreach (var layout in workingSet)
            {
                if (layout.IsMarkedForDeletion) continue;

                string working = layout.OriginalName;

                if (_removeFromStart > 0 || _removeFromEnd > 0)
                {
                    // Trims are clamped to the remaining length. "Plan-Sheet-01" (13 characters)
                    // with 5 from the start and 3 from the end becomes "Sheet-01" and then
                    // "Sheet". A start trim longer than the name leaves an empty string, which
                    // validation then reports.
                    int trimStart = Math.Min(_removeFromStart, working.Length);
                    working = working.Substring(trimStart);

                    int trimEnd = Math.Min(_removeFromEnd, working.Length);
                    if (trimEnd > 0)
                        working = working.Substring(0, working.Length - trimEnd);
                }

                // The search text is escaped, so it is matched literally, never as a pattern, and
                // case is ignored. The replacement's "$" is doubled, so it is inserted literally
                // too and never read as a group reference.
                if (!string.IsNullOrEmpty(_searchText))
                    working = Regex.Replace(
                        working,
                        Regex.Escape(_searchText),
                        _replaceText.Replace("$", "$$"),
                        RegexOptions.IgnoreCase);

                // Prefix and suffix are added after search and replace, so the search never
                // matches them.
                if (!string.IsNullOrEmpty(_prefixText))
                    working = _prefixText + working;

                if (!string.IsNullOrEmpty(_suffixText))
                    working += _suffixText;

                if (_numberingPosition != NumberingPosition.None)
                {
                    // The width comes from the largest number the whole working set could reach,
                    // including deleted items. Start 1, step 1 with 12 items gives 12, so the
                    // width is 2 and tokens run "01" to "12". Start 8, step 5 with 3 items gives
                    // 18, so tokens are "08", "13", "18".
                    int largestNumber = _startNumber + (workingSet.Count - 1) * _increment;
                    int padding       = largestNumber.ToString().Length;
                    string numberToken = runningNumber.ToString().PadLeft(padding, '0');

                    if (_numberingPosition == NumberingPosition.Prefix)
                        working = numberToken + working;
                    else
                        working += numberToken;

                    runningNumber += _increment;
                }

                layout.NewName = working;
            }

            // Validation runs once after the loop so that duplicate checks see all the new names
            // together.
            RunValidation();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Throws on null before touching the current list.
        /// </summary>
        public void ReloadLayouts(IEnumerable<LayoutRenameItem> freshLayouts)
        {
            if (freshLayouts == null) throw new ArgumentNullException(nameof(freshLayouts));

            Layouts.Clear();
            foreach (var item in freshLayouts) Layouts.Add(item);

            // The sort direction resets, so the next sort is ascending again.
            _isSortedAscending = false;
            OnPropertyChanged(nameof(SortButtonLabel));

            // The settings reset with the preview suppressed, so the fresh items keep the names
            // they arrived with.
            _suppressLivePreview = true;
            try
            {
                SearchText = string.Empty;
                ReplaceText = string.Empty;
                PrefixText = string.Empty;
                SuffixText = string.Empty;
                RemoveFromStart = 0;
                RemoveFromEnd = 0;
                StartNumber = 1;
                Increment = 1;
                NumberingPosition = NumberingPosition.None;
            }
            finally
            {
                _suppressLivePreview = false;
            }

            // Old item references would no longer match the new list, so the selection is emptied.
            _selectedItems.Clear();

            RunValidation();

            var countMessage = Layouts.Count == 1
                ? "1 layout."
                : $"{Layouts.Count} layouts.";
            SetStatus("Refreshed — " + countMessage + "  Any pending changes have been discarded.", false, false);
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Gives outside callers access to the private status setter with the same flag rules.
        /// </summary>
        public void SetStatusPublic(string message, bool isSuccess, bool isError) =>
            SetStatus(message, isSuccess, isError);

        /// <summary>
        /// An item counts as changed when it is marked for deletion or has a name or order change.
        /// Apply also needs at least one surviving layout, and every item must be valid; deleted
        /// items are always set valid by RunValidation.
        /// </summary>
        private bool CanExecuteApplyChanges(object _ = null)
        {
            bool hasAnyChanges = Layouts.Any(l =>
                l.IsMarkedForDeletion || (!l.IsMarkedForDeletion && (l.HasNameChange || l.HasOrderChange)));
            if (!hasAnyChanges) return false;

            // Must have at least one non-deleted item after mutations
            if (Layouts.Count(l => !l.IsMarkedForDeletion) == 0) return false;

            // All non-deleted items must be valid
            return Layouts.All(l => l.IsValid);
        }

        /// <summary>
        /// Only raises ApplyRequested; committing the changes happens in the event's handler.
        /// </summary>
        private void ExecuteApplyChanges(object _ = null) =>
            ApplyRequested?.Invoke(this, Layouts.ToList());

        /// <summary>
        /// Unlike the live preview, this resets names on every item, not just the selection.
        /// Deletion marks and order are left unchanged.
        /// </summary>
        private void ExecuteResetPreview(object _ = null)
        {
            _suppressLivePreview = true;
            try
            {
                SearchText = string.Empty;
                ReplaceText = string.Empty;
                PrefixText = string.Empty;
                SuffixText = string.Empty;
                RemoveFromStart = 0;
                RemoveFromEnd = 0;
                StartNumber = 1;
                Increment = 1;
                NumberingPosition = NumberingPosition.None;
            }
            finally
            {
                _suppressLivePreview = false;
            }

            foreach (var layout in Layouts)
                layout.NewName = layout.OriginalName;

            RunValidation();

            SetStatus("All name previews reset to original names.", false, false);
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// First pass counts trimmed names of active items without regard to case. Second pass
        /// gives each active item the first failing rule: empty, over 255 characters, illegal
        /// character, then duplicate. Items named "Plan-A" and "plan-a " are both flagged as
        /// duplicates.
        /// </summary>
        private void RunValidation()
        {
            // Active items only — deleted items are excluded from both collision
            // checking and validity, and always display as IsValid = true.
            var activeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var layout in Layouts)
            {
                if (layout.IsMarkedForDeletion) continue;
                var name = layout.NewName;
                // Blank names are skipped here; the second pass reports them as empty rather than
                // as duplicates.
                if (string.IsNullOrWhiteSpace(name)) continue;
                var trimmed = name.Trim();
                activeCounts.TryGetValue(trimmed, out int existing);
                activeCounts[trimmed] = existing + 1;
            }

            var duplicates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in activeCounts)
                if (kvp.Value > 1) duplicates.Add(kvp.Key);

            foreach (var layout in Layouts)
            {
                // Deleted items are always valid — they will not be present in
                // the final layout list so their names are irrelevant.
                if (layout.IsMarkedForDeletion)
                {
                    layout.IsValid = true;
                    layout.ErrorMessage = string.Empty;
                    continue;
                }

                var name = layout.NewName;

                if (string.IsNullOrWhiteSpace(name))
                {
                    layout.IsValid = false;
                    layout.ErrorMessage = "Layout name cannot be empty.";
                    continue;
                }

                // The length limit is checked on the untrimmed name, so surrounding spaces count
                // toward 255.
                if (name.Length > 255)
                {
                    layout.IsValid = false;
                    layout.ErrorMessage = $"Name exceeds 255 characters ({name.Length}).";
                    continue;
                }

                // Rejects any character in this list and any control character; only the first
                // offending character is reported.
                const string illegalChars = "<>/\\\":;?*|='";
                char? badChar = null;
                foreach (char c in name)
                {
                    if (illegalChars.IndexOf(c) >= 0 || (c != ' ' && char.IsControl(c)))
                    {
                        badChar = c;
                        break;
                    }
                }

                if (badChar != null)
                {
                    // Control characters are shown as a two-digit hex code, so a tab appears as
                    // \x09.
                    var display = char.IsControl(badChar.Value)
                        ? $"\\x{(int)badChar.Value:X2}"
                        : badChar.Value.ToString();
                    layout.IsValid = false;
                    layout.ErrorMessage = $"Illegal character '{display}' in layout name.";
                    continue;
                }

                // Duplicates are looked up by the trimmed name, matching how the first pass
                // counted them.
                if (duplicates.Contains(name.Trim()))
                {
                    layout.IsValid = false;
                    layout.ErrorMessage = "Duplicate layout name in preview";
                    continue;
                }

                layout.IsValid = true;
                layout.ErrorMessage = string.Empty;
            }

            // Raised only when the list is not empty and every item is marked for deletion.
            if (Layouts.Count(l => !l.IsMarkedForDeletion) == 0 && Layouts.Count > 0)
                SetStatus("Error: AutoCAD requires at least one Paper Space layout.", false, true);
        }

        private void WireLayoutValidationHandlers()
        {
            // Removing before adding means repeat calls never attach the handler twice.
            Layouts.CollectionChanged -= OnLayoutsCollectionChanged;
            Layouts.CollectionChanged += OnLayoutsCollectionChanged;

            foreach (var item in Layouts)
                WireItemValidationHandler(item);
        }
        private void WireItemValidationHandler(LayoutRenameItem item)
        {
            item.PropertyChanged -= OnLayoutItemPropertyChanged;
            item.PropertyChanged += OnLayoutItemPropertyChanged;
        }

        /// <summary>
        /// Only NewName and IsMarkedForDeletion changes trigger revalidation; changes to other
        /// properties, including the IsValid and ErrorMessage values that RunValidation writes, are
        /// ignored.
        /// </summary>
        private void OnLayoutItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(LayoutRenameItem.NewName) &&
                e.PropertyName != nameof(LayoutRenameItem.IsMarkedForDeletion))
                return;

            RunValidation();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Added items are wired and removed items are unwired. A Reset carries no item lists, so
        /// every current item is rewired instead.
        /// </summary>
        private void OnLayoutsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (LayoutRenameItem item in e.OldItems)
                    item.PropertyChanged -= OnLayoutItemPropertyChanged;

            if (e.NewItems != null)
                foreach (LayoutRenameItem item in e.NewItems)
                    WireItemValidationHandler(item);

            if (e.Action == NotifyCollectionChangedAction.Reset)
                foreach (LayoutRenameItem item in Layouts)
                    WireItemValidationHandler(item);
        }

        /// <summary>
        /// Re-assigns NewTabOrder so that non-deleted layouts are numbered 1, 2, 3…
        /// sequentially in their current collection order, and deleted layouts are set to -1.
        /// Must be called after any collection mutation that changes the order or deletion state.
        /// </summary>
        private void SyncNewTabOrders()
        {
            // For [A, B marked, C], the tab orders become 1, -1, 2.
            int sequence = 1;
            for (int i = 0; i < Layouts.Count; i++)
            {
                if (Layouts[i].IsMarkedForDeletion)
                    Layouts[i].NewTabOrder = -1;
                else
                    Layouts[i].NewTabOrder = sequence++;
            }
        }

        /// <summary>
        /// The flags exclude each other: passing both as true sets neither, so the message shows in
        /// the neutral style.
        /// </summary>
        private void SetStatus(string message, bool isSuccess, bool isError)
        {
            IsStatusSuccess = isSuccess && !isError;
            IsStatusError = isError && !isSuccess;
            StatusMessage = message;
        }

        #endregion

        #region Property infrastructure

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Compares with object.Equals, then stores the value and raises the change under the
        /// calling property's name; the return value tells setters whether to rerun the preview.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        #endregion
    }
}
