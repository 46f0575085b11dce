/*
 * Edits the role mapping stored on one or more selected boundary blocks in the active drawing, as
 * a WPF-bindable form. A caller passes the picked ObjectIds to SetCurrentEntity or
 * SetCurrentEntities. These load each block's ViewportData through LayoutStore, reduce the values
 * to shared ones (null where blocks differ) and fill the form while _isLoading is set, so the
 * property setters don't write anything back. After that, a user edit in a setter goes through
 * ApplyToAllSelected (or the separate hatch path). That reloads, changes and saves each selected
 * block's mapping inside a document lock, then updates the block's scale and label attribute.
 * _isSaving makes selection calls that arrive during a write return early, and the status
 * properties report each result.
 */
using Autodesk.AutoCAD.DatabaseServices;
using AcadDoc = Autodesk.AutoCAD.ApplicationServices.Document;
using App.Licensing;
using BatchLayoutGeneratorPro.Abstractions;
using BatchLayoutGeneratorPro.Infrastructure;
using BatchLayoutGeneratorPro.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace BatchLayoutGeneratorPro.ViewModels
{
    public sealed class BoundaryRoleViewModel : INotifyPropertyChanged
    {
        #region State

        /// <summary>
        /// True while the form is filled from stored data; setters check it and only update their
        /// field and notify, so showing a selection never saves it back to the blocks.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Set for the length of a write; it stops a second write from starting inside the first
        /// and makes SetCurrentEntities ignore calls that arrive meanwhile.
        /// </summary>
        private bool _isSaving;
        /// <summary>
        /// Replaced on each SetCurrentEntities call; write paths filter it again because an entity
        /// can be erased after it was picked.
        /// </summary>
        private IReadOnlyList<ObjectId> _currentBoundaryIds = Array.Empty<ObjectId>();
        /// <summary>
        /// Handle text for a single selection; empty when nothing or several blocks are selected,
        /// so status messages then show no handle.
        /// </summary>
        private string _currentHandleHex = string.Empty;
        /// <summary>
        /// Set to a single mapped block's AssemblyViewportTag when it has one, otherwise to the
        /// handle text.
        /// </summary>
        private string _currentPageName = string.Empty;

        #endregion

        #region Role Data

        /// <summary>
        /// Pairs a role value with its display label; ToString returns the label, so a ComboBox
        /// without an item template shows the label text.
        /// </summary>
        public sealed class RoleItem
        {
            public string Label { get; }
            public ViewportRole Value { get; }

            public RoleItem(ViewportRole value, string label)
            {
                Value = value;
                Label = label;
            }

            public override string ToString() => Label;
        }

        /// <summary>
        /// The first entry is the placeholder shown when selected blocks have different roles. It
        /// is recognised everywhere by its label, not its value, so the label text must match in
        /// each comparison.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<RoleItem> _availableRoles
            = new System.Collections.ObjectModel.ObservableCollection<RoleItem>
            {
                new RoleItem((ViewportRole)(-99),       "*VARIES*"),
                new RoleItem(ViewportRole.None,         "None  (Remove role)"),
                new RoleItem(ViewportRole.Plan,         "Plan View"),
                new RoleItem(ViewportRole.Profile,      "Profile View"),
                new RoleItem(ViewportRole.CrossSection, "Cross Section"),
                new RoleItem(ViewportRole.Keyplan,      "Keyplan"),
                new RoleItem(ViewportRole.Legend,       "Legend"),
                new RoleItem(ViewportRole.ProfileBand,  "Profile Band"),
                new RoleItem(ViewportRole.Detail,       "Detail View"),
                new RoleItem(ViewportRole.Custom,       "Custom…")
            };

        public System.Collections.ObjectModel.ObservableCollection<RoleItem> AvailableRoles
            => _availableRoles;

        private RoleItem _selectedRoleItem;
        public RoleItem SelectedRoleItem
        {
            get => _selectedRoleItem;
            set
            {
                // SetField returns false for an unchanged value, so picking the same item again
                // saves nothing.
                if (!SetField(ref _selectedRoleItem, value)) return;
                // While loading, and for null or the placeholder, only the displayed selection
                // changes; stored roles are left as they are.
                if (_isLoading || value == null || value.Label == "*VARIES*") return;
                var role = value.Value;

                // Auto-enable "Repeat on all pages" for shared reference content
                if (role == ViewportRole.Legend || role == ViewportRole.Keyplan)
                    RepeatOnAllPages = true;

                // For Legend and Keyplan, RepeatOnAllPages was just set above. Its own setter has
                // already saved that flag to the blocks in a separate pass, before this role write
                // runs as a second pass.
                ApplyToAllSelected(d =>
                {
                    d.Role = role;
                    // Only clear the label if we are NOT using Custom
                    if (role != ViewportRole.Custom)
                        d.CustomRoleLabel = string.Empty;
                });
            }
        }

        #endregion

        #region Annotation Scales

        /// <summary>
        /// A named annotation scale from the drawing; CustomScale is paper units over drawing
        /// units, so 1 paper to 100 drawing units gives 0.01, and zero drawing units gives 0
        /// instead of a division by zero.
        /// </summary>
        public sealed class AnnotationScaleItem
        {
            public string Name { get; }
            public double PaperUnits { get; }
            public double DrawingUnits { get; }
            public double CustomScale => DrawingUnits != 0 ? PaperUnits / DrawingUnits : 0;

            public AnnotationScaleItem(string name, double paperUnits, double drawingUnits)
            {
                // A null name becomes empty so ToString and the placeholder name checks never see
                // null.
                Name = name ?? string.Empty;
                PaperUnits = paperUnits;
                DrawingUnits = drawingUnits;
            }

            public override string ToString() => Name;
        }

        /// <summary>
        /// Set once the scale list is filled; later selections reuse the list without reading the
        /// drawing again.
        /// </summary>
        private bool _annotationScalesLoaded;
        private System.Collections.ObjectModel.ObservableCollection<AnnotationScaleItem> _availableScales = new();
        public System.Collections.ObjectModel.ObservableCollection<AnnotationScaleItem> AvailableScales => _availableScales;

        private AnnotationScaleItem _selectedAnnotationScale;
        public AnnotationScaleItem SelectedAnnotationScale
        {
            get => _selectedAnnotationScale;
            set
            {
                if (!SetField(ref _selectedAnnotationScale, value)) return;
                // Null and the placeholder only change the display, so they never overwrite the
                // scales stored on the blocks.
                if (_isLoading || value == null || value.Name == "*VARIES*") return;

                // Picking a scale goes through the CustomScaleText setter, and that setter is what
                // saves the scale to the blocks. The round-trip form keeps the ratio whole.
                CustomScaleText = value.CustomScale.ToString("R", CultureInfo.InvariantCulture);
            }
        }

        #endregion

        #region Repeat on All Pages

        private bool _repeatOnAllPages;
        public bool RepeatOnAllPages
        {
            get => _repeatOnAllPages;
            set
            {
                // Unchanged values and values set while loading stop here; otherwise the flag is
                // saved to every selected block.
                if (!SetField(ref _repeatOnAllPages, value)) return;
                if (_isLoading) return;
                ApplyToAllSelected(d => d.RepeatOnAllPages = value);
            }
        }

        #endregion

        #region Hatching

        private bool _showHatching;

        /// <summary>
        /// Show or hide the solid fill hatch pattern bound to this boundary.
        /// </summary>
        public bool ShowHatching
        {
            get => _showHatching;
            set
            {
                if (!SetField(ref _showHatching, value))
                    return;

                if (_isLoading)
                    return;

                // Hatching takes its own path because it changes viewport hatches through the
                // helpers, not just a mapping field.
                ApplyShowHatchingToAllSelected(value);
            }
        }

        #endregion

        #region Label Visibility

        private bool _showLabel = true;

        /// <summary>Show or hide the title label in the final sheet layout.</summary>
        public bool ShowLabel
        {
            get => _showLabel;
            set
            {
                if (!SetField(ref _showLabel, value)) return;
                if (_isLoading) return;
                ApplyToAllSelected(d => d.ShowLabel = value);
            }
        }

        #endregion

        #region Page Number

        /// <summary>
        /// Starts at 1; null means the selected blocks carry different page numbers.
        /// </summary>
        private int? _pageNumber = 1;

        /// <summary>
        /// Page number of the selected boundaries; null when the selection differs.
        /// </summary>
        public int? PageNumber
        {
            get => _pageNumber;
            set
            {
                // During a load the value is only stored and announced, with no save.
                if (_isLoading)
                {
                    SetField(ref _pageNumber, value);
                    return;
                }

                // Null (the differing-values state) is displayed but not saved, so each block
                // keeps its own page number.
                if (value == null)
                {
                    SetField(ref _pageNumber, null);
                    return;
                }

                int pageNumber = value.Value;
                // Only a changed number is saved; for example, going from 3 to 4 writes 4 to every
                // selected block.
                if (SetField(ref _pageNumber, pageNumber))
                    ApplyToAllSelected(d => d.PageNumber = pageNumber);

                if (pageNumber != value.Value)
                    OnPropertyChanged();
            }
        }

        #endregion

        #region Custom Scale

        /// <summary>
        /// Starts at 0, which the validation text treats as Fit.
        /// </summary>
        private double? _customScale = 0.0;

        /// <summary>
        /// Bound to the scale ComboBox text box. 
        /// </summary>
        public string CustomScaleText
        {
            // Null when the selected blocks differ; otherwise FormatScale shows at most six
            // significant digits while the full value is kept.
            get => _customScale.HasValue ? FormatScale(_customScale.Value) : null;
            set
            {
                // Text pushed back by the view during a load, and null text, are ignored; text
                // that fails TryParseScale leaves the stored scale alone and raises the error
                // flags.
                if (_isLoading) return;
                if (value == null) return;
                if (!TryParseScale(value, out double parsed))
                    return;

                // Set the backing field directly rather than through a property setter
                _customScale = parsed;
                // Announcing the change makes the box show the formatted value, so typed "0.0100"
                // is shown again as "0.01".
                OnPropertyChanged(nameof(CustomScaleText));
                // Empty text parses as 0, so clearing the box saves 0 to every selected block.
                ApplyToAllSelected(d => d.CustomScale = parsed);
            }
        }

        private string _scaleValidationError = string.Empty;
        /// <summary>
        /// Validation error bound by the Views.
        /// </summary>
        public string ScaleValidationError
        {
            get => _scaleValidationError;
            private set => SetField(ref _scaleValidationError, value);
        }

        private bool _hasScaleError;
        /// <summary>
        /// True when the entered scale text is invalid.
        /// </summary>
        public bool HasScaleError
        {
            get => _hasScaleError;
            private set => SetField(ref _hasScaleError, value);
        }

        #endregion

        #region Selected entity display

        private string _entityHandleDisplay = "(No entity selected)";
        /// <summary>Persistent label shown above the form.</summary>
        public string EntityHandleDisplay
        {
            get => _entityHandleDisplay;
            private set => SetField(ref _entityHandleDisplay, value);
        }

        private bool _isEntitySelected;
        /// <summary>True when a valid boundary entity handle is loaded.</summary>
        public bool IsEntitySelected
        {
            get => _isEntitySelected;
            private set => SetField(ref _isEntitySelected, value);
        }

        /// <summary>
        /// Together with IsEntitySelected, this decides whether the Clear command is enabled.
        /// </summary>
        private bool _hasExistingMapping;
        /// <summary>True when the selected entity already carries a stored mapping.</summary>
        public bool HasExistingMapping
        {
            get => _hasExistingMapping;
            private set => SetField(ref _hasExistingMapping, value);
        }

        private string _existingMappingSummary = string.Empty;
        /// <summary>Human-readable summary of the current mapping, if any.</summary>
        public string ExistingMappingSummary
        {
            get => _existingMappingSummary;
            private set => SetField(ref _existingMappingSummary, value);
        }

        #endregion

        #region Status banner

        private string _statusMessage = "Select a boundary entity in Model Space.";
        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetField(ref _statusMessage, value);
        }

        private bool _isStatusSuccess;
        public bool IsStatusSuccess
        {
            get => _isStatusSuccess;
            private set => SetField(ref _isStatusSuccess, value);
        }

        private bool _isStatusError;
        public bool IsStatusError
        {
            get => _isStatusError;
            private set => SetField(ref _isStatusError, value);
        }

        #endregion

        #region Commands

        public System.Windows.Input.ICommand ClearEntityCommand { get; }
        public System.Windows.Input.ICommand IncrementPageCommand { get; }
        public System.Windows.Input.ICommand DecrementPageCommand { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// The role is set on the field directly, so construction neither saves nor notifies; the
        /// form starts on the placeholder entry.
        /// </summary>
        public BoundaryRoleViewModel()
        {
            // Default to the first item in the role list
            _selectedRoleItem = _availableRoles[0];

            // Clearing needs a selection that already has a mapping; the
            // InvalidateRequerySuggested calls after state changes ask WPF to re-query these
            // conditions.
            ClearEntityCommand = new RelayCommand(ExecuteClearEntity,
                _ => _isEntitySelected && _hasExistingMapping);

            // A null page number counts as 0 here, so the first press gives 1; the value goes
            // through the PageNumber setter and is saved to all selected blocks.
            IncrementPageCommand = new RelayCommand(
                _ => PageNumber = (PageNumber ?? 0) + 1,
                _ => _isEntitySelected);

            // A null page number counts as 1, so a press gives 0; like increment, it saves through
            // the PageNumber setter.
            DecrementPageCommand = new RelayCommand(
                _ => PageNumber = (PageNumber ?? 1) - 1,
                _ => _isEntitySelected);
        }

        #endregion

        #region Public API

        /// <summary>
        /// Called by the requester callback whenever the user picks a block (Single mode).
        /// </summary>
        public void SetCurrentEntity(ObjectId boundaryId, string entityHandle = "")
        {
            // A null or erased id clears the selection through the empty-list path.
            if (boundaryId.IsNull || boundaryId.IsErased)
            {
                SetCurrentEntities(Array.Empty<ObjectId>(), "");
                return;
            }

            // An empty handle lets SetCurrentEntities fall back to the id's own handle text.
            SetCurrentEntities(new[] { boundaryId }, entityHandle);
        }

        /// <summary>
        /// Called by the requester callback when the user picks one or more blocks (Batch mode).
        /// When multiple blocks are selected, all setting changes apply to every block.
        /// </summary>
        public void SetCurrentEntities(System.Collections.Generic.IReadOnlyList<ObjectId> boundaryIds, string representativeHandle = "")
        {
            // A selection arriving during a write is dropped, so the write finishes against the
            // ids it started with.
            if (_isSaving)
                return;

            // A null list counts as empty, and null or erased ids are dropped; picking one live
            // block and one erased block takes the single-block path.
            var ids = (boundaryIds ?? Array.Empty<ObjectId>())
                .Where(id => !id.IsNull && !id.IsErased)
                .ToList();

            _currentBoundaryIds = ids;

            // Nothing valid is selected: ResetFormToDefaults suppresses writes, so only the
            // display and state are cleared.
            if (ids.Count == 0)
            {
                ResetFormToDefaults();
                _currentPageName = string.Empty;
                _currentHandleHex = string.Empty;

                IsEntitySelected = false;
                EntityHandleDisplay = "(No entity selected)";
                HasExistingMapping = false;
                ExistingMappingSummary = string.Empty;

                SetStatus("Select one or more boundary entities in Model Space.", false, false);
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                return;
            }

            IsEntitySelected = true;
            // The scale list is read on the first non-empty selection, when a document is
            // available.
            EnsureAnnotationScalesLoaded();

            if (ids.Count == 1)
            {
                // A handle supplied by the caller takes priority over the ObjectId's own handle
                // text.
                _currentHandleHex = string.IsNullOrWhiteSpace(representativeHandle)
                    ? ids[0].Handle.ToString()
                    : representativeHandle;
                EntityHandleDisplay = $"Handle: {_currentHandleHex}";
            }
            else
            {
                _currentHandleHex = string.Empty;
                EntityHandleDisplay = $"{ids.Count} blocks selected";
            }

            var variants = new List<ViewportData>(ids.Count);
            bool anyExistingMapping = false;

            // A failed read counts as no mapping and shows a warning; the status set at the end of
            // this method then replaces that message.
            foreach (var id in ids)
            {
                ViewportData variant = null;
                try
                {
                    variant = LayoutStore.LoadViewportMapping(id);
                }
                catch (Exception ex)
                {
                    SetStatus("Warning: Could not read XRecord — " + ex.Message, false, true);
                }

                variants.Add(variant);
                if (variant != null)
                    anyExistingMapping = true;
            }

            // The first block that has a mapping; it drives the single-block summary and page
            // name.
            var primaryVariant = variants.FirstOrDefault(d => d != null);

            // Single-entity: no existing mapping → reset to defaults.
            if (ids.Count == 1 && primaryVariant == null)
            {
                // A single unmapped block shows defaults; its first edit creates the mapping
                // through ApplyToAllSelected.
                ResetFormToDefaults();
                _currentPageName = _currentHandleHex;
                HasExistingMapping = false;
                ExistingMappingSummary = string.Empty;
                SetStatus("No mapping yet  ·  changes save automatically.", false, false);
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                return;
            }

            // Batch mode (or single entity with existing mapping): compute common values.
            var resolvedVariants = variants.Select(d => d ?? new ViewportData()).ToList();

            // Each value is null when any two blocks disagree; for example, page numbers 2 and 3
            // give null and an empty page box.
            var commonRole = CommonValue(resolvedVariants, d => d.Role);
            var commonPageNumber = CommonValue(resolvedVariants, d => d.PageNumber);
            var commonCustomScale = CommonValue(resolvedVariants, d => d.CustomScale);
            var commonRepeat = CommonValue(resolvedVariants, d => d.RepeatOnAllPages);
            var commonHatch = CommonValue(resolvedVariants, d => d.ShowHatching);
            var commonShowLabel = CommonValue(resolvedVariants, d => d.ShowLabel);

            // From here the setters only update fields and notify, so filling the form saves
            // nothing.
            _isLoading = true;
            try
            {
                if (commonRole == null)
                {
                    // Find the item that represents the VARIES placeholder
                    SelectedRoleItem = _availableRoles.FirstOrDefault(r => r.Label == "*VARIES*");
                }
                else
                {
                    // A role that matches no list item leaves the selection null.
                    SelectedRoleItem = _availableRoles.FirstOrDefault(r => r.Value == commonRole);
                }

                // Set directly with a notification, so a null (differing) value is displayed
                // without going through the setter.
                _pageNumber = commonPageNumber;
                OnPropertyChanged(nameof(PageNumber));

                _customScale = commonCustomScale;
                OnPropertyChanged(nameof(CustomScaleText));

                // Differing flags show as these defaults, because a check box has no mixed state
                // here: repeat off, hatching off, label on.
                RepeatOnAllPages = commonRepeat ?? false;
                ShowHatching = commonHatch ?? false;
                ShowLabel = commonShowLabel ?? true;

                // A shared scale selects the drawing scale whose ratio matches within 1e-9, or
                // null if none does; differing scales select the placeholder, which exists only
                // after the list loaded.
                SelectedAnnotationScale = commonCustomScale != null
                    ? FindMatchingAnnotationScale(commonCustomScale.Value)
                    : _availableScales.FirstOrDefault(s => s.Name == "*VARIES*");
                // Null = not yet in _availableScales (e.g. annotation scale load failed)
            }
            finally
            {
                // Restored in finally so that a throwing setter does not leave the form unable to
                // save.
                _isLoading = false;
            }

            _currentPageName = ids.Count == 1 && primaryVariant != null && !string.IsNullOrWhiteSpace(primaryVariant.AssemblyViewportTag)
                ? primaryVariant.AssemblyViewportTag
                : _currentHandleHex;

            HasExistingMapping = anyExistingMapping;
            // A single block shows its mapping's own text; a batch shows a count.
            ExistingMappingSummary = ids.Count == 1
                ? primaryVariant?.ToString() ?? string.Empty
                : $"{ids.Count} blocks · edits apply to all (\"*VARIES*\" = differing values)";
            // The success flag shows whether any selected block already had a mapping.
            SetStatus(
                ids.Count == 1 ? $"Mapping loaded  ·  Role: {commonRole}" : $"{ids.Count} blocks loaded  ·  edits apply to all selected.",
                anyExistingMapping,
                false);
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Returns the first item's value when every item gives an equal value under the default
        /// comparer, otherwise null; an empty list gives null. The struct constraint allows
        /// returning T?.
        /// </summary>
        private static T? CommonValue<T>(IReadOnlyList<ViewportData> items, Func<ViewportData, T> selector)
            where T : struct
        {
            if (items.Count == 0) return null;

            var first = selector(items[0]);
            for (int i = 1; i < items.Count; i++)
            {
                if (!EqualityComparer<T>.Default.Equals(selector(items[i]), first))
                    return null;
            }

            return first;
        }

        /// <summary>
        /// Each selected block's mapping is read fresh, changed by mutate and saved. Only the
        /// changed field is overwritten, and the other fields keep each block's own values. The
        /// block's scale and label attribute are then brought into line with the saved data.
        /// </summary>
        private void ApplyToAllSelected(Action<ViewportData> mutate)
        {
            // Blocks writes caused by loading and nested writes started by setters called during a
            // save.
            if (_isLoading || _isSaving) return;

            _isSaving = true;
            try
            {
                var ids = _currentBoundaryIds.Where(id => !id.IsNull && !id.IsErased).ToList();
                if (ids.Count == 0) return;

                // With no active document nothing is saved and the status is left unchanged.
                var doc = HostServices.App.ActiveDocument;
                if (doc == null) return;

                int updated = 0;

                // AutoCAD requires the document lock for database writes made from UI event
                // handlers outside a command.
                using (doc.LockDocument())
                {
                    foreach (var id in ids)
                    {
                        if (id.IsNull || id.IsErased)
                            continue;

                        ViewportData data;
                        try
                        {
                            // A mapping that can't be read is replaced by a new ViewportData, so
                            // the save writes defaults plus this one change.
                            data = LayoutStore.LoadViewportMapping(id) ?? new ViewportData();
                        }
                        catch
                        {
                            data = new ViewportData();
                        }

                        // Record the model-space block handle if not yet set.
                        if (string.IsNullOrEmpty(data.ModelBoundaryHandle))
                            data.ModelBoundaryHandle = id.Handle.ToString();

                        mutate(data);

                        LayoutStore.SaveViewportMapping(id, data);

                        // The block is scaled by the inverse ratio, so 0.01 gives a block scale of
                        // 100; 0 (Fit) leaves the block scale untouched.
                        if (data.CustomScale > 0)
                            ViewportHelpers.ApplyBlockScale(id, 1.0 / data.CustomScale);

                        // The label attribute is rebuilt after each save from the data and the
                        // global settings, so it follows role and scale edits.
                        ViewportHelpers.SetRoleAttribute(id,
                            ViewportHelpers.BuildViewportLabel(
                                data,
                                GlobalSettingsStore.Instance.Settings,
                                doc.Database));
                        updated++;
                    }
                }

                // A failed screen refresh is ignored because the data is already saved.
                try { doc.Editor.UpdateScreen(); } catch { }

                HasExistingMapping = updated > 0;
                // A single block re-reads its saved summary and keeps the old text if that read
                // fails.
                ExistingMappingSummary = ids.Count == 1 && updated == 1
                    ? TryLoadSummary(ids[0]) ?? ExistingMappingSummary
                    : $"{updated} blocks · edits apply to all (\"*VARIES*\" = differing values)";

                SetStatus(
                    updated == 1 ? $"Saved  ·  Handle: {_currentHandleHex}" : $"Saved  ·  {updated} blocks updated.",
                    true,
                    false);
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex)
            {
                SetStatus("Error saving mapping: " + ex.Message, false, true);
            }
            finally
            {
                // Cleared in finally, so an exception does not leave the form refusing later edits
                // and selections.
                _isSaving = false;
            }
        }

        /// <summary>
        /// Ensures each block has a mapping, then hands all ids to the hatch helper in one call,
        /// sets each block's hatch visibility and regenerates the drawing. The mapping summary and
        /// HasExistingMapping are not refreshed here.
        /// </summary>
        private void ApplyShowHatchingToAllSelected(bool show)
        {
            if (_isLoading || _isSaving)
                return;

            _isSaving = true;
            try
            {
                var ids = _currentBoundaryIds.Where(id => !id.IsNull && !id.IsErased).ToList();
                if (ids.Count == 0)
                    return;

                var doc = HostServices.App.ActiveDocument;
                if (doc == null)
                    return;

                using (doc.LockDocument())
                {
                    // A block with no mapping yet gets one, so that the viewport helpers write the
                    // flag into every selected block's mapping and the form reads it back.
                    foreach (var id in ids)
                        if (LayoutStore.LoadViewportMapping(id) == null)
                            LayoutStore.SaveViewportMapping(id, new ViewportData { ModelBoundaryHandle = id.Handle.ToString() });
                    // Called once for the whole list, after the mappings exist.
                    ViewportHelpers.ApplyHatchToViewports(ids, show, GlobalSettingsStore.Instance.Settings);

                    foreach (var id in ids)
                    {
                        ViewportHelpers.SetHatchVisibility(id, show);
                    }
                }

                // Regen instead of UpdateScreen, so the drawing display is rebuilt after the hatch
                // changes.
                try { doc.Editor.Regen(); } catch { }
                SetStatus(show ? $"Hatching applied to {ids.Count} block(s)." : $"Hatching removed from {ids.Count} block(s).", true, false);
            }
            catch (Exception ex)
            {
                SetStatus("Error updating hatch: " + ex.Message, false, true);
            }
            finally
            {
                _isSaving = false;
            }
        }

        #endregion

        #region Private — Save

        /// <summary>
        /// Returns null both when there is no mapping and when the read throws.
        /// </summary>
        private static string TryLoadSummary(ObjectId id)
        {
            try { return LayoutStore.LoadViewportMapping(id)?.ToString(); }
            catch { return null; }
        }

        #endregion

        #region Private — Annotation scales

        /// <summary>
        /// Populates AvailableScales from the document's annotation scale collection.
        /// Prepends a *VARIES* entry for selections with differing scales.
        /// Safe to call multiple times; loads only once.
        /// </summary>
        private void EnsureAnnotationScalesLoaded()
        {
            // Once the list is loaded, later calls return at once.
            if (_annotationScalesLoaded) return;

            try
            {
                var doc = HostServices.App.ActiveDocument;
                // Without a document the flag stays false, so the next selection tries again.
                if (doc == null) return;

                var scales = ViewportHelpers.GetAnnotationScales(doc.Database);

                _availableScales.Clear();
                // The placeholder's -1/-1 ratio works out to 1, so scale matching excludes it by
                // name, not by ratio.
                _availableScales.Add(new AnnotationScaleItem("*VARIES*", -1, -1));
                foreach (var s in scales)
                    _availableScales.Add(new AnnotationScaleItem(s.Name, s.PaperUnits, s.DrawingUnits));

                // The placeholder makes the count at least one, so a successful read marks the
                // list loaded even when the drawing has no scales.
                _annotationScalesLoaded = _availableScales.Count > 0;
            }
            catch (Exception ex)
            {
                // Non-fatal — combo will just be empty; scale name is not auto-set on load.
                SetStatus("Warning: could not read annotation scales — " + ex.Message, false, true);
            }
        }

        /// <summary>
        /// Matches by ratio within 1e-9; a stored 0.01 selects a 1:100 scale, whose ratio is 1/100.
        /// </summary>
        private AnnotationScaleItem FindMatchingAnnotationScale(double customScale)
        {
            return _availableScales.FirstOrDefault(s =>
                s.Name != "*VARIES*" &&
                Math.Abs(s.CustomScale - customScale) < 1e-9);
        }

        #endregion

        #region Private — Commands

        /// <summary>
        /// Removes the mapping from each selected block and counts the removals. The selection
        /// stays, and the form returns to defaults without writing, because ResetFormToDefaults
        /// sets _isLoading.
        /// </summary>
        private void ExecuteClearEntity(object _)
        {
            var ids = _currentBoundaryIds.Where(id => !id.IsNull && !id.IsErased).ToList();
            if (ids.Count == 0)
            {
                SetStatus("No entity selected.", success: false, error: true);
                return;
            }

            try
            {
                var doc = HostServices.App.ActiveDocument;
                if (doc == null)
                {
                    SetStatus("No active document.", success: false, error: true);
                    return;
                }

                int cleared = 0;
                using (doc.LockDocument())
                {
                    foreach (var id in ids)
                        if (LayoutStore.RemoveViewportMapping(id)) cleared++;
                }

                ResetFormToDefaults();
                HasExistingMapping = false;
                ExistingMappingSummary = string.Empty;
                string statusMsg = cleared > 0
                    ? (ids.Count == 1 ? $"Mapping cleared  ·  Handle: {_currentHandleHex}" : $"Cleared {cleared} of {ids.Count} block mappings.")
                    : "No mapping was present on the selection.";
                // Success if at least one mapping was removed; an error if none was present.
                SetStatus(statusMsg, cleared > 0, cleared == 0);
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex)
            {
                SetStatus("Error clearing mapping: " + ex.Message, success: false, error: true);
            }
        }

        #endregion

        #region Private — Helpers

        /// <summary>
        /// Saves and restores the previous _isLoading value, so calling this inside a load leaves
        /// the flag set. The setters below therefore only update the display, and the role goes
        /// back to the first list entry.
        /// </summary>
        private void ResetFormToDefaults()
        {
            bool loading = _isLoading;
            _isLoading = true;
            try
            {
                SelectedRoleItem = _availableRoles.Count > 0 ? _availableRoles[0] : null;
                RepeatOnAllPages = false;
                ShowHatching = false;
                ShowLabel = true;
                // Runs through the setter's loading branch, which stores and notifies without
                // saving.
                PageNumber = 1;
                _customScale = 0.0;
                OnPropertyChanged(nameof(CustomScaleText));
                SelectedAnnotationScale = null;
            }
            finally
            {
                _isLoading = loading;
            }
        }

        /// <summary>
        /// Empty text is valid and gives 0. Otherwise the text is parsed with the invariant culture
        /// and any number style, so "0.5" gives 0.5. Negative values such as "-2" are rejected with
        /// a message, and the error properties are updated on every call.
        /// </summary>
        private bool TryParseScale(string text, out double scale)
        {
            scale = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                HasScaleError = false;
                ScaleValidationError = string.Empty;
                return true; // Empty is valid (Auto)
            }

            if (!double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed))
            {
                HasScaleError = true;
                ScaleValidationError = "Must be a valid ratio (e.g., 1 for 1:1000m, 1/480 for Imperial, or 0 for Fit)";
                return false;
            }
            if (parsed < 0)
            {
                HasScaleError = true;
                ScaleValidationError = "Scale must be 0 (Fit) or a positive ratio";
                return false;
            }

            scale = parsed;
            HasScaleError = false;
            ScaleValidationError = string.Empty;
            return true;
        }

        /// <summary>
        /// Zero shows as "0"; other values use six significant digits, so 1/480 shows as
        /// "0.00208333".
        /// </summary>
        private static string FormatScale(double scale)
        {
            return scale == 0 ? "0" : scale.ToString("G6", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Passing success and error together sets neither flag, which leaves a neutral banner.
        /// </summary>
        private void SetStatus(string message, bool success, bool error)
        {
            IsStatusSuccess = success && !error;
            IsStatusError = error && !success;
            StatusMessage = message;
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Compares with object.Equals, stores the value and notifies with the caller's property
        /// name; it returns whether anything changed, which lets setters skip saving unchanged
        /// values.
        /// </summary>
        private bool SetField<T>(ref T field, T value,
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #endregion
    }
}
