/*
 * Builds and updates paper-space sheets from viewport Smart Blocks placed in model space. Both
 * public entry points reduce the selection to assembly/page pairs. They scan model space for every
 * matching block and for blocks flagged to repeat on all pages, then walk pages in ascending
 * order. Generation clones or imports a template layout, stamps it with assembly metadata and
 * synchronizes it, while sync locates the stamped or name-matched sheet. SynchronizeSheet pairs
 * content viewports with blocks, writes view centre, twist and scale, re-checks them after commit
 * and writes the paired viewport handle back onto each block. A static step label feeds failure
 * messages, and the user's current layout is restored at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using BatchLayoutGeneratorPro.Models;

namespace App.Licensing;

/// <summary>
/// Core batch generation and synchronization engine for the Assembly Layout system.
/// It generates sheets from <see cref="LayoutAssembly"/> configuration data, and uses
/// <see cref="LayoutMetadata"/> and <see cref="ViewportData"/> stamps for re-synchronization.
/// </summary>
public static class LayoutSynchronizer
{
    /// <summary>
    /// Marks a model-space block as a viewport Smart Block; ScanViewportBlocks matches it
    /// case-insensitively, and SlotFromBlockName expects names built as this prefix, the sanitized
    /// tag, an underscore and a one-based slot number.
    /// </summary>
    private const string ViewportBlockPrefix = "GR_VP_";
    /// <summary>
    /// Layouts whose names start with this prefix are never chosen as templates by either
    /// PickTemplateLayout overload.
    /// </summary>
    private const string LegacySheetPrefix = "Sheet_";

    /// <summary>
    /// Label of the step in progress, set before each risky call so the catch blocks and the
    /// layout-switch log can name the failing step; it is static, shared by both entry points, and
    /// keeps its last value between runs.
    /// </summary>
    private static string _lastAttempt = "idle";

    /// <summary>
    /// One viewport block found in model space: its insertion point becomes the viewport's view
    /// centre and its rotation the negated twist; ViewportInfo stays null until ScanViewportBlocks
    /// loads the block's mapping.
    /// </summary>
    private sealed class SmartBlockEntry
    {
        public ObjectId BlockId;
        public Point3d Position;
        public double Rotation;
        public ViewportData? ViewportInfo;
        public string Handle = string.Empty;
        public string BlockName = string.Empty;
    }

    /// <summary>
    /// One content viewport of a sheet and the role key it expects; Role stays null when no source
    /// names a role, while RoleLabel and Source only feed log and editor messages.
    /// </summary>
    private sealed class ViewportSlot
    {
        public int Index;
        public Viewport? Viewport;
        public string? Role;
        public string RoleLabel = "Unassigned";
        public string Source = "none";
    }

    /// <summary>
    /// Values ApplyBlockView intended for one viewport, kept so VerifyAndRepairAppliedViews can
    /// compare them after commit; Scale is 0 when no scale was written.
    /// </summary>
    private sealed class ViewportState
    {
        public ObjectId ViewportId;
        public Point2d Center;
        public double Twist;
        public double Scale;
    }

    /// <summary>Batch-generates new drawing sheets for explicitly selected viewport Smart Blocks only.</summary>
    public static LayoutChangeSet GenerateLayouts(Document doc, IEnumerable<ObjectId> selectedSmartBlocks)
    {
        if (doc is null) throw new ArgumentNullException(nameof(doc));
        if (selectedSmartBlocks is null) throw new ArgumentNullException(nameof(selectedSmartBlocks));

        var db = doc.Database;
        var editor = doc.Editor;
        var report = new LayoutChangeSet();

        // Only the selected blocks decide which assembly/page pairs run, but every model-space
        // block sharing a selected pair is gathered later, so selecting one block of a page
        // processes the whole page.
        var targetPairs = ExtractTargetPairsFromSelection(selectedSmartBlocks);
        if (targetPairs.Count == 0)
        {
            report.Warnings.Add("None of the selected objects are viewport Smart Blocks carrying a valid assembly ID and page number.");
            return report;
        }

        // Keys are lower-cased assembly IDs, matching the lower-cased IDs produced from block
        // mappings; ToDictionary throws if two stored assemblies share an ID.
        var assembliesById = LayoutStore.LoadAssemblies(db)
            .ToDictionary(a => a.AssemblyId.ToString().ToLowerInvariant(), a => a, StringComparer.OrdinalIgnoreCase);

        // The out dictionary maps each assembly to slot index and voted role, counted over all of
        // that assembly's model blocks, including pages that were not selected.
        var candidates = ScanViewportBlocks(db, targetPairs, out var derivedSlotRolesByAssembly);
        if (candidates.Count == 0)
        {
            report.Warnings.Add("No viewport Smart Blocks were found in Model Space for the selected assembly/page combinations.");
            return report;
        }

        var lm = LayoutManager.Current;
        // Captured before any page switches to its new sheet, so the finally block can return the
        // user to this layout.
        var originalLayout = lm.CurrentLayout;
        try
        {
            foreach (var assemblyGroup in candidates)
            {
                string assemblyId = assemblyGroup.Key;
                var pageGroups = assemblyGroup.Value;

                if (!assembliesById.TryGetValue(assemblyId, out var assembly))
                {
                    report.Warnings.Add($"Assembly with ID \"{assemblyId}\" was not found in the Named Object Dictionary.  Its blocks will be skipped.  Re-insert the assembly or re-run the Assembly Manager to fix this.");
                    continue;
                }

                // Assembly-level fallback template: the first layout in dictionary enumeration
                // order that is neither Model nor a legacy Sheet_ layout; GenerateSinglePage
                // prefers a layout named by the page's own block tags.
                string? defaultTemplate = PickTemplateLayout(db, assembly);
                editor.WriteMessage($"\n[GR] Processing assembly \"{assembly.Name}\" " +
                                    $"({pageGroups.Count} page(s))...");

                // Pages already stamped with this assembly's metadata are skipped, so generation
                // never overwrites a sheet that sync is meant to update.
                var existingSheets = GetExistingSheetsByAssemblyAndPage(db, assemblyId);
                // Ascending page order makes new tabs appear in page order and gives the report's
                // Names list the same order, which the tab renumbering below relies on.
                foreach (int pageNumber in pageGroups.Keys.OrderBy(n => n))
                {
                    var pageBlocks = pageGroups[pageNumber];

                    if (existingSheets.TryGetValue(pageNumber, out var existing))
                    {
                        report.Warnings.Add($"Skipped Page {pageNumber}: Layout \"{existing.Name}\" " +
                                            $"already exists (Assembly: \"{assembly.Name}\"). " +
                                            $"Use GR_SyncLayouts to update it.");
                        editor.WriteMessage($"\n[GR] Skipped Page {pageNumber} – layout " +
                                            $"\"{existing.Name}\" already exists.");
                        continue;
                    }

                    // A failing page is reported with the current step label and logged, and the
                    // loop continues with the next page.
                    try
                    {
                        derivedSlotRolesByAssembly.TryGetValue(assemblyId, out var derived);
                        GenerateSinglePage(doc, db, editor, pageNumber, pageBlocks,
                                           defaultTemplate, assembly, report, derived);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception eex)
                    {
                        report.Warnings.Add($"Assembly \"{assembly.Name}\" / Page {pageNumber} failed " +
                                            $"during {_lastAttempt} ({eex.ErrorStatus}): {eex.Message}");
                        editor.WriteMessage($"\n[GR] Page {pageNumber} of \"{assembly.Name}\" could not be " +
                                            $"generated — the CAD kernel rejected the '{_lastAttempt}' step " +
                                            $"({eex.ErrorStatus}). Details: {BatchLayoutGeneratorPro.Abstractions.HostServices.Ribbon.DiagnosticsLogPath}");
                        DiagnosticsLog.LogException(
                            $"GenerateSinglePage: assembly '{assembly.Name}' page {pageNumber}, step '{_lastAttempt}'", eex);
                    }
                    catch (Exception ex)
                    {
                        report.Warnings.Add($"Assembly \"{assembly.Name}\" / Page {pageNumber} failed " +
                                            $"during {_lastAttempt}: {ex.Message}");
                        editor.WriteMessage($"\n[GR] Page {pageNumber} of \"{assembly.Name}\" could not be " +
                                            $"generated ('{_lastAttempt}' step failed: {ex.Message}). " +
                                            $"Details: {BatchLayoutGeneratorPro.Abstractions.HostServices.Ribbon.DiagnosticsLogPath}");
                        DiagnosticsLog.LogException(
                            $"GenerateSinglePage: assembly '{assembly.Name}' page {pageNumber}, step '{_lastAttempt}'", ex);
                    }
                }
            }

            // Moves each sheet named in the report behind the current highest tab, in report
            // order; for example, with tabs up to 3 and two new sheets, they get 4 and 5. If
            // anything throws, the transaction is not committed and tab order is left as it was.
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                    int maxTab = 0;
                    foreach (DBDictionaryEntry entry in lt)
                    {
                        var ly = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                        if (ly.TabOrder > maxTab) maxTab = ly.TabOrder;
                    }

                    foreach (var name in report.Names)
                    {
                        // Names whose layout no longer exists are passed over without consuming a
                        // tab number.
                        if (!lt.Contains(name)) continue;
                        var ly = (Layout)tr.GetObject(lt.GetAt(name), OpenMode.ForWrite);
                        maxTab++;
                        ly.TabOrder = maxTab;
                    }
                    tr.Commit();
                }
            }
            catch { }
        }
        finally
        {
            // Restore the original current layout.
            try
            {
                // Switches back only when a layout was recorded, it differs from the one now
                // current, and it still exists; a CAD exception here is swallowed so the report is
                // still returned.
                if (!string.IsNullOrEmpty(originalLayout)
                    && !string.Equals(lm.CurrentLayout, originalLayout, StringComparison.OrdinalIgnoreCase)
                    && LayoutExistsByName(db, originalLayout))
                {
                    _lastAttempt = "restore-original-layout";
                    SwitchLayoutTracked(lm, db, originalLayout);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }
        return report;
    }

    /// <summary>Synchronizes (updates) already generated sheets from the central assembly template.</summary>
    public static LayoutChangeSet SyncExistingLayouts(Document doc, IEnumerable<ObjectId> selectedSmartBlocks)
    {
        if (doc is null) throw new ArgumentNullException(nameof(doc));
        if (selectedSmartBlocks is null) throw new ArgumentNullException(nameof(selectedSmartBlocks));

        var db = doc.Database;
        var editor = doc.Editor;
        var report = new LayoutChangeSet();

        // Sync gathers blocks exactly as generation does, so the same selection selects the same
        // pages in both commands.
        var targetPairs = ExtractTargetPairsFromSelection(selectedSmartBlocks);
        if (targetPairs.Count == 0)
        {
            report.Warnings.Add("None of the selected objects are viewport Smart Blocks carrying a valid assembly ID and page number.");
            return report;
        }

        var assembliesById = LayoutStore.LoadAssemblies(db)
            .ToDictionary(a => a.AssemblyId.ToString().ToLowerInvariant(), a => a, StringComparer.OrdinalIgnoreCase);

        var candidates = ScanViewportBlocks(db, targetPairs, out var derivedSlotRolesByAssembly);
        if (candidates.Count == 0)
        {
            report.Warnings.Add("No viewport Smart Blocks were found in Model Space for the selected assembly/page combinations.");
            return report;
        }

        var lm = LayoutManager.Current;
        var originalLayout = lm.CurrentLayout;
        try
        {
            foreach (var assemblyGroup in candidates)
            {
                string assemblyId = assemblyGroup.Key;
                var pageGroups = assemblyGroup.Value;

                if (!assembliesById.TryGetValue(assemblyId, out var assembly))
                {
                    report.Warnings.Add($"Assembly with ID \"{assemblyId}\" was not found in the Named Object Dictionary.  Its blocks will be skipped.");
                    continue;
                }

                // Sheets are located primarily by their metadata stamp, independent of their tab
                // names.
                var existingSheets = GetExistingSheetsByAssemblyAndPage(db, assemblyId);

                foreach (int pageNumber in pageGroups.Keys.OrderBy(n => n))
                {
                    var pageBlocks = pageGroups[pageNumber];

                    try
                    {
                        _lastAttempt = "resolve-layout";
                        ObjectId layoutId = ObjectId.Null;
                        string expectedName;
                        
                        // A stamped sheet wins; otherwise the name generation would have chosen is
                        // tried, which still reaches sheets whose metadata stamp failed.
                        if (existingSheets.TryGetValue(pageNumber, out var found))
                        {
                            layoutId = found.Id;
                            expectedName = found.Name;
                        }
                        else
                        {
                            expectedName = ResolvePageLayoutName(assembly, pageNumber, pageBlocks);
                            layoutId = lm.GetLayoutId(expectedName);
                        }

                        // Sync never creates sheets: a missing or erased layout is reported and
                        // the page is skipped.
                        if (layoutId.IsNull || layoutId.IsErased)
                        {
                            report.Warnings.Add($"Assembly \"{assembly.Name}\" / Page {pageNumber}: " +
                                                $"no stamped or name-matched layout found – run GR_GenerateLayouts first. Skipped.");
                            continue;
                        }

                        _lastAttempt = "switch-layout";
                        // The switch happens before SynchronizeSheet opens its transaction,
                        // because SwitchLayoutTracked logs any switch made inside an open
                        // transaction as a guard violation.
                        SwitchLayoutTracked(lm, db, expectedName);

                        _lastAttempt = "sync-viewports";
                        derivedSlotRolesByAssembly.TryGetValue(assemblyId, out var derived);
                        int syncedCount = SynchronizeSheet(doc, db, layoutId, pageBlocks, report, pageNumber, assembly, derived);

                        // Counters and names are only updated after the sheet synchronized without
                        // throwing, so failed pages never appear in the summary.
                        report.SheetCount++;
                        report.ViewportCount += syncedCount;
                        report.Names.Add(expectedName);
                        editor.WriteMessage($"\n[GR] Sheet \"{expectedName}\" synced " +
                                            $"({syncedCount} viewport(s) updated).");
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception eex)
                    {
                        report.Warnings.Add($"Assembly \"{assembly.Name}\" / Page {pageNumber} sync failed " +
                                            $"during {_lastAttempt} ({eex.ErrorStatus}): {eex.Message}");
                        editor.WriteMessage($"\n[GR] Page {pageNumber} of \"{assembly.Name}\" could not be " +
                                            $"synced — the CAD kernel rejected the '{_lastAttempt}' step " +
                                            $"({eex.ErrorStatus}). Details: {BatchLayoutGeneratorPro.Abstractions.HostServices.Ribbon.DiagnosticsLogPath}");
                        DiagnosticsLog.LogException(
                            $"SyncExistingLayouts: assembly '{assembly.Name}' page {pageNumber}, step '{_lastAttempt}'", eex);
                    }
                    catch (Exception ex)
                    {
                        report.Warnings.Add($"Assembly \"{assembly.Name}\" / Page {pageNumber} sync failed " +
                                            $"during {_lastAttempt}: {ex.Message}");
                        editor.WriteMessage($"\n[GR] Page {pageNumber} of \"{assembly.Name}\" could not be " +
                                            $"synced ('{_lastAttempt}' step failed: {ex.Message}). " +
                                            $"Details: {BatchLayoutGeneratorPro.Abstractions.HostServices.Ribbon.DiagnosticsLogPath}");
                        DiagnosticsLog.LogException(
                            $"SyncExistingLayouts: assembly '{assembly.Name}' page {pageNumber}, step '{_lastAttempt}'", ex);
                    }
                }
            }
        }
        finally
        {
            // Restore the original current layout.
            try
            {
                if (!string.IsNullOrEmpty(originalLayout)
                    && !string.Equals(lm.CurrentLayout, originalLayout, StringComparison.OrdinalIgnoreCase)
                    && LayoutExistsByName(db, originalLayout))
                {
                    _lastAttempt = "restore-original-layout";
                    SwitchLayoutTracked(lm, db, originalLayout);
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }

        return report;
    }

    /// <summary>
    /// Reduces the selection to distinct pairs of lower-cased assembly ID and page number, taken
    /// from blocks whose mapping has a page of zero or more; null or erased IDs and blocks without
    /// mapping are ignored. A blank assembly ID becomes the empty string, so such blocks still
    /// group under one key.
    /// </summary>
    private static HashSet<(string AssemblyId, int PageNumber)> ExtractTargetPairsFromSelection(IEnumerable<ObjectId> selected)
    {
        var pairs = new HashSet<(string, int)>();
        foreach (var id in selected)
        {
            if (id.IsNull || id.IsErased) continue;
            var data = LayoutStore.LoadViewportMapping(id);
            if (data is not null && data.PageNumber >= 0)
            {
                string aId = string.IsNullOrWhiteSpace(data.AssemblyId) ? string.Empty : data.AssemblyId.ToLowerInvariant();
                pairs.Add((aId, data.PageNumber));
            }
        }
        return pairs;
    }

    /// <summary>
    /// Works in two passes: one read transaction collects every model-space block reference whose
    /// effective name carries the viewport prefix, then each block's mapping is loaded after that
    /// transaction has committed. It returns the blocks grouped by assembly and page, for targeted
    /// pairs only, and outputs per-assembly slot roles voted from all mapped blocks.
    /// </summary>
    private static Dictionary<string, Dictionary<int, List<SmartBlockEntry>>> ScanViewportBlocks(Database db, HashSet<(string, int)> targetPairs, out Dictionary<string, Dictionary<int, (string Key, string Label)>> slotRolesByAssembly)
    {
        var rawCandidates = new List<SmartBlockEntry>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
                // Dynamic block references are matched by their definition's name, so anonymous
                // variants still pass the prefix test.
                string eff = GetEffectiveBlockName(tr, br);
                if (!eff.StartsWith(ViewportBlockPrefix, StringComparison.OrdinalIgnoreCase)) continue;

                rawCandidates.Add(new SmartBlockEntry
                {
                    BlockId = br.ObjectId,
                    Handle = br.Handle.ToString(),
                    Position = br.Position,
                    Rotation = br.Rotation,
                    BlockName = eff
                });
            }
            tr.Commit();
        }

        var result = new Dictionary<string, Dictionary<int, List<SmartBlockEntry>>>(StringComparer.OrdinalIgnoreCase);
        var originBlocksByAssembly = new Dictionary<string, List<SmartBlockEntry>>(StringComparer.OrdinalIgnoreCase);
        var perViewTally = new Dictionary<string, Dictionary<int, Dictionary<string, (int Count, string Label)>>>(StringComparer.OrdinalIgnoreCase);

        foreach (var cand in rawCandidates)
        {
            cand.ViewportInfo = LayoutStore.LoadViewportMapping(cand.BlockId);
            if (cand.ViewportInfo is null || cand.ViewportInfo.PageNumber < 0) continue;

            string aId = string.IsNullOrWhiteSpace(cand.ViewportInfo.AssemblyId) ? string.Empty : cand.ViewportInfo.AssemblyId.ToLowerInvariant();

            // A block votes only when it carries a role and its name yields a slot index; the
            // inner dictionary of the tally is keyed by slot index, not by page, so votes from all
            // pages of an assembly add up per slot.
            string? roleKey = RoleKey(cand.ViewportInfo.Role, cand.ViewportInfo.CustomRoleLabel);
            int slot = SlotFromBlockName(cand);
            if (roleKey is not null && slot >= 0)
            {
                if (!perViewTally.TryGetValue(aId, out var byPage)) perViewTally[aId] = byPage = new Dictionary<int, Dictionary<string, (int, string)>>();
                if (!byPage.TryGetValue(slot, out var byRole)) byPage[slot] = byRole = new Dictionary<string, (int, string)>(StringComparer.Ordinal);
                // Each further vote raises the count; the display label stays the one from the
                // first block seen with that role key.
                byRole[roleKey] = byRole.TryGetValue(roleKey, out var t)
                    ? (t.Count + 1, t.Label)
                    : (1, RoleDisplayLabel(cand.ViewportInfo.Role, cand.ViewportInfo.CustomRoleLabel));
            }

            // Repeating blocks are collected per assembly before the target filter, so a repeater
            // placed on an unselected page still feeds every selected page.
            if (cand.ViewportInfo.RepeatOnAllPages)
            {
                if (!originBlocksByAssembly.TryGetValue(aId, out var originList))
                {
                    originBlocksByAssembly[aId] = originList = new List<SmartBlockEntry>();
                }
                originList.Add(cand);
            }

            // Blocks of unselected pairs stop here, after they have voted and been recorded as
            // repeaters.
            if (!targetPairs.Contains((aId, cand.ViewportInfo.PageNumber))) continue;

            if (!result.TryGetValue(aId, out var pages))
            {
                result[aId] = pages = new Dictionary<int, List<SmartBlockEntry>>();
            }
            if (!pages.TryGetValue(cand.ViewportInfo.PageNumber, out var list))
            {
                pages[cand.ViewportInfo.PageNumber] = list = new List<SmartBlockEntry>();
            }
            // Guards against listing the same block twice on a page.
            if (!list.Any(c => c.BlockId == cand.BlockId)) // Ensure unique
            {
                list.Add(cand);
            }
        }

        // Each repeater is appended after a page's own blocks, unless it already sits on that page
        // because its own page was selected.
        foreach (var assemblyEntry in result)
        {
            string assemblyId = assemblyEntry.Key;
            var pages = assemblyEntry.Value;

            if (originBlocksByAssembly.TryGetValue(assemblyId, out var originList))
            {
                foreach (var pageEntry in pages.Values)
                {
                    foreach (var origin in originList)
                    {
                        if (!pageEntry.Any(c => c.BlockId == origin.BlockId))
                        {
                            pageEntry.Add(origin);
                        }
                    }
                }
            }
        }

        // For each slot, the role with most votes wins and ties go to the ordinally smaller key;
        // slot 0 with Plan twice and Profile once yields "plan", and one vote each also yields
        // "plan" because "plan" sorts before "profile".
        slotRolesByAssembly = new Dictionary<string, Dictionary<int, (string Key, string Label)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var assemblyEntry in perViewTally)
        {
            var perView = new Dictionary<int, (string Key, string Label)>();
            var log = new List<string>();
            foreach (int vi in assemblyEntry.Value.Keys.OrderBy(k => k))
            {
                var votes = assemblyEntry.Value[vi];
                var top = votes.OrderByDescending(t => t.Value.Count).ThenBy(t => t.Key, StringComparer.Ordinal).First();
                perView[vi] = (top.Key, top.Value.Label);
                log.Add($"[{vi}]={top.Value.Label}" + (votes.Count > 1 ? " (mixed votes)" : string.Empty));
            }
            slotRolesByAssembly[assemblyEntry.Key] = perView;
            DiagnosticsLog.LogMessage($"[pair] assembly {assemblyEntry.Key}: slot identity derived from model blocks: " + string.Join(", ", log));
        }

        return result;
    }

    /// <summary>
    /// Builds one new sheet: resolves a free name, obtains the layout by importing from the
    /// assembly's external template drawing or by cloning a local template, stamps it with assembly
    /// metadata, switches to it and synchronizes its viewports. Stamping precedes the switch, and
    /// the switch precedes SynchronizeSheet's transaction; the caller catches anything thrown and
    /// reports it with the step label.
    /// </summary>
    private static void GenerateSinglePage(Document doc, Database db, Editor editor, int pageNumber, List<SmartBlockEntry> pageBlocks, string? defaultTemplate, LayoutAssembly assembly, LayoutChangeSet report, Dictionary<int, (string Key, string Label)>? derivedSlotRoles)
    {
        var lm = LayoutManager.Current;

        _lastAttempt = "resolve-name";
        string targetName = ResolvePageLayoutName(assembly, pageNumber, pageBlocks);
        // A taken name is either freed by deleting that layout, when it is not current, or
        // replaced by a timestamped variant.
        string resolvedName = EnsureUniqueLayoutName(lm, db, targetName, report);

        // DWTPath counts as external unless it is blank or the literal "(Current DWG)" marker.
        bool isExternal = !string.IsNullOrWhiteSpace(assembly.DWTPath) && !assembly.DWTPath.Equals("(Current DWG)", StringComparison.OrdinalIgnoreCase);
        bool imported = false;

        if (isExternal)
        {
            _lastAttempt = "import-external-layout";
            // The first non-blank viewport tag among the page's blocks names the layout to take
            // from the external drawing; with none, ImportExternalLayout takes the first non-Model
            // layout it finds.
            string? sourceLayoutName = pageBlocks.Select(c => c.ViewportInfo?.AssemblyViewportTag).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
            imported = ImportExternalLayout(db, assembly.DWTPath, sourceLayoutName, resolvedName);
            if (!imported)
            {
                report.Warnings.Add($"Failed to import external layout from \"{assembly.DWTPath}\". Falling back to local templates.");
            }
        }

        // Cloning runs both when no external template is set and as the fallback after a failed
        // import.
        if (!imported)
        {
            _lastAttempt = "clone-template";
            // Template order: a layout named by one of the page's block tags, then the assembly
            // default, then a temporary blank layout created just for this clone.
            string? template = PickTemplateLayout(db, pageBlocks) ?? defaultTemplate;
            bool createdTemplate = false;
            if (template is null)
            {
                template = CreateTemporaryTemplateLayout(lm, db);
                createdTemplate = true;
                report.Warnings.Add($"Assembly \"{assembly.Name}\" / Page {pageNumber}: no template " +
                                    $"layout found – created a blank sheet with no viewport placeholders.");
            }

            // CloneLayout takes a one-based tab position: append after the last layout.
            int cloneIndex = GetLayoutCount(db) + 1;

            lm.CloneLayout(template, resolvedName, cloneIndex);

            // The temporary template is removed after cloning; DeleteLayoutTracked refuses to
            // delete it while it is current, leaving it in place.
            if (createdTemplate) DeleteLayoutTracked(lm, db, template);
        }
        // Both paths only create the layout by name, so its ID is looked up again; a null ID ends
        // the page with a warning and nothing counted.
        ObjectId newLayoutId = lm.GetLayoutId(resolvedName);
        if (newLayoutId.IsNull)
        {
            report.Warnings.Add($"Assembly \"{assembly.Name}\" / Page {pageNumber}: " +
                                $"cloned layout \"{resolvedName}\" could not be reopened.");
            return;
        }

        // A stamp failure does not abort the page: the sheet is still synchronized, but
        // GetExistingSheetsByAssemblyAndPage will not see it, so later syncs can reach it only by
        // name.
        _lastAttempt = "stamp-metadata";
        try
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layout = (Layout)tr.GetObject(newLayoutId, OpenMode.ForRead);
                // The ID is stored lower-cased, the same form used for every assembly key in this
                // class.
                var metadata = new LayoutMetadata(assembly.AssemblyId.ToString().ToLowerInvariant(), pageNumber);
                LayoutStore.SaveLayoutMetadata(layout, metadata);
                tr.Commit();
            }
        }
        catch (Exception ex)
        {
            report.Warnings.Add($"Assembly \"{assembly.Name}\" / Page {pageNumber}: " +
                                $"layout was created but metadata stamp failed – " +
                                $"GR_SyncLayouts will not find it by metadata. ({ex.Message})");
        }

        _lastAttempt = "switch-layout";
        SwitchLayoutTracked(lm, db, resolvedName);

        _lastAttempt = "sync-viewports";
        int syncedCount = SynchronizeSheet(doc, db, newLayoutId, pageBlocks, report, pageNumber, assembly, derivedSlotRoles);

        report.SheetCount++;
        report.ViewportCount += syncedCount;
        report.Names.Add(resolvedName);

        editor.WriteMessage($"\n[GR] Sheet \"{resolvedName}\" generated ({syncedCount} viewport(s) synced).");
    }

    /// <summary>
    /// Derives the zero-based slot index from a block name built as prefix, sanitized tag,
    /// underscore and one-based number, with anything after a further underscore ignored. For tag
    /// "A:1" and block "GR_VP_A_1_3_x" the prefix is "GR_VP_A_1_", the remainder "3_x", the suffix
    /// "3", and the result 2. Missing mapping, tag or name, a prefix mismatch, or a number that is
    /// not positive gives -1.
    /// </summary>
    private static int SlotFromBlockName(SmartBlockEntry cand)
    {
        if (cand.ViewportInfo is null || string.IsNullOrWhiteSpace(cand.ViewportInfo.AssemblyViewportTag) || string.IsNullOrWhiteSpace(cand.BlockName))
        {
            return -1;
        }

        string safeTag = SanitizeLayoutName(cand.ViewportInfo.AssemblyViewportTag);
        string prefix = ViewportBlockPrefix + safeTag + "_";
        if (!cand.BlockName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return -1;
        }

        string remainder = cand.BlockName.Substring(prefix.Length);
        string suffix = remainder.Split('_')[0];
        if (int.TryParse(suffix, out int n) && n > 0)
        {
            return n - 1;
        }
        return -1;
    }

    /// <summary>
    /// Comparison key for roles: null for None, "custom:" plus the trimmed lower-cased label for
    /// Custom, otherwise the lower-cased role name such as "crosssection". Custom roles with
    /// different labels therefore never match, while labels differing only in case or surrounding
    /// spaces do.
    /// </summary>
    private static string? RoleKey(ViewportRole role, string? customLabel)
    {
        if (role == ViewportRole.None) return null;
        if (role == ViewportRole.Custom) return "custom:" + (customLabel ?? string.Empty).Trim().ToLowerInvariant();
        return RoleKeyName(role).ToLowerInvariant();
    }

    /// <summary>
    /// Null when the block has no mapping, which the pairing code treats like a role-less block.
    /// </summary>
    private static string? BlockRoleKey(SmartBlockEntry cand)
    {
        return cand.ViewportInfo is null ? null : RoleKey(cand.ViewportInfo.Role, cand.ViewportInfo.CustomRoleLabel);
    }

    /// <summary>
    /// Display form only: Custom shows its untrimmed label in parentheses, or plain "Custom" when
    /// the label is blank.
    /// </summary>
    private static string RoleDisplayLabel(ViewportRole role, string? customLabel)
    {
        if (role == ViewportRole.Custom)
            return string.IsNullOrWhiteSpace(customLabel) ? "Custom" : "Custom(" + customLabel + ")";
        return RoleKeyName(role);
    }

    /// <summary>
    /// Any value outside the listed members becomes "Role" plus its number, for example 42 gives
    /// "Role42", so RoleKey still yields a distinct key for it.
    /// </summary>
    private static string RoleKeyName(ViewportRole role) => role switch
    {
        ViewportRole.Plan => "Plan",
        ViewportRole.Profile => "Profile",
        ViewportRole.CrossSection => "CrossSection",
        ViewportRole.Keyplan => "Keyplan",
        ViewportRole.Legend => "Legend",
        ViewportRole.ProfileBand => "ProfileBand",
        ViewportRole.Detail => "Detail",
        ViewportRole.Custom => "Custom",
        ViewportRole.None => "None",
        _ => "Role" + ((int)role).ToString(),
    };

    /// <summary>
    /// Replaces each listed character with an underscore and leaves length and every other
    /// character unchanged; for example "A/B: C" becomes "A_B_ C", and a blank name becomes
    /// "Sheet". SlotFromBlockName applies the same substitution to tags, so block names must have
    /// been built with it.
    /// </summary>
    private static string SanitizeLayoutName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Sheet";
        char[] invalid = new[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' };
        var chars = name.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
        }
        return new string(chars);
    }

    /// <summary>Role/tag-first slot matching ("pool draining").</summary>
    private static int SynchronizeSheet(Document doc, Database db, ObjectId layoutId, List<SmartBlockEntry> pageBlocks, LayoutChangeSet report, int pageNumber, LayoutAssembly assembly, Dictionary<int, (string Key, string Label)>? derivedSlotRoles)
    {
        int syncedCount = 0;

        // Handle write-backs are queued and performed only after the transaction commits and the
        // views are verified.
        var pendingMappedHandleWrites = new List<(ObjectId Id, ViewportData Data, string Tag)>();
        var appliedViews = new List<ViewportState>();

        using (var tr = doc.TransactionManager.StartTransaction())
        {
            try
            {
                // Graphics flushing is optional: a host that rejects it only produces a log line.
                doc.TransactionManager.EnableGraphicsFlush(true);
            }
            catch (Exception gex)
            {
                DiagnosticsLog.LogMessage("EnableGraphicsFlush unavailable (" + gex.Message + ") — continuing without flush");
            }

            var layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
            var paperRec = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);

            var existingViewports = new List<Viewport>();
            foreach (ObjectId entId in paperRec)
            {
                if (tr.GetObject(entId, OpenMode.ForRead) is Viewport vp)
                {
                    existingViewports.Add(vp);
                }
            }

            // The overall paper-space viewport (number 1, else the largest one) is never paired.
            var overallViewportIds = new HashSet<ObjectId>();
            // Every viewport numbered 1 is excluded, not just the first; when none has number 1,
            // the largest by width times height is excluded instead, so a layout holding a single
            // viewport ends up with no content slots.
            var mainViewCandidates = existingViewports.Where(vp => vp.Number == 1).ToList();
            if (mainViewCandidates.Count > 0)
            {
                foreach (var vp in mainViewCandidates)
                {
                    overallViewportIds.Add(vp.ObjectId);
                }
            }
            else if (existingViewports.Count > 0)
            {
                var largest = existingViewports.OrderByDescending(vp => vp.Width * vp.Height).First();
                overallViewportIds.Add(largest.ObjectId);
            }

            // Filter out the overall viewport before any sort/pair/apply logic.
            var contentVpsForSort = existingViewports
                .Where(vp => !overallViewportIds.Contains(vp.ObjectId))
                .OrderBy(vp => vp.Number)
                .ThenBy(vp => vp.Handle.Value)
                .ToList();

            // With nothing to populate, the transaction is still committed and zero is returned,
            // so the caller counts the sheet but no viewports.
            if (contentVpsForSort.Count == 0)
            {
                report.Warnings.Add($"Page {pageNumber}: the cloned layout has no content viewports to populate.");
                tr.Commit();
                return 0;
            }

            // Build a mutable copy of the page blocks for pool draining.
            var remainingBlocks = new List<SmartBlockEntry>(pageBlocks);

            // Per-slot role: model-block votes, then viewport XRecord, then assembly-config ordinal.
            var pageConfig = assembly.PageList?.FirstOrDefault(p => p.PageNumber == pageNumber);
            // Slot i is the i-th content viewport ordered by viewport number and then handle
            // value; this index is what block-name ordinals and voted slot roles are compared
            // against.
            var orderedSlots = new List<ViewportSlot>(contentVpsForSort.Count);
            for (int i = 0; i < contentVpsForSort.Count; i++)
            {
                var vp = contentVpsForSort[i];
                var slotInfo = new ViewportSlot { Index = i, Viewport = vp };
                // Voted model-block roles win and skip the viewport lookup; next comes the
                // viewport's own mapping stamp, then the i-th entry of the page's configuration
                // list; a slot with none keeps a null Role and the label "Unassigned".
                if (derivedSlotRoles is not null && derivedSlotRoles.TryGetValue(i, out var derived))
                {
                    slotInfo.Role = derived.Key;
                    slotInfo.RoleLabel = derived.Label;
                    slotInfo.Source = "derived from model blocks";
                    orderedSlots.Add(slotInfo);
                    continue;
                }
                var slotData = LayoutStore.LoadViewportMapping(vp.ObjectId);
                if (slotData is not null && slotData.Role != ViewportRole.None)
                {
                    slotInfo.Role = RoleKey(slotData.Role, slotData.CustomRoleLabel);
                    slotInfo.RoleLabel = RoleDisplayLabel(slotData.Role, slotData.CustomRoleLabel);
                    slotInfo.Source = "viewport XRecord stamp";
                }
                else if (pageConfig?.ViewportDataList is not null && i < pageConfig.ViewportDataList.Count && pageConfig.ViewportDataList[i].Role != ViewportRole.None)
                {
                    var cfgData = pageConfig.ViewportDataList[i];
                    slotInfo.Role = RoleKey(cfgData.Role, cfgData.CustomRoleLabel);
                    slotInfo.RoleLabel = RoleDisplayLabel(cfgData.Role, cfgData.CustomRoleLabel);
                    slotInfo.Source = "assembly-config ordinal";
                }
                orderedSlots.Add(slotInfo);
            }

            // Role pairing is used only when at least one slot and at least one block carry a
            // role; for example, a template with roles but blocks whose roles are all None falls
            // back to positional pairing for every slot.
            bool identityAvailable = orderedSlots.Any(s => s.Role is not null);
            bool anyBlockRoleCarrying = remainingBlocks.Any(b => BlockRoleKey(b) is not null);
            bool signaturePath = identityAvailable && anyBlockRoleCarrying;
            DiagnosticsLog.LogMessage(
                $"[pair] sheet '{layout.LayoutName}' page {pageNumber}: mode=" +
                (signaturePath ? "role/slot" : "LEGACY positional") +
                $" — {orderedSlots.Count(s => s.Role is not null)}/{orderedSlots.Count} slot(s) identified, " +
                $"{remainingBlocks.Count(b => BlockRoleKey(b) is not null)}/{remainingBlocks.Count} block(s) role-carrying" +
                (signaturePath ? string.Empty : "; role/tag identity absent on " + (identityAvailable ? "the model blocks" : "the template slots") + " -> using pre-fix positional pairing"));

            // A repeat-on-all-pages block feeds the template slot given by its origin ordinal.
            var repeaterByOriginSlot = new Dictionary<int, SmartBlockEntry>();

            // Repeaters leave the general pool before any pairing, so they can only fill the slot
            // given by their own block name, never a slot chosen by role or position.
            var repeatersForResolve = remainingBlocks
                .Where(b => b.ViewportInfo is not null && b.ViewportInfo.RepeatOnAllPages)
                .ToList();
            foreach (var rep in repeatersForResolve)
            {
                remainingBlocks.Remove(rep);
            }

            foreach (var group in repeatersForResolve.GroupBy(b => SlotFromBlockName(b)))
            {
                int originIndex = group.Key;
                // The shortest handle wins, then case-insensitive ordinal order, which orders
                // hexadecimal handles numerically: "FF" comes before "1A0", and "1A0" before
                // "1B0".
                var ordered = group.OrderBy(b => b.Handle.Length).ThenBy(b => b.Handle, StringComparer.OrdinalIgnoreCase).ToList();
                
                // A repeater whose name gives no slot, or a slot beyond this sheet's content
                // viewports, is logged and not used on this sheet.
                if (originIndex < 0 || originIndex >= contentVpsForSort.Count)
                {
                    foreach (var r in ordered)
                    {
                        DiagnosticsLog.LogMessage($"[pair] page {pageNumber}: repeater block {r.Handle} origin slot " +
                            (originIndex < 0 ? "unresolvable" : $"[{originIndex}] not present on this sheet") + " -> repeater skipped on this sheet");
                    }
                    continue;
                }
                
                repeaterByOriginSlot[originIndex] = ordered[0];
                for (int extra = 1; extra < ordered.Count; extra++)
                {
                    DiagnosticsLog.LogMessage($"[pair] page {pageNumber}: repeater block {ordered[extra].Handle} also claims " +
                        $"origin slot [{originIndex}] — kept {ordered[0].Handle} (deterministic pick), " +
                        "extra repeater skipped");
                }
            }

            for (int vi = 0; vi < contentVpsForSort.Count; vi++)
            {
                var slot = orderedSlots[vi];
                var vp = slot.Viewport!;

                SmartBlockEntry? source;
                string pairMode;

                // A repeater claiming this slot takes precedence over any role or positional
                // match.
                if (repeaterByOriginSlot.TryGetValue(vi, out var repeater))
                {
                    source = repeater;
                    pairMode = "repeat-on-all-pages";
                }
                else if (!signaturePath)
                {
                    // Positional mode takes the block whose name gives exactly this slot,
                    // otherwise the next block in pool order, which is model-space scan order
                    // within the page.
                    source = remainingBlocks.FirstOrDefault(b => SlotFromBlockName(b) == vi);
                    pairMode = "legacy exact-ordinal";
                    if (source is null)
                    {
                        source = remainingBlocks.FirstOrDefault(b => b.ViewportInfo is not null && b.ViewportInfo.RepeatOnAllPages)
                                   ?? remainingBlocks.FirstOrDefault();
                        pairMode = "legacy sequential";
                    }
                }
                else
                {
                    if (slot.Role is not null)
                    {
                        // With role pairing, a block of the same role and same ordinal is
                        // preferred, then the first remaining block of that role. For Plan slots 1
                        // and 3 with a pool of Plan blocks named for slots 3 and 5, slot 1 takes
                        // the slot-3 block, leaving the slot-5 block for slot 3.
                        source = remainingBlocks.FirstOrDefault(b =>
                            BlockRoleKey(b) == slot.Role &&
                            SlotFromBlockName(b) == vi);
                        pairMode = "role + exact-ordinal";

                        if (source is null)
                        {
                            source = remainingBlocks.FirstOrDefault(b =>
                                BlockRoleKey(b) == slot.Role);
                            pairMode = "role + pool-order ordinal";
                        }
                    }
                    else
                    {
                        // A slot without a role first takes any block naming this exact slot, then
                        // only role-less blocks, so role-carrying blocks stay available for
                        // identified slots.
                        source = remainingBlocks.FirstOrDefault(b => SlotFromBlockName(b) == vi);
                        pairMode = "unidentified slot + exact-ordinal";
                        if (source is null)
                        {
                            source = remainingBlocks.FirstOrDefault(b => BlockRoleKey(b) is null && b.ViewportInfo is not null && b.ViewportInfo.RepeatOnAllPages)
                                       ?? remainingBlocks.FirstOrDefault(b => BlockRoleKey(b) is null);
                            pairMode = "unidentified slot + role-less sequential";
                        }
                    }
                }

                // An empty slot keeps the template's view untouched and is reported in the editor.
                if (source is null)
                {
                    DiagnosticsLog.LogMessage($"[pair] page {pageNumber} vp[{vi}] {vp.Handle}: slot={slot.RoleLabel} " +
                        $"(source: {slot.Source}) -> EMPTY");
                    doc.Editor.WriteMessage($"\n[GR] Sheet {pageNumber}: {slot.RoleLabel} slot empty " +
                        $"(no {slot.RoleLabel} block on this page).");
                    continue;
                }

                if (pairMode == "repeat-on-all-pages")
                {
                    DiagnosticsLog.LogMessage($"[pair] page {pageNumber} vp[{vi}] {vp.Handle}: slot={slot.RoleLabel} " +
                        $"-> REPEATER block {source.Handle} [repeat-on-all-pages]");
                }
                else
                {
                    DiagnosticsLog.LogMessage($"[pair] page {pageNumber} vp[{vi}] {vp.Handle}: slot={slot.RoleLabel} " +
                        $"(source: {slot.Source}) -> block {source.Handle} role=" +
                        $"{RoleDisplayLabel(source.ViewportInfo?.Role ?? ViewportRole.None, source.ViewportInfo?.CustomRoleLabel)} [{pairMode}]");
                }

                // ApplyBlockView opens the viewport for write within this transaction and returns
                // the intended values for the post-commit check.
                appliedViews.Add(ApplyBlockView(vp, source));

                if (source.ViewportInfo is not null)
                {
                    // The handle is set on the in-memory mapping now and persisted to the block
                    // after commit.
                    source.ViewportInfo.MappedViewportHandle = vp.Handle.ToString();
                    pendingMappedHandleWrites.Add((source.BlockId, source.ViewportInfo, source.BlockName));
                }

                // Removing the block from the pool means each block fills at most one slot per
                // sheet.
                remainingBlocks.Remove(source);
                syncedCount++;
            }

            // Report every block left unpaired.
            foreach (var leftover in remainingBlocks)
            {
                DiagnosticsLog.LogMessage($"[pair] page {pageNumber}: block {leftover.Handle} role=" +
                    $"{RoleDisplayLabel(leftover.ViewportInfo?.Role ?? ViewportRole.None, leftover.ViewportInfo?.CustomRoleLabel)} NOT paired (no free template slot of this role on this sheet)");
            }

            try
            {
                doc.TransactionManager.QueueForGraphicsFlush();
            }
            catch (Exception fex)
            {
                DiagnosticsLog.LogMessage("QueueForGraphicsFlush unavailable (" + fex.Message + ") — continuing");
            }

            tr.Commit();
        }

        // Verification runs in a fresh transaction after commit so it reads the stored values, not
        // the values held during the edit.
        VerifyAndRepairAppliedViews(doc, appliedViews, report, pageNumber);

        // Each failed write-back is reported for its block alone; the others still run and the
        // returned count is unchanged.
        foreach (var write in pendingMappedHandleWrites)
        {
            try
            {
                LayoutStore.SaveViewportMapping(write.Id, write.Data);
            }
            catch (Exception ex)
            {
                report.Warnings.Add("Failed to write MappedViewportHandle to block " + write.Tag + ": " + ex.Message);
                DiagnosticsLog.LogException("MappedViewportHandle write-back to '" + write.Tag + "'", ex);
            }
        }

        return syncedCount;
    }

    /// <summary>
    /// Sets the twist to the negated block rotation, then maps the block's world insertion point
    /// into the viewport's view coordinates. That frame is built from the plane of the view
    /// direction, moved to the view target and rotated by the twist, and its inverse gives the 2D
    /// ViewCenter. For a block rotation of 0.5 the twist becomes -0.5 and the frame is rotated by
    /// 0.5 about the view direction. The scale is written only when the stored value is positive
    /// and finite.
    /// </summary>
    private static ViewportState ApplyBlockView(Viewport vp, SmartBlockEntry block)
    {
        var data = block.ViewportInfo!;
        vp.UpgradeOpen();
        // The viewport stays off while twist, centre and scale change, and is switched back on
        // afterwards.
        vp.On = false;

        // Must precede the matrix build, because the rotation step below reads the twist just set.
        vp.TwistAngle = -block.Rotation;

        Matrix3d ucsToWorld = Matrix3d.PlaneToWorld(vp.ViewDirection);
        ucsToWorld = ucsToWorld.PreMultiplyBy(Matrix3d.Displacement(vp.ViewTarget - Point3d.Origin));
        ucsToWorld = ucsToWorld.PreMultiplyBy(Matrix3d.Rotation(-vp.TwistAngle, vp.ViewDirection, vp.ViewTarget));
        Matrix3d worldToUcs = ucsToWorld.Inverse();
        Point3d finalCenter = block.Position.TransformBy(worldToUcs);
        vp.ViewCenter = new Point2d(finalCenter.X, finalCenter.Y);

        bool hasStoredScale = data.CustomScale > 0.0 && !double.IsNaN(data.CustomScale) && !double.IsInfinity(data.CustomScale);
        if (hasStoredScale)
        {
            // Standard scale is switched to custom first; if the host rejects that, the error is
            // only logged and the custom scale is still written.
            SetViewportCustomScale(vp);
            vp.CustomScale = data.CustomScale;
        }
        
        vp.On = true;
        vp.RecordGraphicsModified(true);

        DiagnosticsLog.LogMessage($"apply vp {vp.Handle}: intended center=({finalCenter.X:0.###},{finalCenter.Y:0.###}) " +
            $"twist={-block.Rotation:0.####} scale={(hasStoredScale ? data.CustomScale : 0.0):0.####}; " +
            $"immediate readback center=({vp.ViewCenter.X:0.###},{vp.ViewCenter.Y:0.###}) " +
            $"twist={vp.TwistAngle:0.####} scale={vp.CustomScale:0.####} std={vp.StandardScale} height={vp.ViewHeight:0.###} on={vp.On}");

        // The intended values are recorded rather than the readback, so verification compares
        // against what was meant to be written.
        return new ViewportState
        {
            ViewportId = vp.ObjectId,
            Center = new Point2d(finalCenter.X, finalCenter.Y),
            Twist = -block.Rotation,
            Scale = hasStoredScale ? data.CustomScale : 0.0
        };
    }

    /// <summary>
    /// Changes a rejected StandardScale assignment into a log line so the caller can still write
    /// the custom scale.
    /// </summary>
    private static void SetViewportCustomScale(Viewport vp)
    {
        try
        {
            vp.StandardScale = StandardScaleType.CustomScale;
        }
        catch (Exception ex)
        {
            DiagnosticsLog.LogMessage($"StandardScale=Custom rejected on vp {vp.Handle}: {ex.Message}");
        }
    }

    /// <summary>
    /// Compares each applied viewport with its intended state using tolerances: scale within 0.1%
    /// of the target, so 0.02 allows about 0.00002; centre within 0.0001 per axis; twist within
    /// 0.000001. Scale is checked only when a scale was written. Drifted viewports get twist, scale
    /// and centre written again with a warning; any exception is logged and leaves the transaction
    /// uncommitted.
    /// </summary>
    private static void VerifyAndRepairAppliedViews(Document doc, List<ViewportState> appliedViews, LayoutChangeSet report, int pageNumber)
    {
        if (appliedViews.Count == 0) return;

        try
        {
            using (var tr = doc.TransactionManager.StartTransaction())
            {
                foreach (var truth in appliedViews)
                {
                    // IDs that no longer open as a viewport are skipped.
                    if (tr.GetObject(truth.ViewportId, OpenMode.ForRead) is not Viewport vp) continue;

                    bool scaleDrift = truth.Scale > 0.0 && Math.Abs(vp.CustomScale - truth.Scale) > truth.Scale * 0.001;
                    bool centerDrift = Math.Abs(vp.ViewCenter.X - truth.Center.X) > 0.0001 || Math.Abs(vp.ViewCenter.Y - truth.Center.Y) > 0.0001;
                    bool twistDrift = Math.Abs(vp.TwistAngle - truth.Twist) > 0.000001;

                    bool drifted = scaleDrift || centerDrift || twistDrift;

                    DiagnosticsLog.LogMessage($"post-commit readback vp {vp.Handle}: " +
                        $"scale intended={truth.Scale:0.####} actual={vp.CustomScale:0.####} std={vp.StandardScale}; " +
                        $"center intended=({truth.Center.X:0.###},{truth.Center.Y:0.###}) " +
                        $"actual=({vp.ViewCenter.X:0.###},{vp.ViewCenter.Y:0.###}); " +
                        $"twist intended={truth.Twist:0.####} actual={vp.TwistAngle:0.####}; " +
                        $"height={vp.ViewHeight:0.###} on={vp.On}" +
                        (drifted ? " -> DRIFTED, re-applying" : " -> OK"));

                    if (drifted)
                    {
                        vp.UpgradeOpen();
                        vp.On = false;
                        
                        vp.TwistAngle = truth.Twist;
                        if (truth.Scale > 0.0) 
                        {
                            SetViewportCustomScale(vp);
                            vp.CustomScale = truth.Scale;
                        }
                        
                        // The centre is restored last, from the stored value rather than
                        // recomputed from the block.
                        vp.ViewCenter = truth.Center;
                        
                        vp.On = true;
                        vp.RecordGraphicsModified(true);
                        
                        report.Warnings.Add($"Page {pageNumber}: viewport {vp.Handle} view drifted after " +
                            "commit and was re-applied (kernel post-write regen).");
                    }
                }
                tr.Commit();
            }
        }
        catch (Exception ex)
        {
            DiagnosticsLog.LogException($"VerifyAndRepairAppliedViews page {pageNumber}", ex);
        }
    }

    /// <summary>
    /// The count includes the Model entry, and GenerateSinglePage adds one to it for CloneLayout's
    /// tab position.
    /// </summary>
    private static int GetLayoutCount(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var lt = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        int count = lt.Count;
        tr.Commit();
        return count;
    }

    /// <summary>
    /// Returns the first entry in dictionary enumeration order that is neither Model nor a legacy
    /// Sheet_ layout, or null when only such layouts exist.
    /// </summary>
    private static string? PickTemplateLayout(Database db, LayoutAssembly assembly)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var lt = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        string? found = null;
        foreach (DBDictionaryEntry entry in lt)
        {
            if (string.Equals(entry.Key, "Model", StringComparison.OrdinalIgnoreCase)) continue;
            if (entry.Key.StartsWith(LegacySheetPrefix, StringComparison.OrdinalIgnoreCase)) continue;
            found = entry.Key;
            break;
        }
        tr.Commit();
        return found;
    }

    /// <summary>
    /// Uses the distinct viewport tags of the page's blocks, compared case-insensitively, and
    /// returns the first one naming an existing non-legacy layout; null when no block has a tag or
    /// none of the tags matches.
    /// </summary>
    private static string? PickTemplateLayout(Database db, List<SmartBlockEntry> blocks)
    {
        var anchorLayouts = blocks
            .Select(c => c.ViewportInfo?.AssemblyViewportTag)
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Select(v => v!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (anchorLayouts.Count == 0) return null;

        using var tr = db.TransactionManager.StartTransaction();
        var lt = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        foreach (var name in anchorLayouts)
        {
            if (name.StartsWith(LegacySheetPrefix, StringComparison.OrdinalIgnoreCase)) continue;
            if (lt.Contains(name))
            {
                tr.Commit();
                return name;
            }
        }
        tr.Commit();
        return null;
    }

    /// <summary>
    /// Reads the template file into a separate database with no document, picks the requested
    /// layout or else the first non-Model one, and copies it into the target's layout dictionary
    /// with WblockCloneObjects. The clone is then renamed to the resolved name. It returns false
    /// for a missing or unreadable file, a file with no usable layout, or a layout that was not
    /// actually cloned.
    /// </summary>
    private static bool ImportExternalLayout(Database targetDb, string dwtPath, string? sourceLayoutName, string targetLayoutName)
    {
        if (!File.Exists(dwtPath)) return false;

        using var sourceDb = new Database(false, true);
        try
        {
            sourceDb.ReadDwgFile(dwtPath, FileShare.Read, true, string.Empty);
        }
        catch
        {
            return false;
        }

        // Only the target transaction is committed; the source transaction is only read through
        // and is disposed with the source database.
        using var targetTr = targetDb.TransactionManager.StartTransaction();
        using var sourceTr = sourceDb.TransactionManager.StartTransaction();

        var sourceLayoutDict = (DBDictionary)sourceTr.GetObject(sourceDb.LayoutDictionaryId, OpenMode.ForRead);
        ObjectId layoutIdToClone = ObjectId.Null;

        if (!string.IsNullOrWhiteSpace(sourceLayoutName) && sourceLayoutDict.Contains(sourceLayoutName))
        {
            layoutIdToClone = sourceLayoutDict.GetAt(sourceLayoutName);
        }
        else
        {
            foreach (DBDictionaryEntry entry in sourceLayoutDict)
            {
                if (!entry.Key.Equals("Model", StringComparison.OrdinalIgnoreCase))
                {
                    layoutIdToClone = entry.Value;
                    break;
                }
            }
        }

        if (layoutIdToClone.IsNull) return false;

        var idsToClone = new ObjectIdCollection(new[] { layoutIdToClone });
        var idMap = new IdMapping();
        // DuplicateRecordCloning.Ignore keeps existing records in the target drawing when names
        // clash. A layout that collides with one in the target is therefore not cloned but mapped
        // to the target's own, and the check below refuses it.
        sourceDb.WblockCloneObjects(idsToClone, targetDb.LayoutDictionaryId, idMap, DuplicateRecordCloning.Ignore, false);

        if (!idMap.Contains(layoutIdToClone) || !idMap[layoutIdToClone].IsCloned) return false;

        var clonedLayoutId = idMap[layoutIdToClone].Value;
        var clonedLayout = (Layout)targetTr.GetObject(clonedLayoutId, OpenMode.ForWrite);
        // The target name was already freed by EnsureUniqueLayoutName, so renaming the clone does
        // not collide with an existing layout of that name.
        clonedLayout.LayoutName = targetLayoutName;

        targetTr.Commit();
        return true;
    }

    /// <summary>
    /// Returns the desired name when it is free. Otherwise it deletes the existing layout when it
    /// is not current and reports the replacement; GenerateLayouts has already skipped stamped
    /// pages, so this hits name matches without this assembly's stamp for the page. Failing that,
    /// it appends the UTC time as "_yyyyMMdd_HHmmss" and then "_1", "_2" and so on until the name
    /// is free.
    /// </summary>
    private static string EnsureUniqueLayoutName(LayoutManager lm, Database db, string desiredName, LayoutChangeSet report)
    {
        if (!LayoutExistsByName(db, desiredName)) return desiredName;

        if (!string.Equals(lm.CurrentLayout, desiredName, StringComparison.OrdinalIgnoreCase))
        {
            if (DeleteLayoutTracked(lm, db, desiredName))
            {
                report.Warnings.Add($"Replaced existing layout \"{desiredName}\".");
                return desiredName;
            }
        }

        string baseName = desiredName + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        int extra = 1;
        string unique = baseName;
        while (LayoutExistsByName(db, unique))
        {
            unique = baseName + "_" + (extra++);
        }
        report.Warnings.Add($"Layout \"{desiredName}\" already exists and could not be replaced; " +
                            $"created \"{unique}\" instead.");
        return unique;
    }

    /// <summary>
    /// The name is "GR_Template_" plus the UTC time of day down to milliseconds, with underscores
    /// appended until no layout has that name.
    /// </summary>
    private static string CreateTemporaryTemplateLayout(LayoutManager lm, Database db)
    {
        string tempName = "GR_Template_" + DateTime.UtcNow.ToString("HHmmssfff", CultureInfo.InvariantCulture);
        while (LayoutExistsByName(db, tempName))
            tempName += "_";

        lm.CreateLayout(tempName);
        return tempName;
    }

    /// <summary>
    /// Takes the page name from the page configuration, then the first block page name, then the
    /// first block viewport tag, then the sole page of a one-page assembly, and finally "Page". It
    /// returns "assembly - page - number", sanitized; for example assembly "North/South", no page
    /// name and page 2 of a two-page assembly gives "North_South - Page - 2".
    /// </summary>
    private static string ResolvePageLayoutName(
        LayoutAssembly assembly, int pageNumber, List<SmartBlockEntry>? pageBlocks = null)
    {
        var page = assembly.PageList?.FirstOrDefault(p => p.PageNumber == pageNumber);
        string? pageName = page?.PageName;

        if (string.IsNullOrWhiteSpace(pageName) && pageBlocks is not null)
        {
            pageName = pageBlocks.Select(c => c.ViewportInfo?.PageName).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))
                    ?? pageBlocks.Select(c => c.ViewportInfo?.AssemblyViewportTag).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
        }

        if (string.IsNullOrWhiteSpace(pageName) && assembly.PageList is not null && assembly.PageList.Count == 1)
        {
            pageName = assembly.PageList[0].PageName;
        }

        if (string.IsNullOrWhiteSpace(pageName)) pageName = "Page";

        return SanitizeLayoutName($"{assembly.Name} - {pageName} - {pageNumber}");
    }

    /// <summary>
    /// Maps page number to layout for every layout stamped with this assembly ID, compared
    /// case-insensitively; when two layouts carry the same page, the later one in enumeration order
    /// wins.
    /// </summary>
    private static Dictionary<int, (ObjectId Id, string Name)> GetExistingSheetsByAssemblyAndPage(Database db, string assemblyId)
    {
        var map = new Dictionary<int, (ObjectId, string)>();
        using var tr = db.TransactionManager.StartTransaction();
        var lt = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        foreach (DBDictionaryEntry entry in lt)
        {
            if (string.Equals(entry.Key, "Model", StringComparison.OrdinalIgnoreCase)) continue;
            var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
            var meta = LayoutStore.LoadLayoutMetadata(layout);
            if (meta is not null && string.Equals(meta.AssemblyId, assemblyId, StringComparison.OrdinalIgnoreCase))
            {
                map[meta.PageNumber] = (layout.ObjectId, entry.Key);
            }
        }
        tr.Commit();
        return map;
    }

    /// <summary>
    /// Logs a guard violation when a transaction is open at the moment of switching, but performs
    /// the switch regardless; a guard check that throws is ignored so it cannot prevent the switch.
    /// </summary>
    private static void SwitchLayoutTracked(LayoutManager lm, Database db, string layoutName)
    {
        // Switching the current layout while a transaction is open is logged as a guard violation.
        try
        {
            if (db.TransactionManager.TopTransaction is not null)
            {
                DiagnosticsLog.LogException(
                    $"GUARD VIOLATION: a transaction is OPEN at layout switch to \"{layoutName}\" " +
                    $"(step: {_lastAttempt}) — fatal on ZWCAD",
                    new InvalidOperationException("Layout switch attempted inside an open transaction."));
            }
        }
        catch
        {
            // A guard that cannot answer must not mask the actual switch.
        }

        DiagnosticsLog.LogMessage($"switch current layout -> '{layoutName}' (step: {_lastAttempt})");
        lm.CurrentLayout = layoutName;
    }

    /// <summary>
    /// Opens its own short transaction, so it can be called between other operations without one
    /// already running.
    /// </summary>
    private static bool LayoutExistsByName(Database db, string name)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var lt = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        bool exists = lt.Contains(name);
        tr.Commit();
        return exists;
    }

    /// <summary>
    /// Returns false when the layout is missing, is the current layout, or the CAD kernel throws
    /// while deleting; true only after DeleteLayout returned.
    /// </summary>
    private static bool DeleteLayoutTracked(LayoutManager lm, Database db, string name)
    {
        try
        {
            if (!LayoutExistsByName(db, name)) return false;
            if (string.Equals(lm.CurrentLayout, name, StringComparison.OrdinalIgnoreCase)) return false;
            lm.DeleteLayout(name);
            return true;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return false; }
    }

    /// <summary>
    /// A dynamic block reference points to an anonymous record, so its dynamic definition is read
    /// instead to get the name authored with the prefix; an ID that does not open as a block record
    /// gives an empty name.
    /// </summary>
    private static string GetEffectiveBlockName(Transaction tr, BlockReference br)
    {
        ObjectId defId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
        if (tr.GetObject(defId, OpenMode.ForRead) is not BlockTableRecord btr) return string.Empty;
        return btr.Name;
    }
}
