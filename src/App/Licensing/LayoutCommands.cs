/*
 * Reads the non-Model layouts of an AutoCAD drawing into rename items for a bulk layout view
 * model, and writes that model's pending deletions, renames and tab reorders back to the drawing.
 * ApplyChanges is the entry point. It checks that the drawing is still the active one and splits
 * the items into three lists. Under a document lock it then deletes, renames and reorders,
 * re-reads the layouts into the view model and regenerates. Capability flags on HostServices.App
 * choose between LayoutManager and transaction paths. System variables changed during deletion or
 * tab refresh are saved first and written back in finally blocks, and a failed single manager
 * delete or rename is logged without stopping the batch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using BatchLayoutGeneratorPro.Abstractions;
using BatchLayoutGeneratorPro.Models;
using BatchLayoutGeneratorPro.ViewModels;

namespace App.Licensing
{
    /// <summary>
    /// Builds a <see cref="BulkLayoutManagerViewModel"/> from the current drawing and applies the
    /// queued rename / reorder / delete changes back to it.
    /// </summary>
    public static class LayoutCommands
    {
        /// <summary>
        /// Reads every non-Model layout in <paramref name="db"/>, returning them sorted by tab order.
        /// </summary>
        public static List<LayoutRenameItem> ReadLayouts(Database db, Editor ed)
        {
            // A null return means the read failed and an empty list means no Paper Space layouts,
            // so callers can tell these apart and leave the view model untouched on null.
            var items = new List<LayoutRenameItem>();
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var layoutDict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                    foreach (DBDictionaryEntry entry in layoutDict)
                    {
                        // The Model entry is skipped case-insensitively, so every returned item is
                        // a Paper Space layout.
                        if (string.Equals(entry.Key, "Model", StringComparison.OrdinalIgnoreCase))
                            continue;

                        var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                        items.Add(new LayoutRenameItem(entry.Value, layout.LayoutName, layout.TabOrder));
                    }
                    tr.Commit();
                }
                // Dictionary enumeration follows the entry keys, not the tabs, so the list is
                // re-sorted here by the tab order captured when it was read.
                items.Sort((a, b) => a.CurrentTabOrder.CompareTo(b.CurrentTabOrder));
                return items;
            }
            catch (Exception ex)
            {
                // The failure is only reported on the command line, and the caller gets null
                // instead of an exception.
                ed.WriteMessage("\n[GR] Could not read layouts from drawing: " + ex.Message);
                return null;
            }
        }

        /// <summary>Reloads the view model's layout items from the drawing.</summary>
        public static void RefreshLayouts(BulkLayoutManagerViewModel viewModel, Document doc, Editor ed)
        {
            // ReadLayouts already catches its own failures, so this handler covers exceptions
            // raised while the view model reloads.
            try
            {
                var items = ReadLayouts(doc.Database, ed);
                if (items != null)
                {
                    viewModel.ReloadLayouts(items);
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\n[GR] Refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies the queued changes from the view model back to the drawing.
        /// Processes: delete → rename → reorder, each in a distinct phase.
        /// </summary>
        public static void ApplyChanges(
            BulkLayoutManagerViewModel viewModel,
            Document doc,
            Editor ed,
            IEnumerable<LayoutRenameItem> allItems)
        {
            var activeDocument = HostServices.App.ActiveDocument;
            // The edits use doc's database and lock, so a document switch since the list was built
            // stops the apply before anything is changed.
            if (activeDocument == null || !ReferenceEquals(activeDocument, doc))
            {
                string message =
                    "Apply cancelled: the active drawing changed. " +
                    "The list has been reloaded for the current drawing — re-apply your changes there.";
                viewModel.SetStatusPublic(message, isSuccess: false, isError: true);
                ed.WriteMessage("\n[GR] " + message);
                return;
            }

            // The sequence is materialised once so the three filters and the all-deleted check
            // below see the same snapshot.
            var items = allItems.ToList();
            var deleteItems = items.Where(i => i.IsMarkedForDeletion).ToList();
            // Items marked for deletion are left out of the rename and reorder lists, so a deleted
            // layout is never also renamed or moved.
            var renameItems = items.Where(i => !i.IsMarkedForDeletion && i.HasNameChange).ToList();
            var reorderItems = items.Where(i => !i.IsMarkedForDeletion && i.HasOrderChange).ToList();

            if (renameItems.Count == 0 && deleteItems.Count == 0 && reorderItems.Count == 0)
            {
                viewModel.SetStatusPublic("Nothing to apply — no pending changes detected.", isSuccess: false, isError: false);
                return;
            }

            // At least one Paper Space layout must remain.
            if (deleteItems.Count > 0 && deleteItems.Count == items.Count)
            {
                viewModel.SetStatusPublic(
                    "Apply failed: Cannot delete all layouts. At least one must remain.",
                    isSuccess: false,
                    isError: true);
                ed.WriteMessage("\n[GR] Apply failed: AutoCAD requires at least one Paper Space layout.");
                return;
            }

            bool applied = false;
            try
            {
                viewModel.IsApplyingProgress = true;
                // The total counts one step for each queued delete, rename and reorder, and the
                // phases below advance ApplyProgressValue toward it.
                viewModel.ApplyProgressTotal = deleteItems.Count + renameItems.Count + reorderItems.Count;
                viewModel.ApplyProgressValue = 0;
                DispatcherPump.PumpMessages();

                // The drawing is changed from outside a command context, so the document is locked
                // for all three phases and the lock is released before the regen below.
                using (doc.LockDocument())
                {
                    try
                    {
                        if (deleteItems.Count > 0)
                        {
                            // Deletion runs first, through the LayoutManager and outside the
                            // rename and reorder transaction.
                            DeleteLayoutsViaManager(viewModel, doc, ed, deleteItems);
                        }

                        // Renames go through the LayoutManager where the host requires it, otherwise through the database.
                        var dbRenameItems = renameItems;
                        if (HostServices.App.RequiresLayoutManagerRename && renameItems.Count > 0)
                        {
                            // The manager path handles every rename, so the transaction list is
                            // emptied and the transaction below only applies reorders.
                            RenameLayouts(viewModel, doc, ed, renameItems);
                            dbRenameItems = new List<LayoutRenameItem>();
                        }

                        using (var tr = doc.Database.TransactionManager.StartTransaction())
                        {
                            foreach (var item in dbRenameItems)
                            {
                                // Items without an object id are skipped and add no progress.
                                if (item.LayoutId.IsNull)
                                    continue;

                                var layout = (Layout)tr.GetObject(item.LayoutId, OpenMode.ForWrite);
                                layout.LayoutName = item.NewName;
                                viewModel.ApplyProgressValue++;
                            }

                            // Reorders first move every target past its destination, then to the requested destination.
                            foreach (var item in reorderItems)
                            {
                                if (item.LayoutId.IsNull)
                                    continue;

                                var layout = (Layout)tr.GetObject(item.LayoutId, OpenMode.ForWrite);
                                // With 1000 added, NewTabOrder 2 becomes 1002 in this pass and 2
                                // in the next. While existing tab orders stay below 1000, no
                                // target is given a final value that another target still holds
                                // from before.
                                layout.TabOrder = 1000 + item.NewTabOrder;
                            }

                            foreach (var item in reorderItems)
                            {
                                if (item.LayoutId.IsNull)
                                    continue;

                                var layout = (Layout)tr.GetObject(item.LayoutId, OpenMode.ForWrite);
                                // The second pass counts progress, so each reorder advances the
                                // bar once even though it is written twice.
                                layout.TabOrder = item.NewTabOrder;
                                viewModel.ApplyProgressValue++;
                            }

                            // Renames and both reorder passes commit together, so an exception in
                            // this block discards all of them. Deletions made earlier stay in
                            // place.
                            tr.Commit();
                        }

                        if (reorderItems.Count > 0 && HostServices.App.RequiresTabRefreshAfterReorder)
                        {
                            // The tabs are repainted only when something was reordered and the
                            // host reports that it needs this.
                            RefreshLayoutTabsAfterReorder(doc, ed);
                        }

                        // The list is re-read rather than patched, so a delete or manager rename
                        // that failed and was only logged shows its real state in the view model.
                        var refreshed = ReadLayouts(doc.Database, ed);
                        if (refreshed != null)
                        {
                            viewModel.ReloadLayouts(refreshed);
                        }

                        // The counts are the queued counts, so a logged single failure still
                        // counts here.
                        string summary = BuildSummary(renameItems.Count, reorderItems.Count, deleteItems.Count);
                        // The summary is shown as a success; the finally block clears the
                        // progress state.
                        viewModel.SetStatusPublic(summary, isSuccess: true, isError: false);
                        ed.WriteMessage("\n[GR] " + summary);
                        applied = true;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception acexp)
                    {
                        string message = "Apply failed (AutoCAD): " + acexp.Message;
                        viewModel.SetStatusPublic(message, isSuccess: false, isError: true);
                        ed.WriteMessage("\n[GR] " + message);
                    }
                    catch (System.Exception generic)
                    {
                        string message = "Apply failed: " + generic.Message;
                        viewModel.SetStatusPublic(message, isSuccess: false, isError: true);
                        ed.WriteMessage("\n[GR] " + message);
                    }
                }

                // Regenerate once, after the document unlocks, so the tab strip reflects the batch.
                if (applied)
                {
                    var regenStart = Stopwatch.StartNew();
                    // Timing the regen and screen update and logging the result in milliseconds
                    // shows its cost separately from the apply.
                    ed.Regen();
                    HostServices.App.UpdateScreen();
                    regenStart.Stop();
                    ed.WriteMessage($"\n[GR] post-apply regen: {regenStart.ElapsedMilliseconds} ms.");
                }
            }
            finally
            {
                // The progress state is cleared even when an exception escapes the apply. The
                // early returns above never set it.
                viewModel.IsApplyingProgress = false;
                DispatcherPump.PumpMessages();
            }
        }

        /// <summary>
        /// Renames the target layouts through LayoutManager.RenameLayout.
        /// </summary>
        private static void RenameLayouts(
            BulkLayoutManagerViewModel viewModel,
            Document doc,
            Editor ed,
            List<LayoutRenameItem> items)
        {
            // Snapshot the renames while the layout objects are open, then rename them after the transaction closes.
            var planned = new List<(string oldName, string newName)>();
            // Current names are read while the layout objects are open, because
            // LayoutManager.RenameLayout works by name and runs after this transaction has been
            // committed.
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var item in items)
                {
                    if (item.LayoutId.IsNull)
                        continue;

                    var layout = (Layout)tr.GetObject(item.LayoutId, OpenMode.ForRead);
                    planned.Add((layout.LayoutName, item.NewName));
                }
                tr.Commit();
            }

            var mgr = LayoutManager.Current;
            foreach (var (oldName, newName) in planned)
            {
                try
                {
                    // A failed rename is logged and the loop moves on, so one bad name does not
                    // block the others.
                    mgr.RenameLayout(oldName, newName);
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage($"\n[GR] Failed to rename layout \"{oldName}\" to \"{newName}\": {ex.Message}");
                }
                viewModel.ApplyProgressValue++;
            }
        }

        /// <summary>
        /// With 2 renames, 0 reorders and 1 delete this returns "Changes applied: 2 layout(s)
        /// renamed, 1 layout(s) deleted." The generic text is used only when all three counts are
        /// zero, which ApplyChanges has already ruled out.
        /// </summary>
        private static string BuildSummary(int renamed, int reordered, int deleted)
        {
            var parts = new List<string>();
            if (renamed   > 0) parts.Add($"{renamed} layout(s) renamed");
            if (reordered > 0) parts.Add($"{reordered} reordered");
            if (deleted   > 0) parts.Add($"{deleted} layout(s) deleted");
            return parts.Count == 0
                ? "Changes applied successfully."
                : "Changes applied: " + string.Join(", ", parts) + ".";
        }

        /// <summary>
        /// Deletes the target layouts through LayoutManager.DeleteLayout.
        ///
        /// Where the host requires it, the whole batch runs inside a single transaction with REGENMODE off;
        /// otherwise deletion runs straight through the manager.
        /// </summary>
        private static void DeleteLayoutsViaManager(
            BulkLayoutManagerViewModel viewModel,
            Document doc,
            Editor ed,
            List<LayoutRenameItem> items)
        {
            // ResolveStart keeps running through the whole method, and the phase checkpoints below
            // are read from it as cumulative times.
            var resolveStart = Stopwatch.StartNew();
            var activeManager = LayoutManager.Current;
            var layoutNames = new List<string>();

            // Resolve every name up front, before any layout is deleted.
            using (var resolveTr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var item in items)
                {
                    if (item.LayoutId.IsNull)
                        continue;

                    var layout = (Layout)resolveTr.GetObject(item.LayoutId, OpenMode.ForRead);
                    layoutNames.Add(layout.LayoutName);
                }
                resolveTr.Commit();
            }
            // When no item had an id, the method returns before the layout is switched or any
            // system variable is changed.
            if (layoutNames.Count == 0) return;
            double resolveMs = resolveStart.Elapsed.TotalMilliseconds;

            // Move to Model space before deleting.
            string previousLayout = string.Empty;
            // If the current layout cannot be read, previousLayout stays empty, and the restore
            // step below then skips itself.
            try { previousLayout = activeManager.CurrentLayout; } catch (System.Exception) { }
            // True only when the previous layout is not being deleted; it gates the return to that
            // layout in the finally block. A deleted layout cannot be reactivated.
            bool previousLayoutKept = !layoutNames.Contains(previousLayout, StringComparer.OrdinalIgnoreCase);
            // This is set only when the switch to Model succeeded, so the restore below never
            // moves the user when nothing was switched.
            bool activatedModel = false;
            try
            {
                if (!string.Equals(previousLayout, "Model", StringComparison.OrdinalIgnoreCase))
                {
                    activeManager.CurrentLayout = "Model";
                    activatedModel = true;
                }
            }
            catch (System.Exception ex)
            {
                // A failed switch is logged but does not stop the deletion.
                ed.WriteMessage("\n[GR] Could not switch to Model space before deleting (" + ex.Message + ") — deletion will be slower.");
            }
            double switchMs = resolveStart.Elapsed.TotalMilliseconds;

            // Disable LAYOUTREGENCTL for the batch and restore the original value afterwards.
            object savedRegenCtl = ReadSystemVariable("LAYOUTREGENCTL");
            // If the read above returned null, the finally block leaves this variable at 0,
            // because it cannot restore an unknown value.
            WriteSystemVariable("LAYOUTREGENCTL", (short)0);

            // REGENMODE is switched off only for the transaction-batched delete.
            object savedRegenMode = null;
            if (HostServices.App.RequiresTransactionBatchedLayoutDelete)
            {
                savedRegenMode = ReadSystemVariable("REGENMODE");
                WriteSystemVariable("REGENMODE", (short)0);
            }
            // The checkpoints are cumulative. Readings of resolve 5, switch 12, setup 14, loop
            // 200, commit 230 and restore 240 are printed further down as phases of 5, 7, 2, 186,
            // 30 and 10.
            double setupMs = resolveStart.Elapsed.TotalMilliseconds;

            // This separate stopwatch times only the delete loop, for the total and the per-item
            // timings.
            var timer = Stopwatch.StartNew();
            var itemTimings = new List<double>(layoutNames.Count);
            int deletedCount = 0;
            double loopMs = 0, commitMs = 0, restoreMs = 0;
            try
            {
                // The same DeleteBatch runs in both branches, and the host flag only decides
                // whether it is wrapped in a transaction whose commit is timed.
                if (HostServices.App.RequiresTransactionBatchedLayoutDelete)
                {
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        DeleteBatch();
                        loopMs = resolveStart.Elapsed.TotalMilliseconds;
                        tr.Commit();
                    }
                }
                else
                {
                    DeleteBatch();
                    loopMs = resolveStart.Elapsed.TotalMilliseconds;
                }
                commitMs = resolveStart.Elapsed.TotalMilliseconds;
            }
            finally
            {
                timer.Stop();
                // When an exception skipped a checkpoint, it is filled with the current time so
                // the phase differences stay non-negative. The exception still propagates to
                // ApplyChanges after the restore.
                if (loopMs == 0) loopMs = resolveStart.Elapsed.TotalMilliseconds;
                if (commitMs == 0) commitMs = resolveStart.Elapsed.TotalMilliseconds;

                if (savedRegenMode is not null)
                {
                    WriteSystemVariable("REGENMODE", savedRegenMode);
                }
                if (savedRegenCtl is not null)
                {
                    WriteSystemVariable("LAYOUTREGENCTL", savedRegenCtl);
                }
                // Return to the previous layout if it was not among the deleted ones.
                try
                {
                    // All three conditions are needed: the layout must still exist, this method
                    // must have left it, and its name must have been read.
                    if (previousLayoutKept && activatedModel && !string.IsNullOrEmpty(previousLayout))
                    {
                        activeManager.CurrentLayout = previousLayout;
                    }
                }
                catch (System.Exception) { }
                restoreMs = resolveStart.Elapsed.TotalMilliseconds;
            }

            // DescribePerDeleteTimes returns an empty string for fewer than 10 deletes, so small
            // batches print only the count and total.
            string slowest = DescribePerDeleteTimes(itemTimings);
            ed.WriteMessage($"\n[GR] Deleted {deletedCount} layout(s) in {timer.ElapsedMilliseconds} ms{slowest}.");

            // Time spent per phase: resolution, the switch to Model, the system-variable setup, the delete loop,
            // the transaction commit, then restoration.
            ed.WriteMessage(
                $"\n[GR] delete phases ms - " +
                $"resolve: {Math.Round(resolveMs)}, " +
                $"switch-to-model: {Math.Round(switchMs - resolveMs)}, " +
                $"setup: {Math.Round(setupMs - switchMs)}, " +
                $"loop: {Math.Round(loopMs - setupMs)}, " +
                $"commit: {Math.Round(commitMs - loopMs)}, " +
                $"restore: {Math.Round(restoreMs - commitMs)}.");

            // The full per-item list goes only to the diagnostics log. A new indented line starts
            // every 10 entries, and values look like "#1: 12.3" in invariant culture.
            if (DiagnosticsLog.Enabled && itemTimings.Count > 0)
            {
                var sb = new StringBuilder();
                sb.Append("bulk-delete per-item ms:");
                for (int i = 0; i < itemTimings.Count; i++)
                {
                    if (i % 10 == 0) sb.Append(Environment.NewLine).Append("  ");
                    sb.Append('#').Append(i + 1).Append(": ")
                      .Append(itemTimings[i].ToString("F1", CultureInfo.InvariantCulture))
                      .Append("  ");
                }
                DiagnosticsLog.LogMessage(sb.ToString());
            }

            // This local function uses the method's layoutNames, activeManager, timer,
            // deletedCount and itemTimings, so both delete paths fill the same counters.
            void DeleteBatch()
            {
                // Previous starts at 0, so the first item's time also counts everything since the
                // timer started.
                double previous = 0;
                foreach (string name in layoutNames)
                {
                    try
                    {
                        activeManager.DeleteLayout(name);
                        // Only successful deletes are counted, while the timing entry and progress
                        // step below are added for every name.
                        deletedCount++;
                    }
                    catch (System.Exception ex)
                    {
                        ed.WriteMessage("\n[GR] Failed to delete layout \"" + name + "\": " + ex.Message);
                    }
                    double now = timer.Elapsed.TotalMilliseconds;
                    itemTimings.Add(now - previous);
                    previous = now;
                    viewModel.ApplyProgressValue++;
                }
            }
        }

        /// <summary>
        /// Per-delete millisecond profile, as a tail summary for the regular summary line.
        /// Returns an empty string for runs too small to profile.
        /// </summary>
        private static string DescribePerDeleteTimes(List<double> perDelete)
        {
            // Any run of under 10 deletes returns an empty string.
            if (perDelete.Count < 10) return string.Empty;

            var samples = new List<int> { 1, 10, 25, 50, 100 };
            // The last index is added when it is not already a sample. With 30 deletes the list
            // becomes 1, 10, 25, 50, 100, 30.
            if (!samples.Contains(perDelete.Count)) samples.Add(perDelete.Count);

            var parts = new List<string>();
            foreach (int n in samples)
            {
                // Samples are 1-based, so n maps to index n-1, and samples beyond the count are
                // dropped. With 30 deletes the output is #1, #10, #25 and #30.
                if (n <= perDelete.Count) parts.Add($"#{n}: {Math.Round(perDelete[n - 1])}");
            }
            return " (per-item ms - " + string.Join(", ", parts) + ")";
        }

        /// <summary>
        /// Briefly activates another layout and returns to the original one so the tab strip repaints
        /// in the new order.
        /// </summary>
        private static void RefreshLayoutTabsAfterReorder(Document doc, Editor ed)
        {
            try
            {
                var mgr = LayoutManager.Current;
                var original = mgr.CurrentLayout;

                // Switch to Model space, or, if Model is current, to the first Paper Space layout.
                string target = null;
                // Any layout other than the current one will do for the switch away and back.
                if (!string.Equals(original, "Model", StringComparison.OrdinalIgnoreCase))
                {
                    target = "Model";
                }
                else
                {
                    // When Model is current, the target is the first non-Model key in dictionary
                    // enumeration order, not necessarily the first tab.
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        var dict = (DBDictionary)tr.GetObject(doc.Database.LayoutDictionaryId, OpenMode.ForRead);
                        foreach (DBDictionaryEntry entry in dict)
                        {
                            if (!string.Equals(entry.Key, "Model", StringComparison.OrdinalIgnoreCase))
                            {
                                target = entry.Key;
                                break;
                            }
                        }
                        tr.Commit();
                    }
                }
                // A drawing with no Paper Space layout leaves nothing to switch to, so the refresh
                // is skipped.
                if (string.IsNullOrEmpty(target)) return;

                object savedRegenCtl = ReadSystemVariable("LAYOUTREGENCTL");
                // LAYOUTREGENCTL is set to 2 only for the two switches and restored in the finally
                // block when it could be read.
                WriteSystemVariable("LAYOUTREGENCTL", (short)2);
                try
                {
                    // Switching away and back re-activates the original layout, so the tab strip
                    // repaints in the new order.
                    mgr.CurrentLayout = target;
                    mgr.CurrentLayout = original;
                }
                finally
                {
                    if (savedRegenCtl is not null)
                    {
                        WriteSystemVariable("LAYOUTREGENCTL", savedRegenCtl);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure here only skips the repaint, and the changes already committed stay
                // in place.
                ed.WriteMessage("\n[GR] Tab strip refresh after reorder was skipped: " + ex.Message);
            }
        }

        /// <summary>Reads a system variable, returning null if it cannot be read.</summary>
        private static object ReadSystemVariable(string name)
        {
            // A null return tells callers there is no saved value, and they then skip the restore
            // write.
            try { return Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(name); }
            catch (System.Exception) { return null; }
        }

        /// <summary>Best-effort write of a system variable; never throws.</summary>
        private static void WriteSystemVariable(string name, object value)
        {
            // Failures are swallowed, so the setup and restore steps that call this never abort a
            // delete or a refresh.
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable(name, value); }
            catch (System.Exception) { }
        }
    }
}
