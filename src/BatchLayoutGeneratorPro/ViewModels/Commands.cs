/*
 * Registers the plugin's AutoCAD commands and routes each one either to a WPF window shown through
 * HostServices.App.ShowModalWindow or to a chain of command-line prompts whose answers go to
 * LayoutStore, LayoutInserter, LayoutSynchronizer or ViewportBlockSorter. Most commands first pass
 * LicenseGuard.EnsureLicensed and then need an active document. About, Help, CheckUpdates,
 * Activate and Deactivate skip the license check. The insert, generate and sync commands hold a
 * document lock around their prompts and drawing changes. Failures in the delegated work are
 * caught and written to the command line as "[GR]" messages, so the command ends normally instead
 * of raising an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Licensing;
using BatchLayoutGeneratorPro.Abstractions;
using BatchLayoutGeneratorPro.Core.UI.Ribbon;
using BatchLayoutGeneratorPro.Models;          // LayoutAssembly
using BatchLayoutGeneratorPro.UI;              // BoundaryPaletteSet
using BatchLayoutGeneratorPro.Views;           // AboutWindow
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;            // AutoCAD native prompts
using Autodesk.AutoCAD.DatabaseServices;       // ObjectId, Database
using Autodesk.AutoCAD.Geometry;               // Point3d
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcDocument = Autodesk.AutoCAD.ApplicationServices.Document;  // avoid clash with BatchLayoutGeneratorPro.Models.Document

namespace BatchLayoutGeneratorPro.ViewModels
{
    /// <summary>
    /// The class has no fields. Nothing carries from one command call to the next except through
    /// HostServices, LayoutStore and GlobalSettingsStore.
    /// </summary>
    public class Commands
    {
        /// <summary>
        /// Entry point that opens the WPF Assembly Manager dialog as a modal window.
        /// Only shows when licensed.
        /// </summary>
        [CommandMethod("GR_Assemblies")]
        public void ShowAssemblyManager()
        {
            // When the guard returns false, the command ends here with no output of its own.
            if (!LicenseGuard.EnsureLicensed())
            {
                return;
            }

            // With no drawing open there is no database to edit, so the command quietly does
            // nothing.
            AcDocument acDoc = HostServices.App.ActiveDocument;
            if (acDoc == null) return;
            Database db = acDoc.Database;

            // The view model is bound to this drawing's database, so the assemblies it shows and
            // edits belong to the active document only.
            var viewModel = new AssemblyManagerViewModel(db);
            var assemblyManagerView = new BatchLayoutGeneratorPro.Views.AssemblyManagerView
            {
                DataContext = viewModel
            };

            // Open as a modal dialog so the user can't misuse it while editing assemblies.
            HostServices.App.ShowModalWindow(assemblyManagerView);
        }

        /// <summary>
        /// Opens the WPF About dialog.
        /// Available without a license check.
        /// </summary>
        [CommandMethod("GR_About")]
        public void ShowAbout()
        {
            // There is no license or document check, so this runs even when no drawing is open.
            var aboutWindow = new AboutWindow();
            HostServices.App.ShowModalWindow(aboutWindow);
        }

        /// <summary>
        /// Opens the user manual in the default browser.
        /// </summary>
        [CommandMethod("GR_Help")]
        public void ShowHelp()
        {
            // The document is read before opening help only to report the result. The
            // null-conditional calls below skip the message when no drawing is open, but help is
            // still attempted.
            AcDocument doc = HostServices.App.ActiveDocument;
            // OpenHelp returns false when it cannot open the manual. The message then names the
            // resource path the user should restore.
            if (!HelpFile.OpenHelp(null))
            {
                doc?.Editor.WriteMessage(
                    "\n[GR] Help file not found next to the deployed plugin " +
                    "(expected Resources\\Batch_Layout_Generator_Help.html). Reinstall or redeploy to restore the documentation.");
                return;
            }
            doc?.Editor.WriteMessage("\n[GR] Help opened in your browser.");
        }

        /// <summary>
        /// Opens the update-check dialog.
        /// </summary>
        [CommandMethod("GR_CheckUpdates")]
        public void CheckForUpdates()
        {
            // The update window gets the shared update service from HostServices, and null for its
            // second argument.
            var dlg = new UpdateCheckWindow(HostServices.Updates, null);
            HostServices.App.ShowModalWindow(dlg);
        }

        /// <summary>
        /// Activation and deactivation open the same license tab, so both commands share one path
        /// and differ only in their names.
        /// </summary>
        [CommandMethod("GR_Activate")]
        public void ActivateLicense() => OpenAboutOnLicenseTab();

        [CommandMethod("GR_Deactivate")]
        public void DeactivateLicense() => OpenAboutOnLicenseTab();

        private static void OpenAboutOnLicenseTab()
        {
            // A null LicenseManager means this edition has no in-plugin license handling. Both
            // commands print a note and stop. No LicenseGuard check applies here, because this is
            // the route to becoming licensed.
            if (HostServices.LicenseManager == null)
            {
                HostServices.App.ActiveDocument?.Editor.WriteMessage(
                    "\n[GR] This edition uses Autodesk App Store licensing.");
                return;
            }
            var about = new AboutWindow();
            // The tab is selected before the window is shown. ShowModalWindow blocks until the
            // dialog closes, so selecting the tab afterwards would have no visible effect.
            about.ShowLicenseTab();
            HostServices.App.ShowModalWindow(about);
        }

        /// <summary>
        /// Opens the non-modal boundary palette.
        /// </summary>
        [CommandMethod("GR_Palette", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public void ShowBoundaryPalette()
        {
            if (!LicenseGuard.EnsureLicensed())
            {
                return;
            }

            // The palette is non-modal, so this command returns at once while the palette stays
            // open. The UsePickSet flag lets the command see objects the user selected before
            // running it.
            UI.BoundaryPaletteSet.Show();
        }

        /// <summary>
        /// Opens the Settings dialog.
        /// </summary>
        [CommandMethod("GR_Settings")]
        public void ShowSettings()
        {
            if (!LicenseGuard.EnsureLicensed())
            {
                return;
            }

            // A fresh SettingsViewModel is built on each run, so the dialog always starts from
            // whatever the view model loads at construction.
            var vm = new SettingsViewModel();
            var win = new SettingsWindow { DataContext = vm };
            HostServices.App.ShowModalWindow(win);
        }

        // ==================================================================
        //  GR_InsertAssembly
        //  Inserts stored LayoutAssembly configurations into the active
        //  drawing at one or more sequential manual picks, one pick per
        //  chosen assembly.
        // ==================================================================
        [CommandMethod("GR_InsertAssembly")]
        public void InsertAssembly()
        {
            // From here to the end of the method, the command loads, filters, picks and then
            // inserts each chosen assembly at its own point.
            if (!LicenseGuard.EnsureLicensed())
            {
                return;
            }
            var doc = HostServices.App.ActiveDocument;
            if (doc == null) return;
            var db  = doc.Database;
            var ed  = doc.Editor;

            // The lock stays held across the picker dialog, every point prompt and every
            // insertion. The using block releases it on each early return as well as at the end.
            using (doc.LockDocument())
            {
                // Load every LayoutAssembly configuration saved in this
                // drawing. If none exist, redirect the user to GR_Assemblies.
                var savedConfigs = LayoutStore.LoadAssemblies(db);
                // A null result and an empty list are treated alike: nothing to insert, and the
                // user is pointed to the command that defines assemblies.
                if (savedConfigs == null || savedConfigs.Count == 0)
                {
                    ed.WriteMessage(
                        "\n[GR] No layout assemblies are saved in this drawing. " +
                        "Run GR_Assemblies to define one first.");
                    return;
                }

                // Filter the saved list down to active ones that actually
                // contain page definitions.
                var usableConfigs = savedConfigs
                    .Where(a => a.IsActive && a.PageList != null && a.PageList.Count > 0)
                    .ToList();
                // Reaching this message means assemblies exist but none pass the filter. That can
                // also be because they are all inactive, not only because they lack pages.
                if (usableConfigs.Count == 0)
                {
                    ed.WriteMessage(
                        "\n[GR] A configuration exists but none of the assemblies contain any pages. " +
                        "Open GR_Assemblies to add pages first.");
                    return;
                }

                // If exactly one usable configuration exists, skip the picker
                // dialog entirely and use it. Otherwise show the multi-select
                // AssemblyPicker sheet so the user can choose several.
                var chosenAssemblies = new List<LayoutAssembly>();
                // With a single candidate no dialog is shown. The user only sees the auto-selected
                // name and goes straight to the point pick.
                if (usableConfigs.Count == 1)
                {
                    chosenAssemblies.Add(usableConfigs[0]);
                    ed.WriteMessage(
                        $"\n[GR] Auto-selected assembly \"{usableConfigs[0].Name}\".");
                }
                else
                {
                    var pickerVm = new AssemblyPickerViewModel(usableConfigs);
                    var pickerWin = new BatchLayoutGeneratorPro.Views.AssemblyPickerView
                    {
                        DataContext = pickerVm
                    };
                    // ShowModalWindow returns the dialog result as a nullable bool. Only true
                    // counts as confirmation; false, null, or a confirmed list that is empty all
                    // cancel before anything is inserted.
                    bool? ok = HostServices.App.ShowModalWindow(pickerWin);
                    if (ok != true
                        || pickerVm.ConfirmedAssemblies == null
                        || pickerVm.ConfirmedAssemblies.Count == 0)
                    {
                        ed.WriteMessage("\n[GR] Insertion cancelled.");
                        return;
                    }
                    // The order of ConfirmedAssemblies sets the order of the insertion prompts
                    // that follow.
                    chosenAssemblies.AddRange(pickerVm.ConfirmedAssemblies);
                }

                // ---- UX WARNING ------------------------------------------
                // Inserted assemblies are static: later edits to the source
                // templates require re-insertion.
                ed.WriteMessage(
                    "\n[GR] WARNING: Inserted assemblies are static. " +
                    "Modifying source templates later requires re-insertion. " +
                    "Do NOT explode the generated Smart Blocks.");

                // One insertion point per chosen assembly.
                for (int idx = 0; idx < chosenAssemblies.Count; idx++)
                {
                    // idx + 1 turns the zero-based index into a human count. For example, the
                    // second of three assemblies reports "2 of 3".
                    ed.WriteMessage($"\n[GR] Inserting assembly {idx + 1} of {chosenAssemblies.Count}...");

                    // ---- Insertion point ---------------------------------
                    var pointOpts = new PromptPointOptions(
                        $"\nPick insertion point for Assembly \"{chosenAssemblies[idx].Name}\" ({idx + 1} of {chosenAssemblies.Count}): ")
                    {
                        AllowNone = false
                    };
                    // AllowNone is false, so pressing Enter does not return an empty pick. Any
                    // status other than OK, such as Esc, ends the whole sequence. Assemblies
                    // already inserted earlier in the loop stay in the drawing.
                    PromptPointResult pPtRes = ed.GetPoint(pointOpts);
                    if (pPtRes.Status != PromptStatus.OK)
                    {
                        ed.WriteMessage("\n[GR] Insertion sequence stopped by user.");
                        return;
                    }
                    // GetPoint returns the pick in the current UCS, and the transform converts it
                    // to world coordinates. Example: with the UCS origin moved to (100,0,0), a
                    // pick at UCS (0,0,0) becomes world (100,0,0).
                    Point3d insertPt = pPtRes.Value.TransformBy(ed.CurrentUserCoordinateSystem);

                    // ---- Insert this assembly at the picked point --------
                    try
                    {
                        // Each insertion has its own try block, so one failing assembly is
                        // reported and the loop moves on to the next pick.
                        LayoutInserter.InsertAssembly(chosenAssemblies[idx], insertPt);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        // The AutoCAD exception type derives from System.Exception, so its catch
                        // must come first. C# rejects a more specific catch placed after a general
                        // one.
                        ed.WriteMessage($"\n[GR] Generation failed (AutoCAD): {ex.Message}");
                    }
                    catch (System.Exception ex)
                    {
                        ed.WriteMessage($"\n[GR] Generation failed: {ex.Message}");
                    }
                }
            }
        }

        // ==================================================================
        //  GR_GenerateLayouts
        //  Generates/updates AutoCAD paper-space layouts from selected
        //  viewport Smart Blocks. Unlike GR_InsertAssembly, no template
        //  blocks are placed.
        // ==================================================================
        [CommandMethod("GR_GenerateLayouts")]
        public void GenerateLayouts()
        {
            if (!LicenseGuard.EnsureLicensed())
            {
                return;
            }

            AcDocument acDoc = HostServices.App.ActiveDocument;
            if (acDoc == null) return;
            Editor ed = acDoc.Editor;

            using (acDoc.LockDocument())
            {
                // AllowDuplicates is false, so a block picked twice in one selection contributes
                // one id.
                var selOpts = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelect viewport Smart Blocks for the sheets to generate (one per page is enough): ",
                    AllowDuplicates = false
                };
                // The filter admits any block reference, not only viewport Smart Blocks.
                // LayoutSynchronizer decides which selected inserts actually yield sheets.
                var entityFilter = new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Start, "INSERT")
                });

                PromptSelectionResult selRes = ed.GetSelection(selOpts, entityFilter);
                // Esc, an empty selection and a null selection set all end the command before any
                // layout work starts.
                if (selRes.Status != PromptStatus.OK || selRes.Value == null || selRes.Value.Count == 0)
                {
                    ed.WriteMessage("\n[GR] Layout generation cancelled.");
                    return;
                }

                var selectedIds = selRes.Value.GetObjectIds().ToList();

                try
                {
                    // The selected ids are passed as a list, and the returned LayoutChangeSet
                    // supplies the sheet count, viewport count and warnings reported below.
                    LayoutChangeSet result =
                        LayoutSynchronizer.GenerateLayouts(acDoc, selectedIds);

                    ed.WriteMessage(
                        $"\n[GR] Done. {result.SheetCount} sheet(s) created, " +
                        $"{result.ViewportCount} viewport(s) synced.");
                    // Example: selecting five plain blocks gives 0 sheets and 0 viewports. The
                    // user then sees "5 object(s) were selected but none produced a sheet" along
                    // with how to inspect the blocks.
                    if (result.SheetCount == 0 && result.ViewportCount == 0)
                    {
                        ed.WriteMessage(
                            $"\n[GR] {selectedIds.Count} object(s) were selected but none " +
                            "produced a sheet. Check they are GR_VP_ Smart Blocks with role/page " +
                            "data (select them with GR_Palette open to inspect).");
                    }
                    // Warnings are printed even after a successful run, one indented bullet line
                    // each.
                    foreach (var warning in result.Warnings)
                    {
                        ed.WriteMessage("\n[GR]   \u2022 " + warning);
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    ed.WriteMessage($"\n[GR] Layout generation failed (AutoCAD): {ex.Message}");
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage($"\n[GR] Layout generation failed: {ex.Message}");
                }
            }
        }

        // ==================================================================
        //  GR_SyncLayouts
        //  Re-syncs viewport Smart Blocks into ALREADY-GENERATED paper-space
        //  sheets. Two modes: Select viewports (choose specific Smart Blocks)
        //  or Entire drawing (sync every GR_VP_ Smart Block in Model Space).
        // ==================================================================
        [CommandMethod("GR_SyncLayouts")]
        public void SyncLayouts()
        {
            if (!LicenseGuard.EnsureLicensed())
            {
                return;
            }

            AcDocument acDoc = HostServices.App.ActiveDocument;
            if (acDoc == null) return;
            Database db = acDoc.Database;
            Editor ed = acDoc.Editor;

            using (acDoc.LockDocument())
            {
                var selOpts = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSelect viewport Smart Blocks to sync into their existing sheets or [Entire]: ",
                    AllowDuplicates = false
                };
                // "Entire" is offered as a keyword alongside normal object selection, so the user
                // can either pick blocks or type the keyword.
                selOpts.Keywords.Add("Entire");
                var entityFilter = new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Start, "INSERT")
                });

                string syncKeyword = null;
                // GetSelection has no return value for a typed keyword. The handler records the
                // keyword and then throws an AutoCAD exception with ErrorStatus.OK, carrying the
                // input as its message, to break out of the selection prompt.
                selOpts.KeywordInput += (_, e) =>
                {
                    syncKeyword = e.Input;
                    throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.OK, e.Input);
                };

                // selRes stays null when the keyword path interrupts GetSelection. The checks
                // below rely on that null to tell the two paths apart.
                PromptSelectionResult selRes = null;
                try
                {
                    // GetSelection either returns normally with picked objects or is interrupted
                    // by the keyword handler's throw.
                    selRes = ed.GetSelection(selOpts, entityFilter);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex) when (ex.ErrorStatus == Autodesk.AutoCAD.Runtime.ErrorStatus.OK)
                {
                    // The exception filter above swallows only the ErrorStatus.OK exception, so
                    // other AutoCAD errors still propagate. The keyword is normally already set by
                    // the handler; the exception message is only a fallback.
                    if (syncKeyword == null)
                    {
                        syncKeyword = ex.Message;
                    }
                }

                List<ObjectId> selectedIds;
                // The comparison ignores case and is false for a null keyword, so a normal
                // selection falls through to the next branch.
                if (string.Equals(syncKeyword, "Entire", StringComparison.OrdinalIgnoreCase))
                {
                    // In Entire mode the user's selection is ignored, and every GR_VP_ block
                    // reference in model space is synced instead.
                    selectedIds = GetAllViewportBlocksInModelSpace(db);
                    if (selectedIds.Count == 0)
                    {
                        ed.WriteMessage("\n[GR] No GR_VP_ viewport Smart Blocks found in Model Space.");
                        return;
                    }
                }
                else if (selRes != null && selRes.Status == PromptStatus.OK && selRes.Value != null && selRes.Value.Count > 0)
                {
                    selectedIds = selRes.Value.GetObjectIds().ToList();
                }
                else
                {
                    // Reached on Esc, an empty selection, or any path that set neither a keyword
                    // nor a usable selection.
                    ed.WriteMessage("\n[GR] Layout sync cancelled.");
                    return;
                }

                try
                {
                    // Unlike GenerateLayouts, this call updates only existing sheets. Its counts
                    // are reported as sheets updated rather than created.
                    LayoutChangeSet result =
                        LayoutSynchronizer.SyncExistingLayouts(acDoc, selectedIds);

                    ed.WriteMessage(
                        $"\n[GR] Done. {result.SheetCount} sheet(s) updated, " +
                        $"{result.ViewportCount} viewport(s) synced.");
                    foreach (var warning in result.Warnings)
                    {
                        ed.WriteMessage("\n[GR]   \u2022 " + warning);
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    ed.WriteMessage($"\n[GR] Layout sync failed (AutoCAD): {ex.Message}");
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage($"\n[GR] Layout sync failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Collects the ids of every block reference in model space whose definition name starts
        /// with "GR_VP_", ignoring case. Inserts nested inside other blocks are not examined,
        /// because only model space's direct entities are enumerated.
        /// </summary>
        private static List<ObjectId> GetAllViewportBlocksInModelSpace(Database db)
        {
            var ids = new List<ObjectId>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Model space is opened read-only. The transaction here only reads objects and
                // never changes the drawing.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // Entities that are not block references, such as lines or text, are skipped
                    // by the type pattern.
                    if (tr.GetObject(id, OpenMode.ForRead) is BlockReference br)
                    {
                        // A dynamic block reference whose properties were changed points to an
                        // anonymous definition with a "*U" name, which would fail the prefix test.
                        // DynamicBlockTableRecord gives the named definition the user created.
                        ObjectId defId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                        if (tr.GetObject(defId, OpenMode.ForRead) is BlockTableRecord def
                            && def.Name.StartsWith("GR_VP_", StringComparison.OrdinalIgnoreCase))
                        {
                            // The reference's own id is collected, not the definition's, so each
                            // placed copy is synced separately.
                            ids.Add(br.ObjectId);
                        }
                    }
                }
                // Committing ends the read-only transaction normally. Nothing was opened for
                // write, so the drawing is not changed.
                tr.Commit();
            }
            return ids;
        }

        [CommandMethod("GR_LayoutManager")]
        public void ShowLayoutManager()
        {
            if (!LicenseGuard.EnsureLicensed())
            {
                return;
            }

            AcDocument acDoc = HostServices.App.ActiveDocument;
            if (acDoc == null) return;
            // All the Bulk Layout Manager's work happens in the coordinator. This command only
            // passes the active document and its editor.
            LayoutWindowCoordinator.OpenBulkLayoutManager(acDoc, acDoc.Editor);
        }

        [CommandMethod("GR_EXPORTLAYOUT")]
        public void ShowExportLayout()
        {
            if (!LicenseGuard.EnsureLicensed())
            {
                return;
            }

            AcDocument acDoc = HostServices.App.ActiveDocument;
            if (acDoc == null) return;
            // The export window is opened the same way as the layout manager, through the
            // coordinator with the document and its editor.
            LayoutWindowCoordinator.OpenBatchExporter(acDoc, acDoc.Editor);
        }

        // ==================================================================
        //  GR_RenumberLayouts
        //  Re-sequences page numbers on ALREADY-PLACED viewport Smart Blocks.
        //  No template merge, no layout creation — the recognised blocks are
        //  sorted in a picked direction and each gets the next page number.
        // ==================================================================
        [CommandMethod("GR_RenumberLayouts")]
        public void RenumberLayouts()
        {
            if (!LicenseGuard.EnsureLicensed())
            {
                return;
            }

            AcDocument acDoc = HostServices.App.ActiveDocument;
            if (acDoc == null) return;
            Database db = acDoc.Database;
            Editor ed = acDoc.Editor;

            // ---- Selection ------------------------------------------------
            var selOpts = new PromptSelectionOptions
            {
                MessageForAdding = "\nSelect viewport Smart Blocks to renumber: ",
                AllowDuplicates = false
            };
            var entityFilter = new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, "INSERT")
            });
            // Any block reference can be selected. Recognition of actual viewport Smart Blocks
            // happens later, in CollectViewports.
            PromptSelectionResult selRes = ed.GetSelection(selOpts, entityFilter);
            if (selRes.Status != PromptStatus.OK || selRes.Value == null || selRes.Value.Count == 0)
            {
                ed.WriteMessage("\n[GR] Renumber cancelled.");
                return;
            }
            // The ids keep the selection's order, which the SelectionOrder sort option can use.
            var selectedIds = selRes.Value.GetObjectIds().ToList();

            // ---- Starting page prompt -------------------------------------
            var startOpts = new PromptIntegerOptions("\nEnter starting page number")
            {
                DefaultValue = 1,
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = false,
                LowerLimit = 1
            };
            // Pressing Enter accepts the default of 1. With AllowZero and AllowNegative off and
            // LowerLimit set to 1, only values of 1 or more are accepted.
            PromptIntegerResult startRes = ed.GetInteger(startOpts);
            if (startRes.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\n[GR] Renumber cancelled.");
                return;
            }
            // startPage is the first number written and also the base for the range in the final
            // message.
            int startPage = startRes.Value;

            // ---- Sorting-direction prompt ---------------------------------
            var dirOpts = new PromptKeywordOptions("\nSelect sorting direction")
            {
                AllowNone = false
            };
            // The five keywords are passed straight to SortViewports as the direction string.
            // LeftToRight is the default when the user presses Enter.
            dirOpts.Keywords.Add("LeftToRight");
            dirOpts.Keywords.Add("RightToLeft");
            dirOpts.Keywords.Add("TopToBottom");
            dirOpts.Keywords.Add("BottomToTop");
            dirOpts.Keywords.Add("SelectionOrder");
            dirOpts.Keywords.Default = "LeftToRight";
            PromptResult dirRes = ed.GetKeywords(dirOpts);
            if (dirRes.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\n[GR] Renumber cancelled.");
                return;
            }
            // StringResult holds the chosen keyword as written in the options above. It is passed
            // on unchanged.
            string direction = dirRes.StringResult;

            // ---- Recognise the placed viewport Smart Blocks ---------------
            var recognised = ViewportBlockSorter.CollectViewports(db, selectedIds);

            // The two counts differ when the selection includes inserts that CollectViewports does
            // not recognise as GR_VP_ Smart Blocks.
            ed.WriteMessage(
                $"\n[GR] Scanned {selectedIds.Count} selected object(s), " +
                $"{recognised.Count} GR_VP_ Smart Block(s) recognised.");

            // An empty result ends the command before any page number is assigned. The hint covers
            // copies that lost their role data.
            if (recognised.Count == 0)
            {
                ed.WriteMessage(
                    "\n[GR] Nothing to renumber. If these are copies, open GR_Palette " +
                    "and check they still carry their role assignment.");
                return;
            }

            // ---- Sort and write back --------------------------------------
            var sorted = ViewportBlockSorter.SortViewports(recognised, direction);

            // Page numbers advance once a block's mapping is written. A block skipped before that
            // therefore does not leave a gap: for start 5 with the second of three blocks failing,
            // the pages become 5 and 6; one whose label alone fails keeps its number.
            int next = startPage;
            // renumbered counts only blocks whose mapping was saved. The final range is computed
            // from it.
            int renumbered = 0;
            // Blocks are visited in sorted order, so the first block in the chosen direction
            // receives startPage.
            foreach (var block in sorted)
            {
                try
                {
                    // Read the existing ViewportData, overwrite PageNumber
                    // only, and fall back to a fresh instance when it is
                    // missing or unreadable.
                    ViewportData vd;
                    // The inner try turns any load failure into a fresh ViewportData. An
                    // unreadable mapping is therefore replaced rather than skipping the block.
                    try
                    {
                        vd = LayoutStore.LoadViewportMapping(block.BlockId);
                        if (vd == null)
                        {
                            vd = new ViewportData();
                        }
                    }
                    catch
                    {
                        vd = new ViewportData();
                    }
                    // A fresh or incomplete mapping has no boundary handle, so the block's own
                    // handle is stored. A handle that is already present is kept unchanged.
                    if (string.IsNullOrEmpty(vd.ModelBoundaryHandle))
                    {
                        vd.ModelBoundaryHandle = block.BlockId.Handle.ToString();
                    }
                    // Only PageNumber is overwritten. The other fields of an existing mapping are
                    // saved back as they were loaded.
                    vd.PageNumber = next;

                    LayoutStore.SaveViewportMapping(block.BlockId, vd);
                    next++;
                    renumbered++;
                    // The label is built from the mapping that now holds the new page number,
                    // using the global settings and this drawing's database.
                    ViewportHelpers.SetRoleAttribute(
                        block.BlockId,
                        ViewportHelpers.BuildViewportLabel(
                            vd,
                            GlobalSettingsStore.Instance.Settings,
                            db));
                }
                catch (System.Exception ex)
                {
                    // Per-block failures are reported and the loop continues with the remaining
                    // blocks.
                    ed.WriteMessage($"\n[GR]   \u2022 Skipped a block: {ex.Message}");
                }
            }

            try
            {
                // Regen redraws the drawing so the rewritten labels become visible. Any exception
                // from it is ignored, because the numbers are already saved.
                ed.Regen();
            }
            catch
            {
                // A failed regen is not fatal here.
            }

            // The reported range is computed from the count, for example start 3 with 4 blocks
            // gives "3–6". When every block is skipped, renumbered is 0 and no range is shown.
            ed.WriteMessage(
                $"\n[GR] Renumbered {renumbered} block(s) " +
                $"[{direction}] starting at page {startPage}" +
                (renumbered > 0 ? $" (now {startPage}\u2013{startPage + renumbered - 1})." : "."));
        }

        // ---- GR_RibbonStyle : pick the GR ribbon + panel icon set ------------------
        /// <summary>Switches the GR ribbon + panel icon theme. "Cycle" moves to the next
        /// theme. Persists the choice and rebuilds the ribbon so tabs re-render.</summary>
        [CommandMethod("GR_RibbonStyle")]
        public void CycleRibbonStyle()
        {
            // When the license check fails or no document is open, the theme stays unchanged.
            if (!LicenseGuard.EnsureLicensed()) return;
            AcDocument doc = HostServices.App.ActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            GlobalSettings settings = GlobalSettingsStore.Instance.Settings;
            IconTheme current = settings.IconTheme;

            // AllowNone is true, so pressing Enter returns status None. The code treats that the
            // same as choosing Cycle.
            var opts = new PromptKeywordOptions(
                "\n[GR] Ribbon icon theme (current: " + IconThemeCatalog.GetThemeName(current) + ")")
            { AllowNone = true };
            // One keyword is added per catalog theme name, followed by Cycle, which is also the
            // default.
            foreach (string name in IconThemeCatalog.ThemeNames)
            {
                opts.Keywords.Add(name);
            }
            opts.Keywords.Add("Cycle");
            opts.Keywords.Default = "Cycle";

            PromptResult pr = ed.GetKeywords(opts);
            // Only OK and None go on. Esc and any other status leave the setting as it was.
            if (pr.Status != PromptStatus.OK && pr.Status != PromptStatus.None)
            {
                ed.WriteMessage("\n[GR] Ribbon style unchanged."); return;
            }

            string keyword = pr.Status == PromptStatus.OK ? pr.StringResult : "Cycle";
            IconTheme next;
            // Cycle, or a keyword that TryParseTheme rejects, both move to NextTheme of the
            // current theme. A recognised theme name selects that theme directly.
            if (string.Equals(keyword, "Cycle", StringComparison.OrdinalIgnoreCase) ||
                !IconThemeCatalog.TryParseTheme(keyword, out next))
            {
                next = IconThemeCatalog.NextTheme(current);
            }

            // The new theme is stored and saved before Rebuild is called, so the rebuilt ribbon
            // sees the persisted choice.
            settings.IconTheme = next;
            GlobalSettingsStore.Instance.SaveSettings();
            HostServices.Ribbon.Rebuild();
            ed.WriteMessage("\n[GR] Ribbon icon theme set to " + IconThemeCatalog.GetThemeName(next) + ".");
        }

        // ---- GR_RibbonDiag : dump the live ribbon state to the per-session log ------
        /// <summary>Turns on verbose ribbon logging for this session and writes a
        /// diagnostics snapshot of the ribbon.</summary>
        [CommandMethod("GR_RibbonDiag")]
        public void EnableRibbonDiagnostics()
        {
            if (!LicenseGuard.EnsureLicensed())
            {
                return;
            }

            AcDocument doc = HostServices.App.ActiveDocument;
            if (doc == null) return;
            // Nothing in this class turns verbose logging back off, so it stays on until something
            // else clears it. The message reports where the snapshot was written.
            HostServices.Ribbon.VerboseLogging = true;
            HostServices.Ribbon.DumpDiagnostics();
            doc.Editor.WriteMessage(
                $"\n[GR] Verbose ribbon logging is ON for this session. Snapshot written to {HostServices.Ribbon.DiagnosticsLogPath}");
        }
    }
}
