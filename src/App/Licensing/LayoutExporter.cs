/*
 * Lists a drawing's paper space layouts and writes each selected one to its own DWG file.
 * ReadExportableLayouts builds the sorted list the user picks from. RunExport checks the active
 * drawing, selection, output folder and saved file, saves the drawing, then calls
 * ExportSingleLayout for each item while updating the view model's progress, and finally saves the
 * drawing back to its own file. ExportSingleLayout erases every other layout inside a transaction,
 * saves to the export path and aborts, so the erased layouts return for the next item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using BatchLayoutGeneratorPro.Abstractions;
using BatchLayoutGeneratorPro.Models;
using BatchLayoutGeneratorPro.ViewModels;

namespace App.Licensing
{
    public static class LayoutExporter
    {
        public static List<ExportLayoutItem> ReadExportableLayouts(Database database, Editor editor)
        {
            var results = new List<ExportLayoutItem>();
            try
            {
                using (Transaction tr = database.TransactionManager.StartTransaction())
                {
                    DBDictionary lays = (DBDictionary)tr.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
                    foreach (DBDictionaryEntry entry in lays)
                    {
                        // Model space is skipped by key, ignoring case, so only paper space
                        // layouts are offered; ExportSingleLayout keeps model space in every
                        // exported file anyway.
                        if (entry.Key.Equals("Model", StringComparison.OrdinalIgnoreCase)) continue;
                        Layout lay = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                        results.Add(new ExportLayoutItem(entry.Value, lay.LayoutName));
                    }
                    tr.Commit();
                }
                // Sorting happens after the transaction has closed and ignores case, so names
                // "a2", "B1", "a1" are listed as "a1", "a2", "B1" whatever the dictionary order.
                results.Sort((x, y) => string.Compare(x.OriginalLayoutName, y.OriginalLayoutName, StringComparison.OrdinalIgnoreCase));
                return results;
            }
            catch(Exception ex)
            {
                editor.WriteMessage($"\n[GR] Could not read layouts for export: {ex.Message}");
                // Failure returns null, not an empty list, so a caller can tell a read error from
                // a drawing that has no paper space layouts.
                return null;
            }
        }

        public static void RunExport(ExportLayoutViewModel viewModel,
                                Document document,
                                Editor ed,
                                IEnumerable<ExportLayoutItem> layouts)
        {
            Document active = HostServices.App.ActiveDocument;
            // ExportSingleLayout switches layouts through LayoutManager.Current, which works on
            // the active drawing, so the run stops before saving anything when the active document
            // is not the one the list was read from.
            if (active == null || !ReferenceEquals(active, document))
            {
                viewModel.ExportProgressText = "Export cancelled: the active drawing changed. The list has been reloaded for the current drawing.";
                ed.WriteMessage($"\n[GR] {viewModel.ExportProgressText}");
                return;
            }

            var selectedItems = layouts.Where(i => i.IsSelected).ToList();

            if (selectedItems.Count == 0)
            {
                ed.WriteMessage("\n[GR] Export cancelled — no layouts selected.");
                return;
            }

            if (String.IsNullOrWhiteSpace(viewModel.OutputDirectory))
            {
                ed.WriteMessage("\n[GR] Export cancelled — output directory is not set.");
                return;
            }

            // Each export saves the database under a new name, so the drawing needs a file of its
            // own to save back to afterwards.
            if (String.IsNullOrWhiteSpace(document.Database.Filename))
            {
                HostServices.Dialogs.ShowAlert("The drawing must be saved before exporting layouts.\n\nPlease save the drawing and try again.");
                ed.WriteMessage("\n[GR] Export cancelled — drawing has not been saved.");
                return;
            }

            string dir = viewModel.OutputDirectory;
            // Kept now because each export saves the database under the export path, after which
            // Database.Filename no longer names the drawing's own file.
            string ownFile = document.Database.Filename;
            int succeeded = 0;
            int failed = 0;

            try
            {
                using (document.LockDocument())
                {
                    // Pending edits go to the drawing's own file before any layout is erased; a
                    // failure here reaches the outer catch, so nothing is exported.
                    document.Database.SaveAs(document.Database.Filename, true, DwgVersion.AC1032, document.Database.SecurityParameters);
                }
                viewModel.IsExporting = true;
                viewModel.ExportTotal = selectedItems.Count;
                viewModel.ExportProgress = 0;
                viewModel.ExportProgressText = String.Empty;
                // Makes WPF re-query each command's CanExecute, so commands that depend on the
                // export state refresh; the same call is repeated for each item and in the finally
                // block.
                CommandManager.InvalidateRequerySuggested();
                DispatcherPump.PumpMessages();

                foreach (var item in selectedItems)
                {
                    // ExportProgress counts finished items, so the item now starting is one more:
                    // with 3 selected, the first reads "Exporting 1 of 3" and the last "Exporting
                    // 3 of 3".
                    int displayNumber = viewModel.ExportProgress + 1;
                    viewModel.ExportProgressText = $"Exporting {displayNumber} of {viewModel.ExportTotal}: {item.OriginalLayoutName}";
                    CommandManager.InvalidateRequerySuggested();
                    DispatcherPump.PumpMessages();

                    // The file name is the item's ExportFileName plus ".dwg"; for example,
                    // directory "C:\Out" and name "A-101" give "C:\Out\A-101.dwg".
                    string path = System.IO.Path.Combine(dir, item.ExportFileName + ".dwg");
                    try
                    {
                        ExportSingleLayout(document, item.OriginalLayoutName, path);
                        ++succeeded;
                    }
                    catch (Exception ex)
                    {
                        // A failing layout is logged and counted, and the loop goes on, so one bad
                        // layout does not stop the rest; progress still advances past it.
                        ed.WriteMessage($"\n[GR] Failed to export layout \"{item.OriginalLayoutName}\" → \"{path}\": {ex.Message}");
                        ++failed;
                    }
                    viewModel.ExportProgress++;
                    DispatcherPump.PumpMessages();
                }

                // Saves the drawing back to its own file, so it stays tied to it and a later
                // export leaves the exported files as they are.
                using (document.LockDocument())
                {
                    document.Database.SaveAs(ownFile, true, DwgVersion.AC1032, document.Database.SecurityParameters);
                }

                if (failed == 0)
                {
                    ed.WriteMessage($"\n[GR] Export complete — {succeeded} layout(s) written to \"{dir}\".");
                    HostServices.Dialogs.ShowAlert($"Successfully exported {succeeded} layout(s) to:\n{dir}");
                }
                else
                {
                    ed.WriteMessage($"\n[GR] Export finished — {succeeded} succeeded, {failed} failed. See command line for per-file errors.");
                    HostServices.Dialogs.ShowAlert($"Export finished with errors.\n{succeeded} succeeded, {failed} failed.\nCheck the command line for details.");
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\n[GR] Export aborted: " + ex.Message);
                HostServices.Dialogs.ShowAlert("Export failed:\n" + ex.Message);
            }
            finally
            {
                // Runs after success, per-item failures or an aborted run alike, so the view model
                // always leaves the exporting state; the early returns above never entered it.
                viewModel.IsExporting = false;
                viewModel.ExportProgressText = String.Empty;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private static void ExportSingleLayout(Document document, string layoutName, string path)
        {
            try
            {
                using (var _ = document.LockDocument())
                {
                    // The kept layout is made current before the others are erased, so the current
                    // layout is never among those removed.
                    LayoutManager.Current.CurrentLayout = layoutName;

                    using (var tr = document.TransactionManager.StartTransaction())
                    {
                        var lays = (DBDictionary)tr.GetObject(document.Database.LayoutDictionaryId, OpenMode.ForRead);
                        // Collect the names first, then delete, so the dictionary is not
                        // modified while it is being enumerated.
                        var others = new List<string>();

                        foreach (DBDictionaryEntry l in lays)
                        {
                            if (!l.Key.Equals("Model", StringComparison.OrdinalIgnoreCase) && !l.Key.Equals(layoutName, StringComparison.OrdinalIgnoreCase))
                            {
                                others.Add(l.Key);
                            }
                        }
                        // Each other layout and its paper space block are erased through the
                        // transaction, not deleted through the layout manager, so the abort below
                        // brings them back.
                        foreach (var key in others)
                        {
                            var other = (Layout)tr.GetObject(lays.GetAt(key), OpenMode.ForWrite);
                            // The layout's paper space block record is erased along with the
                            // layout, so the saved file holds neither.
                            tr.GetObject(other.BlockTableRecordId, OpenMode.ForWrite).Erase();
                            other.Erase();
                        }

                        // The database is saved under the export path with only the model and this
                        // layout; the abort then brings the erased layouts back for later exports.
                        document.Database.SaveAs(path, false, DwgVersion.AC1032, document.Database.SecurityParameters);
                        // Abort discards the erasures in the open drawing after the save,
                        // restoring every other layout for the next item.
                        tr.Abort();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a new Exception whose message names the layout;
                // RunExport catches it per item and writes that message to the command line.
                throw new Exception("LiveExport Error on " + layoutName + ": " + ex.Message);
            }
        }
    }
}
