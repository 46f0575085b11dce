/*
 * Turns the pages of a LayoutAssembly into Model Space geometry. For each page it reads the
 * paper-space viewports of a source layout, taken either from the current drawing or from a
 * template file opened as a side database, and builds one sheet block plus one block per content
 * viewport, placing the sheets left to right. Some hosts flag paper space as unreadable until a
 * layout is activated. On those hosts the source tabs are first activated in a batch, or, for a
 * side database, cloned into the current drawing under temporary names, activated, read and
 * deleted again in a finally block. Viewport mapping records are queued while pages are packed and
 * written only after every page transaction has committed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using BatchLayoutGeneratorPro.Abstractions;
using BatchLayoutGeneratorPro.Models;

namespace App.Licensing
{
    public static partial class LayoutInserter
    {
        /// <summary>
        /// Layer that holds every inserted sheet and viewport block reference and their frame
        /// geometry; EnsureLayer creates it on first use.
        /// </summary>
        private const string VpBoundaryLayerName = "GR_Viewport_Boundaries";
        /// <summary>
        /// Block names are this prefix plus the sanitised page name, made unique by
        /// UniqueBlockTableRecordName; DumpPostInsertInventory lists every block whose name starts
        /// with the shared GR_ part.
        /// </summary>
        private const string SheetBlockPrefix = "GR_Sheet_";
        private const string VpBlockPrefix = "GR_VP_";
        /// <summary>
        /// Attribute tags written into the sheet and viewport block definitions; InsertBlockRef
        /// carries them into the attribute references of each insert.
        /// </summary>
        private const string SheetAttributeTag = "LAYOUT";
        private const string VpAttributeTag = "VPROLE";
        /// <summary>
        /// Horizontal spacing added after each sheet's width when advancing to the next page's
        /// insertion point.
        /// </summary>
        private const double GapBetweenSheets = 50.0;
        /// <summary>
        /// Sheet size used by ApplyDefaultFrame when neither the plot settings nor the entity
        /// extents yield a frame; the origin is then (0,0).
        /// </summary>
        private const double DefaultSheetWidth = 841.0;
        private const double DefaultSheetHeight = 594.0;

        /// <summary>
        /// Public and mutable: gates every Dg log line, the per-viewport dump in
        /// CollectPageViewportFrames and the post-insert inventory, while exception chains through
        /// DgException are written regardless.
        /// </summary>
        public static bool DiagnosticsEnabled = true;

        /// <summary>
        /// Extracts the pages of a saved <see cref="LayoutAssembly"/> into the current
        /// database's Model Space as page frames (sheet block + one block per viewport),
        /// then attaches the viewport mapping XRecords and reports the counts.
        /// </summary>
        public static void InsertAssembly(LayoutAssembly assembly, Point3d startPoint)
        {
            // A null assembly is an error, but a missing active document is a silent no-op.
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            Document doc = HostServices.App.ActiveDocument;
            if (doc == null) return;
            Database targetDb = doc.Database;
            Editor ed = doc.Editor;

            // A blank DWTPath or the literal current-drawing marker means the pages are read from
            // the open drawing itself, so source and target are then the same database.
            bool sourceIsCurrent = IsCurrentDrawingSentinel(assembly);
            Database sourceDb = null;
            bool disposeSourceDb = false;
            TempImportState importPlan = null;
            try
            {
                if (sourceIsCurrent)
                {
                    sourceDb = targetDb;
                }
                else
                {
                    if (!File.Exists(assembly.DWTPath))
                    {
                        ed.WriteMessage("\n[GR] Template file not found: \"" + assembly.DWTPath + "\". Aborting.");
                        return;
                    }
                    // Side database built without default objects and not tied to a document;
                    // disposeSourceDb makes the finally block dispose this one, never the current
                    // drawing's database.
                    sourceDb = new Database(false, true);
                    disposeSourceDb = true;
                    // A read failure here propagates out of the method after the finally block has
                    // run.
                    sourceDb.ReadDwgFile(assembly.DWTPath, FileShare.Read, true, string.Empty);
                }

                Dg(string.Concat(
                    $"=== InsertAssemblyToModel: assembly '{assembly.Name}' " + $"({assembly.PageList.Count} page(s)), source=",
                    sourceIsCurrent ? "current DWG" : "side DB '" + assembly.DWTPath + "'",
                    " ==="));

                // Insertion point for the next sheet's lower-left corner; only X advances, so all
                // sheets share the start Y and Z.
                Point3d currentPos = startPoint;
                // VP-ref ObjectId ↔ ViewportData pairs, attached after every page is built.
                var xrecordQueue = new List<ValueTuple<ObjectId, ViewportData>>();
                int insertedPages = 0;

                // One preparation step runs. The current drawing gets its own tabs activated in
                // place, while a side database may get its layouts cloned in as temp tabs;
                // importPlan stays null when no clone was needed or possible.
                if (sourceIsCurrent)
                {
                    MaterializeSourceLayoutsBatch(sourceDb, assembly.PageList, ed);
                }
                else
                {
                    importPlan = ImportExternalLayouts(sourceDb, targetDb, assembly.PageList, ed);
                }

                foreach (LayoutPage page in assembly.PageList)
                {
                    Database frameSourceDb = sourceDb;
                    string frameSourceLayoutName = null;
                    // When a temp clone exists for this page's source layout, geometry is read
                    // from the current database under the temp name; otherwise the side database
                    // is read directly.
                    if (importPlan != null &&
                        importPlan.TryGetTempLayout(sourceDb, page, out string tempImportName))
                    {
                        frameSourceDb = targetDb;
                        frameSourceLayoutName = tempImportName;
                        Dg($"page '{page.PageName}': reading geometry from temp-imported " +
                           $"layout '{tempImportName}' in the current database");
                    }

                    // The frame is read in its own transaction and returned as a PageFrame of
                    // numbers and ids, so nothing from the source stays open while Model Space is
                    // written.
                    PageFrame frameInfo = CollectPageViewportFrames(frameSourceDb, page, ed, frameSourceLayoutName);

                    // A page whose layout cannot be resolved is skipped without advancing
                    // currentPos or counting it as inserted.
                    if (frameInfo == null) continue;

                    // Returns the frame width for the horizontal step; every viewport block
                    // reference created is appended to xrecordQueue together with its
                    // ViewportData.
                    double step = PackPageIntoModelSpace(
                        targetDb, page, frameInfo, currentPos,
                        xrecordQueue, ed,
                        assembly.AssemblyId.ToString(),
                        assembly.Name);

                    // Only in the current-drawing case do the specs' ViewportIds point at live
                    // viewports of the target drawing; from a side database or a temp clone they
                    // refer to objects elsewhere or about to be deleted.
                    if (sourceIsCurrent)
                    {
                        // Slot identity onto the template's own viewports.
                        StampTemplateSlotIdentity(page, frameInfo, assembly);
                    }

                    // Example: start X 0 and an 841-wide sheet put the next sheet at X 891 (0 +
                    // 841 + 50).
                    currentPos = new Point3d(currentPos.X + step + GapBetweenSheets, currentPos.Y, currentPos.Z);
                    insertedPages++;
                }

                // Mappings are written only now, after every page transaction has committed, so
                // each target block reference already exists; a failed write is reported and the
                // remaining writes still run.
                int xrecordAttached = 0;
                foreach (var queued in xrecordQueue)
                {
                    try
                    {
                        // Only AutoCAD runtime exceptions are caught here; any other exception
                        // leaves the loop and the method, though the finally cleanup still runs.
                        LayoutStore.SaveViewportMapping(queued.Item1, queued.Item2);
                        xrecordAttached++;
                        Dg("XRecord mapping attached OK to VP ref " + ObjectIdHandle(queued.Item1));
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        ed.WriteMessage("\n[GR] Warning: could not attach mapping XRecord (" + ex.Message + ").");
                        DgException("SaveViewportMappingToEntity on VP ref " + ObjectIdHandle(queued.Item1), ex);
                    }
                }

                if (DiagnosticsEnabled)
                {
                    DumpPostInsertInventory(targetDb);
                }

                // The frame count is the queue length, so it counts viewport block references
                // inserted, while the mapping count counts successful writes only.
                ed.WriteMessage($"\n[GR] Assembly \"{assembly.Name}\": {insertedPages} page(s), {xrecordQueue.Count} viewport frame(s) inserted, {xrecordAttached} mapping(s) attached.");
            }
            finally
            {
                // Temp layouts are removed before the side database is disposed, on every exit
                // path including an early return or an exception inside the try block.
                if (importPlan != null) CleanupTempImport(targetDb, importPlan, ed);
                if (disposeSourceDb && sourceDb != null) sourceDb.Dispose();
            }
        }

        /// <summary>
        /// Materialises every distinct source tab a page set needs in one activation
        /// pass under LAYOUTREGENCTL=2, then restores the originally current layout.
        /// </summary>
        private static void MaterializeSourceLayoutsBatch(
            Database db,
            IEnumerable<LayoutPage> pages,
            Editor ed)
        {
            // Any failure is logged and swallowed, so a materialisation problem never stops
            // insertion; the later frame read just finds fewer viewports.
            try
            {
                // On hosts that do not flag paper space as needing activation, this pass does
                // nothing.
                if (!HostServices.App.RequiresLayoutActivationForPaperSpaceRead)
                {
                    return;
                }

                // Distinct layout names, compared case-insensitively, whose paper space currently
                // shows zero viewports; a tab shared by several pages is activated once.
                var toActivate = new List<string>();
                foreach (LayoutPage page in pages)
                {
                    string src = string.Empty;
                    // -1 means the page resolves to no layout and is left for
                    // CollectPageViewportFrames to report; a positive count means the tab is
                    // already readable.
                    int n = CountPaperSpaceViewports(db, page, ref src);
                    if (n < 0) continue;
                    if (n > 0)
                    {
                        Dg($"materialize '{src}': already materialized ({n} viewport(s))");
                        continue;
                    }
                    if (!toActivate.Contains(src, StringComparer.OrdinalIgnoreCase))
                    {
                        toActivate.Add(src);
                    }
                }
                if (toActivate.Count == 0)
                {
                    Dg("batch materialize: nothing to do");
                    return;
                }
                Dg($"batch materialize: activating {toActivate.Count} layout(s): " +
                   string.Join(", ", toActivate));

                LayoutManager mgr = LayoutManager.Current;
                // The current tab and LAYOUTREGENCTL are captured before switching so the finally
                // block can put both back.
                string entryLayout = mgr.CurrentLayout;
                object priorRegenCtl = GetSystemVariableSafe("LAYOUTREGENCTL");
                // If reading the prior value failed, priorRegenCtl is null and the restore in the
                // finally block is skipped.
                SetSystemVariableSafe("LAYOUTREGENCTL", (short)2);
                try
                {
                    foreach (string tab in toActivate)
                    {
                        try
                        {
                            // Switching the current tab is what makes the host build the layout's
                            // viewports; a tab that refuses activation is logged and the other
                            // tabs are still tried.
                            mgr.CurrentLayout = tab;
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception ex)
                        {
                            Dg($"materialize '{tab}': activation threw {ex.GetType().Name}: {ex.Message}");
                        }
                    }
                }
                finally
                {
                    try
                    {
                        // The switch back happens only when the active tab actually changed,
                        // compared case-insensitively.
                        if (!string.Equals(mgr.CurrentLayout, entryLayout, StringComparison.OrdinalIgnoreCase))
                        {
                            mgr.CurrentLayout = entryLayout;
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { /* entry layout unknown/vanished — leave as is */ }
                    if (priorRegenCtl != null)
                    {
                        SetSystemVariableSafe("LAYOUTREGENCTL", priorRegenCtl);
                    }
                }

                // A second pass recounts after activation and reports each activated tab once,
                // warning the user when a tab still has zero viewports.
                var reportedOnce = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (LayoutPage page in pages)
                {
                    string src = string.Empty;
                    int n = CountPaperSpaceViewports(db, page, ref src);
                    if (!toActivate.Contains(src, StringComparer.OrdinalIgnoreCase)) continue;
                    if (!reportedOnce.Add(src)) continue;
                    Dg(n > 0
                        ? $"materialize '{src}': OK via batch activation ({n} viewport(s))"
                        : "materialize '" + src + "': STILL 0 viewports after batch activation");
                    if (n == 0)
                    {
                        ed.WriteMessage("\n[GR] Source layout \"" + src +
                                        "\" could not be materialized — its viewports are not readable on this host. " +
                                        "Open the layout tab once and retry.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                DgException("MaterializeSourceLayoutsBatch", ex);
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the variable cannot be read; callers treat null as
        /// nothing to restore.
        /// </summary>
        private static object GetSystemVariableSafe(string name)
        {
            try
            {
                return Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(name);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Write failures are swallowed, so setting or restoring a system variable never aborts the
        /// caller.
        /// </summary>
        private static void SetSystemVariableSafe(string name, object value)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable(name, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the count of paper-space Viewport entities on the page's source
        /// layout, or -1 when no source layout resolves.
        /// </summary>
        private static int CountPaperSpaceViewports(Database db, LayoutPage page, ref string sourceLayoutName)
        {
            // No exception handling here: a failure propagates to the caller, which in
            // MaterializeSourceLayoutsBatch is its outer catch. sourceLayoutName is assigned only
            // when a layout resolves, so callers pass in an initialised value.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Layout layout = ResolveSourceLayoutForPage(db, tr, page, null);
                if (layout == null) { tr.Commit(); return -1; }
                sourceLayoutName = layout.LayoutName;

                BlockTableRecord pspace = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                int viewports = 0;
                foreach (ObjectId entId in pspace)
                {
                    // Every entity is opened to test its type, and each Viewport counts, including
                    // the overall paper viewport.
                    if (tr.GetObject(entId, OpenMode.ForRead) is Viewport) viewports++;
                }
                tr.Commit();
                return viewports;
            }
        }

        #region TempImportLayouts — side-database → current-database cloning

        /// <summary>
        /// Clones every resolvable source layout of the pages into the current database
        /// under a GR_TMP_ name and activates them so their paper space can be read.
        /// Returns null when the import doesn't apply or nothing was imported.
        /// </summary>
        private static TempImportState ImportExternalLayouts(
            Database sourceDb,
            Database targetDb,
            IEnumerable<LayoutPage> pages,
            Editor ed)
        {
            // Applies only on hosts flagged as needing activation; elsewhere the side database is
            // read directly.
            if (!HostServices.App.RequiresLayoutActivationForPaperSpaceRead) return null;

            TempImportState plan = null;
            try
            {
                // Distinct resolvable layout names across all pages; a page whose layout does not
                // resolve yields an empty name and is left out.
                var sourceLayouts = new List<string>();
                foreach (LayoutPage p in pages)
                {
                    string lname = ResolveSourceLayoutName(sourceDb, p);
                    if (lname.Length > 0 && !sourceLayouts.Contains(lname, StringComparer.OrdinalIgnoreCase))
                    {
                        sourceLayouts.Add(lname);
                    }
                }
                foreach (string lname in sourceLayouts)
                {
                    // The census is taken for every name before any cloning, so the log shows the
                    // side database's state as loaded.
                    DumpExternalLayoutCensus(sourceDb, lname);
                }
                if (sourceLayouts.Count == 0)
                {
                    Dg("temp import: no resolvable source layouts — nothing to import");
                    return null;
                }

                plan = new TempImportState();

                // All writes happen in targetTr, which is committed; the source transaction is
                // used only to read the layout dictionary.
                using (Transaction targetTr = targetDb.TransactionManager.StartTransaction())
                using (Transaction sourceTr = sourceDb.TransactionManager.StartTransaction())
                {
                    DBDictionary srcDict = (DBDictionary)sourceTr.GetObject(sourceDb.LayoutDictionaryId, OpenMode.ForRead);
                    foreach (string name in sourceLayouts)
                    {
                        if (!srcDict.Contains(name)) continue;

                        ObjectId srcLayoutId = srcDict.GetAt(name);
                        var sourceLayoutIds = new ObjectIdCollection(new[] { srcLayoutId });
                        IdMapping mapping = new IdMapping();
                        // Cloning one layout into the target's layout dictionary also brings the
                        // objects it owns and references. DuplicateRecordCloning.Ignore keeps
                        // records that already exist in the target, which the check below allows
                        // for.
                        sourceDb.WblockCloneObjects(sourceLayoutIds, targetDb.LayoutDictionaryId, mapping,
                            DuplicateRecordCloning.Ignore, false);

                        // When the layout itself did not come across, its pages fall back to
                        // reading the side database directly.
                        if (!mapping.Contains(srcLayoutId) || !mapping[srcLayoutId].IsCloned)
                        {
                            Dg("temp import: '" + name + "' not cloned (name collision or clone refused) — this page reads the side DB directly");
                            continue;
                        }

                        // Every object actually cloned, not just the layout, is recorded so that
                        // CleanupTempImport can purge and erase what the import added.
                        foreach (IdPair pair in mapping)
                        {
                            if (pair.IsCloned)
                            {
                                plan.GetClonedIds().Add(pair.Value);
                            }
                        }

                        ObjectId targetLayoutId = mapping[srcLayoutId].Value;
                        Layout tLayout = (Layout)targetTr.GetObject(targetLayoutId, OpenMode.ForWrite);
                        // Unique temp name: the tab strip can never show duplicates.
                        string tempName = "GR_TMP_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                        tLayout.LayoutName = tempName;
                        // Maps the source name to the temp name, so TryGetTempLayout can redirect
                        // every page whose source layout resolves to this name.
                        plan.RegisterTempLayout(name, tempName, targetLayoutId);

                        Dg($"temp import: cloned '{name}' -> temp layout '{tempName}' " +
                           $"({ObjectIdHandle(targetLayoutId)})");
                    }
                    targetTr.Commit();
                }

                // No temp layouts means nothing was cloned, so null tells InsertAssembly to read
                // the side database for every page.
                if (plan.IsEmpty())
                {
                    return null;
                }

                LayoutManager mgr = LayoutManager.Current;
                // Stored on the plan so CleanupTempImport can also switch back to this tab.
                plan.PreviousLayoutName = mgr.CurrentLayout;
                object priorRegenCtl = GetSystemVariableSafe("LAYOUTREGENCTL");
                SetSystemVariableSafe("LAYOUTREGENCTL", (short)2);
                try
                {
                    // Activating each temp tab under LAYOUTREGENCTL 2 makes its paper-space
                    // viewports readable, as MaterializeSourceLayoutsBatch does for the current
                    // drawing's own tabs.
                    foreach (string tempName in plan.GetTempLayoutNames())
                    {
                        try
                        {
                            mgr.CurrentLayout = tempName;
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception ex)
                        {
                            Dg($"temp import: activating '{tempName}' threw {ex.GetType().Name}: {ex.Message}");
                        }
                    }
                }
                finally
                {
                    try
                    {
                        if (!string.Equals(mgr.CurrentLayout, plan.PreviousLayoutName, StringComparison.OrdinalIgnoreCase))
                        {
                            mgr.CurrentLayout = plan.PreviousLayoutName;
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                    }
                    if (priorRegenCtl != null)
                    {
                        SetSystemVariableSafe("LAYOUTREGENCTL", priorRegenCtl);
                    }
                }

                // A count of 0 or -1 means the clone exists but its viewports still cannot be
                // read; the plan is still returned, so the page reads the temp layout and cleanup
                // later deletes it.
                foreach (string tempName in plan.GetTempLayoutNames())
                {
                    int n = CountPaperSpaceViewports(targetDb, tempName);
                    Dg($"temp import: '{tempName}' after activation -> {n} viewport(s)");
                    if (n <= 0)
                    {
                        ed.WriteMessage("\n[GR] A template layout could not be materialized even via temp import — " +
                                        "its viewports are not readable on this host. Open the template file once, " +
                                        "click the layout tab, save it, then retry.");
                    }
                }
                return plan;
            }
            catch (System.Exception ex)
            {
                DgException("TempImportExternalLayouts", ex);
                if (plan != null) CleanupTempImport(targetDb, plan, ed);
                return null;
            }
        }

        /// <summary>
        /// Deletes every temp layout of the plan from the current database, with a direct erase as
        /// fallback, then purges and erases the other cloned objects; called from InsertAssembly's
        /// finally block and from ImportExternalLayouts' catch.
        /// </summary>
        private static void CleanupTempImport(Database db, TempImportState plan, Editor ed)
        {
            // Idempotent: a prior call already cleaned this plan up.
            if (plan.CleanupDone) return;
            // Set before any work, so a cleanup that throws midway is not retried by a second
            // call.
            plan.CleanupDone = true;
            try
            {
                LayoutManager mgr = LayoutManager.Current;
                // The current layout must not be a temp before deleting.
                try
                {
                    // The active tab is moved off any temp layout before deletion, back to the
                    // remembered tab, or to Model when none was recorded.
                    if (plan.GetTempLayoutNames().Contains(mgr.CurrentLayout, StringComparer.OrdinalIgnoreCase))
                    {
                        mgr.CurrentLayout = string.IsNullOrEmpty(plan.PreviousLayoutName)
                            ? "Model" : plan.PreviousLayoutName;
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                }

                foreach (string tempName in plan.GetTempLayoutNames())
                {
                    try
                    {
                        // The normal path goes through the layout manager; if it throws, the
                        // layout and its block record are erased through a transaction instead.
                        mgr.DeleteLayout(tempName);
                        Dg("temp import cleanup: deleted temp layout '" + tempName + "'");
                    }
                    catch (System.Exception ex)
                    {
                        Dg($"temp import cleanup: DeleteLayout('{tempName}') threw {ex.GetType().Name} — erasing objects directly");
                        ObjectId layoutId;
                        if (plan.GetTempLayoutIds().TryGetValue(tempName, out layoutId))
                            EraseLayoutManually(db, layoutId);
                    }
                }

                // Remaining cloned support objects are erased explicitly, best effort. Purge first
                // keeps back those that something still uses, such as a layer or linetype that the
                // new frames are on.
                var unused = new ObjectIdCollection(plan.GetClonedIds().Where(id => !id.IsNull && !id.IsErased).ToArray());
                // The collection passed in is filtered in place; after the call it holds only the
                // ids the loop below erases.
                db.Purge(unused);
                int purged = 0;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId objectId in unused)
                    {
                        try
                        {
                            if (objectId.IsNull || objectId.IsErased)
                                continue;

                            // Opened with openErased false and forceOpenOnLockedLayer true, so
                            // objects on a locked layer are still erased; a per-object failure
                            // skips that object.
                            tr.GetObject(objectId, OpenMode.ForWrite, false, true).Erase();
                            purged++;
                        }
                        catch
                        {
                            // Already collected by the host, or not erasable here.
                        }
                    }
                    tr.Commit();
                }
                Dg($"temp import cleanup: complete ({plan.GetTempLayoutNames().Count} temp " +
                   $"layout(s), {purged} cloned support object(s) purged)");
            }
            catch (System.Exception ex)
            {
                DgException("CleanupTempImport", ex);
            }
        }

        /// <summary>
        /// Transaction-managed erase of a cloned layout and its block record when
        /// DeleteLayout refuses it.
        /// </summary>
        private static void EraseLayoutManually(Database db, ObjectId layoutId)
        {
            // Errors are logged and swallowed; a null or already erased id leaves nothing to do
            // but commit.
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    if (!layoutId.IsNull && !layoutId.IsErased &&
                        tr.GetObject(layoutId, OpenMode.ForWrite) is Layout layoutToErase)
                    {
                        ObjectId layoutBTR = layoutToErase.BlockTableRecordId;
                        // The block record id is read before the layout is erased, then that
                        // record is erased as well when it is still live.
                        layoutToErase.Erase();
                        if (!layoutBTR.IsNull && !layoutBTR.IsErased)
                        {
                            tr.GetObject(layoutBTR, OpenMode.ForWrite).Erase();
                        }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                DgException("EraseLayoutManually", ex);
            }
        }

        /// <summary>
        /// Resolves the page's source layout name in the given database, or an empty
        /// string when no layout resolves.
        /// </summary>
        private static string ResolveSourceLayoutName(Database sourceDb, LayoutPage page)
        {
            // Any failure, like an unresolved layout, yields an empty string, which callers test
            // through Length.
            try
            {
                using (Transaction tr = sourceDb.TransactionManager.StartTransaction())
                {
                    // No override is passed, so resolution uses the page's SourceLayoutName and
                    // PageName, or the first paper layout when both are blank.
                    string resolved = ResolveSourceLayoutForPage(sourceDb, tr, page, null)?.LayoutName;
                    if (resolved == null)
                    {
                        resolved = string.Empty;
                    }
                    tr.Commit();
                    return resolved;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Unlike the page-based overload, this looks up a dictionary entry by name and turns every
        /// failure into -1, so ImportExternalLayouts' n &lt;= 0 test covers a missing layout, a
        /// failed read and an empty layout alike.
        /// </summary>
        private static int CountPaperSpaceViewports(Database db, string sourceLayoutName)
        {
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                    if (!layouts.Contains(sourceLayoutName)) { tr.Commit(); return -1; }
                    Layout layout = (Layout)tr.GetObject(layouts.GetAt(sourceLayoutName), OpenMode.ForRead);
                    BlockTableRecord pspace = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    int viewports = 0;
                    foreach (ObjectId entId in pspace)
                    {
                        if (tr.GetObject(entId, OpenMode.ForRead) is Viewport) viewports++;
                    }
                    tr.Commit();
                    return viewports;
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Logs every paper-space entity of one side-database layout with its runtime class and
        /// managed type, then one verdict line that tells an empty layout, recognised viewports and
        /// entities none of which read as Viewport apart.
        /// </summary>
        private static void DumpExternalLayoutCensus(Database sourceDb, string sourceLayoutName)
        {
            try
            {
                using (Transaction tr = sourceDb.TransactionManager.StartTransaction())
                {
                    DBDictionary layouts = (DBDictionary)tr.GetObject(sourceDb.LayoutDictionaryId, OpenMode.ForRead);
                    if (!layouts.Contains(sourceLayoutName))
                    {
                        tr.Commit();
                        return;
                    }
                    Layout layout = (Layout)tr.GetObject(layouts.GetAt(sourceLayoutName), OpenMode.ForRead);
                    BlockTableRecord pspace = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    int total = 0;
                    int viewports = 0;
                    foreach (ObjectId entId in pspace)
                    {
                        total++;
                        string rxClass = "<unresolved>";
                        string managedType = "<unresolved>";
                        bool isViewport = false;
                        // An entity that cannot be opened is still counted in total but never as a
                        // viewport.
                        try
                        {
                            DBObject obj = tr.GetObject(entId, OpenMode.ForRead);
                            managedType = obj.GetType().Name;
                            // A failed runtime class lookup keeps the placeholder and does not
                            // affect the managed type already read.
                            try { rxClass = obj.GetRXClass()?.Name ?? rxClass; } catch { }
                            isViewport = obj is Viewport;
                        }
                        catch (System.Exception openEx)
                        {
                            managedType = "open threw " + openEx.GetType().Name;
                        }
                        if (isViewport) viewports++;
                        Dg($"[census] '{sourceLayoutName}' {ObjectIdHandle(entId)}: " +
                           $"RXClass={rxClass} managed={managedType} isViewport={isViewport}");
                    }
                    string verdict = total == 0
                        ? "VERDICT: paper-space entities GENUINELY ABSENT in the side DB"
                        : viewports > 0
                            ? $"VERDICT: {viewports} viewport(s) present AND recognised — " +
                              "absence/type-identity is NOT the problem for this layout"
                            : "VERDICT: entities present but NONE recognised as Viewport — " +
                              "type-identity mismatch";
                    Dg($"[census] '{sourceLayoutName}': {total} paper-space entities, " +
                       $"{viewports} managed Viewport(s); {verdict}");
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                DgException("DumpExternalLayoutCensus", ex);
            }
        }
        #endregion

        /// <summary>
        /// Reads the page's source layout: picks the overall paper viewport, determines
        /// the sheet frame and collects one frame spec per content viewport.
        /// </summary>
        private static PageFrame CollectPageViewportFrames(Database db, LayoutPage page, Editor ed, string layoutNameOverride = null)
        {
            // One transaction covers the whole read and is committed both on the early null return
            // and on the normal return.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Ids kept out of the content viewports and out of the extents frame; at most one
                // id, the overall paper viewport, is ever added.
                var overallIds = new HashSet<ObjectId>();
                Layout layout = ResolveSourceLayoutForPage(db, tr, page, layoutNameOverride);
                if (layout == null)
                {
                    ed.WriteMessage("\n[GR] Layout for page \"" + page.PageName + "\" not found in source. Skipping.");
                    tr.Commit();
                    return null;
                }

                BlockTableRecord pspace = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                int scanned = 0;
                var viewports = new List<Viewport>();
                foreach (ObjectId entId in pspace)
                {
                    scanned++;
                    if (tr.GetObject(entId, OpenMode.ForRead) is Viewport vp)
                    {
                        viewports.Add(vp);
                    }
                }

                // The overall paper viewport is taken from Number 1 only when exactly one viewport
                // has it; SafeNumber returns 0 when the property throws, so such a viewport never
                // counts here.
                List<Viewport> numberOne = viewports.Where(vp => SafeNumber(vp) == 1).ToList();
                string rule;
                if (numberOne.Count == 1)
                {
                    overallIds.Add(numberOne[0].ObjectId);
                    rule = "unique Number==1 viewport is the overall";
                }
                else if (viewports.Count > 0)
                {
                    // Otherwise the largest Width*Height is the overall one, and on equal areas
                    // the first in paper-space order wins because OrderByDescending is stable.
                    // Example: areas 120000 (400x300) and 30000 (200x150) make the 400x300
                    // viewport the overall one.
                    Viewport largest = viewports.OrderByDescending(vp => vp.Width * vp.Height).First();
                    overallIds.Add(largest.ObjectId);
                    rule = numberOne.Count == 0
                        ? "no Number==1 (never-activated source) -> largest area is the overall"
                        : $"{numberOne.Count} of {viewports.Count} viewports claim Number==1 " +
                          "(clone-kernel quirk) -> largest area is the overall";
                }
                else
                {
                    // With no viewports overallIds stays empty, and the page still gets a sheet
                    // frame.
                    rule = "layout contains no viewports";
                }

                if (DiagnosticsEnabled)
                {
                    Dg($"layout '{layout.LayoutName}': scanned {scanned} paper-space " +
                       $"entities, {viewports.Count} viewport(s); rule: {rule}");
                    foreach (Viewport vp in viewports)
                    {
                        Dg($"  vp {ObjectIdHandle(vp.ObjectId)}: Number={SafeNumber(vp)} " +
                           $"On={SafeOn(vp)} W={vp.Width:0.###} H={vp.Height:0.###} " +
                           $"C=({vp.CenterPoint.X:0.###},{vp.CenterPoint.Y:0.###}) -> " +
                           (overallIds.Contains(vp.ObjectId)
                               ? "OVERALL paper viewport (excluded)"
                               : "content viewport (frame will be built)"));
                    }
                }

                PageFrame frame = new PageFrame();
                // Frame precedence: plot window or paper size first, then the extents of all
                // non-overall entities, then the default sheet. Both helpers may write into frame
                // before returning false, which ApplyDefaultFrame then overwrites.
                if (!TryGetPlotFrame(layout, frame) && !TryGetEntityExtentsFrame(tr, pspace, overallIds, frame))
                {
                    ApplyDefaultFrame(frame);
                }

                // Content viewports are ordered by Number, then handle, and that order is the
                // index into page.ViewportDataList, so authored data attaches by position, not by
                // id.
                List<Viewport> contentViewports = viewports
                    .Where(vp => !overallIds.Contains(vp.ObjectId))
                    .OrderBy(vp => SafeNumber(vp))
                    .ThenBy(vp => vp.Handle.Value)
                    .ToList();
                // A page with no content viewports is still returned and gets a sheet block, only
                // without viewport frames.
                if (contentViewports.Count == 0)
                {
                    ed.WriteMessage(string.Concat(
                        $"\n[GR] Source layout \"{layout.LayoutName}\": {viewports.Count} viewport(s) ",
                        "found, 0 usable — no viewport frames created for this page (",
                        viewports.Count == 0 ? "the layout contains no viewports at all" : "classification: " + rule,
                        ")."));
                }

                int viewportIndex = 0;
                foreach (Viewport vp in contentViewports)
                {
                    ViewportRole role = ViewportRole.None;
                    string customRoleLabel = string.Empty;
                    bool showHatching = false;
                    bool repeatOnAllPages = false;
                    double customScale = 0.0;
                    int pageNumber = -1;
                    // Viewports beyond the authored list keep the defaults: role None, no hatch,
                    // scale 0 and PageNumber -1.
                    if (page.ViewportDataList != null && viewportIndex < page.ViewportDataList.Count)
                    {
                        ViewportData authored = page.ViewportDataList[viewportIndex];
                        role = authored.Role;
                        customRoleLabel = authored.CustomRoleLabel;
                        showHatching = authored.ShowHatching;
                        repeatOnAllPages = authored.RepeatOnAllPages;
                        customScale = authored.CustomScale;
                        pageNumber = authored.PageNumber;
                    }

                    Point3d center = vp.CenterPoint;
                    // Offsets place the viewport center relative to the sheet frame's lower-left.
                    // Example: frame origin (-5,-5) and center (200,150) give offset (205,155).
                    ViewportFrameSpec spec = new ViewportFrameSpec
                    {
                        OffsetX = center.X - frame.Origin.X,
                        OffsetY = center.Y - frame.Origin.Y,
                        Width = vp.Width,
                        Height = vp.Height,
                        Role = role,
                        CustomRoleLabel = customRoleLabel,
                        ShowHatching = showHatching,
                        RepeatOnAllPages = repeatOnAllPages,
                        CustomScale = customScale,
                        PageNumber = pageNumber,
                        ViewportId = vp.ObjectId
                    };
                    // Clip geometry, if any, is taken relative to the same center, matching the
                    // viewport block whose origin is that center.
                    CaptureClipBoundary(tr, vp, spec);
                    frame.GetViewports().Add(spec);
                    viewportIndex++;
                }

                tr.Commit();
                return frame;
            }
        }

        /// <summary>
        /// Records a non-rectangular clip boundary relative to the viewport center.
        /// </summary>
        private static void CaptureClipBoundary(Transaction tr, Viewport vp, ViewportFrameSpec spec)
        {
            // Only a polyline, circle or ellipse clip is recorded; no clip entity, or any other
            // type, leaves ClipKind None and HasClip false, so the frame falls back to the
            // rectangle.
            ObjectId clipId = vp.NonRectClipEntityId;
            if (clipId.IsNull)
            {
                return;
            }
            if (!(tr.GetObject(clipId, OpenMode.ForRead) is Entity clipEntity))
            {
                return;
            }

            Point3d center = vp.CenterPoint;
            if (clipEntity is Polyline pline)
            {
                var vertices = new List<PolylineVertex>(pline.NumberOfVertices);
                for (int i = 0; i < pline.NumberOfVertices; i++)
                {
                    Point2d pt = pline.GetPoint2dAt(i);
                    // Each vertex is shifted by the viewport center and keeps its bulge, so arc
                    // segments in the clip survive. Example: vertex (210,160) on a viewport
                    // centered at (200,150) becomes (10,10).
                    vertices.Add(new PolylineVertex(new Point2d(pt.X - center.X, pt.Y - center.Y), pline.GetBulgeAt(i)));
                }
                spec.ClipKind = ClipKind.Polyline;
                spec.ClipVertices = vertices;
                spec.ClipClosed = pline.Closed;
                spec.HasClip = true;
            }
            else if (clipEntity is Circle circle)
            {
                spec.ClipKind = ClipKind.Circle;
                spec.ClipCenter = new Point2d(circle.Center.X - center.X, circle.Center.Y - center.Y);
                spec.ClipRadius = circle.Radius;
                spec.HasClip = true;
            }
            else if (clipEntity is Ellipse ellipse)
            {
                spec.ClipKind = ClipKind.Ellipse;
                spec.ClipCenter = new Point2d(ellipse.Center.X - center.X, ellipse.Center.Y - center.Y);
                // The major axis is a direction-and-length vector, so it is copied unshifted; only
                // the center is made relative.
                spec.ClipMajorAxis = ellipse.MajorAxis;
                spec.ClipRadiusRatio = ellipse.RadiusRatio;
                spec.HasClip = true;
            }
        }

        /// <summary>
        /// Sheet frame from the extents of every paper-space entity except the overall viewport.
        /// </summary>
        private static bool TryGetEntityExtentsFrame(Transaction tr, BlockTableRecord pspace, HashSet<ObjectId> excludedIds, PageFrame frame)
        {
            // The first measurable entity seeds the extents, and later ones are merged in with
            // AddExtents.
            Extents3d extents = new Extents3d();
            bool hasExtents = false;
            foreach (ObjectId entId in pspace)
            {
                if (excludedIds.Contains(entId)) continue;
                // Non-entities are skipped, and an entity whose GeometricExtents throws is skipped
                // by the catch without affecting the rest.
                if (!(tr.GetObject(entId, OpenMode.ForRead) is Entity entity)) continue;
                try
                {
                    Extents3d entityExtents = entity.GeometricExtents;
                    if (!hasExtents)
                    {
                        extents = new Extents3d(entityExtents.MinPoint, entityExtents.MaxPoint);
                        hasExtents = true;
                    }
                    else
                    {
                        extents.AddExtents(entityExtents);
                    }
                }
                catch
                {
                }
            }
            if (!hasExtents)
            {
                return false;
            }
            frame.Origin = new Point2d(extents.MinPoint.X, extents.MinPoint.Y);
            frame.Width = extents.MaxPoint.X - extents.MinPoint.X;
            frame.Height = extents.MaxPoint.Y - extents.MinPoint.Y;
            // A degenerate union, such as a single horizontal line, has zero height or width and
            // is rejected, so the default frame applies.
            return frame.Width > 1e-6 && frame.Height > 1e-6;
        }

        /// <summary>
        /// Sheet frame from the layout's plot settings (plot window, or paper size with margins).
        /// </summary>
        private static bool TryGetPlotFrame(Layout layout, PageFrame frame)
        {
            // A window plot uses the window rectangle as it stands, in paper-space units.
            if (layout.PlotType == PlotType.Window)
            {
                Extents2d window = layout.PlotWindowArea;
                frame.Origin = window.MinPoint;
                frame.Width = window.MaxPoint.X - window.MinPoint.X;
                frame.Height = window.MaxPoint.Y - window.MinPoint.Y;
                return frame.Width > 1e-6 && frame.Height > 1e-6;
            }
            // Extents and display plots give no fixed rectangle here, so the entity extents are
            // used instead.
            if (layout.PlotType == PlotType.Extents || layout.PlotType == PlotType.Display)
            {
                return false;
            }

            // Other plot types use the paper size, and a non-positive size is rejected.
            Point2d paperSize = layout.PlotPaperSize;
            if (paperSize.X <= 1e-6 || paperSize.Y <= 1e-6)
            {
                return false;
            }
            double paperWidth = paperSize.X;
            double paperHeight = paperSize.Y;
            // A 90 or 270 degree rotation swaps width and height. Example: 420 x 297 paper rotated
            // 90 degrees gives a 297-wide, 420-high frame.
            if (layout.PlotRotation == PlotRotation.Degrees090 || layout.PlotRotation == PlotRotation.Degrees270)
            {
                double swap = paperWidth;
                paperWidth = paperHeight;
                paperHeight = swap;
            }
            Extents2d margins = layout.PlotPaperMargins;
            Point2d plotOrigin = layout.PlotOrigin;
            // The origin is the negated sum of the lower-left margin and the plot origin. Example:
            // margin minimum (5,5) and plot origin (0,0) put the frame origin at (-5,-5).
            double originX = -margins.MinPoint.X - plotOrigin.X;
            double originY = -margins.MinPoint.Y - plotOrigin.Y;
            frame.Origin = new Point2d(originX, originY);
            frame.Width = paperWidth;
            frame.Height = paperHeight;
            return true;
        }

        private static void ApplyDefaultFrame(PageFrame frame)
        {
            frame.Origin = new Point2d(0.0, 0.0);
            frame.Width = DefaultSheetWidth;
            frame.Height = DefaultSheetHeight;
        }

        /// <summary>
        /// Finds the page's layout by override name, or by source layout name / page name;
        /// falls back to the first paper layout only when the page names no layout.
        /// </summary>
        private static Layout ResolveSourceLayoutForPage(Database db, Transaction tr, LayoutPage page, string nameOverride = null)
        {
            // An override replaces the page's own names entirely, and blank names are dropped, so
            // a page with both names blank has no candidates.
            DBDictionary layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            string[] candidates = (nameOverride != null
                    ? new[] { nameOverride }
                    : new[] { page.SourceLayoutName, page.PageName })
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .ToArray();
            Layout firstLayout = null;
            // Model is skipped, so the fallback is the first paper layout in dictionary order, and
            // the first candidate match in that order is returned.
            foreach (DBDictionaryEntry entry in layouts)
            {
                if (string.Equals(entry.Key, "Model", StringComparison.OrdinalIgnoreCase)) continue;
                Layout layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                if (firstLayout == null)
                {
                    firstLayout = layout;
                }
                if (candidates.Any(n => string.Equals(n, layout.LayoutName, StringComparison.OrdinalIgnoreCase)))
                {
                    return layout;
                }
            }
            // When the page names a layout that does not exist, null is returned instead of a
            // fallback, so the page is skipped.
            if (candidates.Length != 0)
            {
                return null;
            }
            return firstLayout;
        }

        /// <summary>
        /// Packs one page into Model Space (sheet block + one block per viewport frame)
        /// and queues the ViewportData for each inserted viewport block reference.
        /// </summary>
        private static double PackPageIntoModelSpace(
            Database db,
            LayoutPage page,
            PageFrame frame,
            Point3d tablePos,
            List<ValueTuple<ObjectId, ViewportData>> xrecordQueue,
            Editor ed,
            string assemblyGuid,
            string assemblyName)
        {
            // Block definitions and references for one page are built in one transaction, so a
            // failure before Commit leaves none of that page's objects.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ObjectId boundaryLayerId = EnsureLayer(db, tr, VpBoundaryLayerName);
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                GlobalSettings s = GlobalSettingsStore.Instance.Settings;
                ObjectId attrStyleId = EnsureAttributeTextStyle(db, tr, s);
                // Example: with TextHeight 0 and a 594-high frame, 594 * 0.012 = 7.128 is clamped
                // to 5; a 300-high frame gives 3.6, and any frame under 250 high gives 3.
                double attrH = s.TextHeight > 0 ? s.TextHeight
                    : Math.Min(5.0, Math.Max(3.0, frame.Height * 0.012));

                // Example: page 'A/1' gives GR_Sheet_A_1, or GR_Sheet_A_1_1 if that block name is
                // already taken.
                string layoutBlockName = UniqueBlockTableRecordName(bt, SheetBlockPrefix + SanitizeBlockName(page.PageName));
                ObjectId layoutBtrId = BuildLayoutBlock(
                    tr, bt, db, boundaryLayerId, layoutBlockName, frame, page.PageName, attrH, s, attrStyleId);

                var vpBlocks = new List<ValueTuple<ObjectId, ViewportFrameSpec>>();
                // Viewport blocks are numbered from 1 in the order CollectPageViewportFrames
                // produced, e.g. GR_VP_Plan_1, GR_VP_Plan_2.
                for (int viewportIndex = 0; viewportIndex < frame.GetViewports().Count; viewportIndex++)
                {
                    ViewportFrameSpec vpInfo = frame.GetViewports()[viewportIndex];
                    string vpBlockName = UniqueBlockTableRecordName(
                        bt, VpBlockPrefix + SanitizeBlockName(page.PageName) + "_" + (viewportIndex + 1).ToString());
                    ObjectId vpBtrId = BuildViewportBlock(
                        tr, bt, db, boundaryLayerId, vpBlockName, vpInfo, page.PageName, attrH, s, attrStyleId, assemblyName);
                    Dg($"page '{page.PageName}': created VP block definition '{vpBlockName}'");
                    vpBlocks.Add(new ValueTuple<ObjectId, ViewportFrameSpec>(vpBtrId, vpInfo));
                }

                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

                // The sheet block's origin is the frame's lower-left corner, so tablePos is where
                // the sheet's lower-left lands.
                InsertBlockRef(tr, ms, layoutBtrId, tablePos, boundaryLayerId);

                foreach (var vpBlock in vpBlocks)
                {
                    ObjectId vpBtrId = vpBlock.Item1;
                    ViewportFrameSpec vpInfo = vpBlock.Item2;
                    // Viewport block origins are their centers, so adding the offset from the
                    // frame origin puts each frame where it sits on the sheet. Example: tablePos
                    // (1000,0) with offset (205,155) inserts at (1205,155).
                    Point3d vpInsert = new Point3d(
                        tablePos.X + vpInfo.OffsetX,
                        tablePos.Y + vpInfo.OffsetY,
                        tablePos.Z);

                    ObjectId vpBrId = InsertBlockRef(tr, ms, vpBtrId, vpInsert, boundaryLayerId);
                    Dg($"page '{page.PageName}': inserted VP block reference {ObjectIdHandle(vpBrId)} at ({vpInsert.X:0.###},{vpInsert.Y:0.###})");

                    // The custom label is kept only for the Custom role and blanked otherwise.
                    var vpData = new ViewportData
                    {
                        Role = vpInfo.Role,
                        CustomRoleLabel = vpInfo.Role == ViewportRole.Custom ? vpInfo.CustomRoleLabel : string.Empty,
                        AssemblyViewportTag = page.PageName ?? string.Empty,
                        AssemblyId = assemblyGuid,
                        AssemblyName = assemblyName ?? string.Empty,
                        PageName = page.PageName ?? string.Empty,
                        Notes = "Auto-generated viewport frame for layout \"" + page.PageName + "\".",
                        PageNumber = vpInfo.PageNumber,
                        CustomScale = vpInfo.CustomScale,
                        ShowHatching = vpInfo.ShowHatching,
                        RepeatOnAllPages = vpInfo.RepeatOnAllPages
                    };
                    xrecordQueue.Add(new ValueTuple<ObjectId, ViewportData>(vpBrId, vpData));
                }

                tr.Commit();
                // Only the width drives the horizontal layout; the height has no effect on
                // spacing.
                return frame.Width;
            }
        }

        /// <summary>
        /// Slot identity onto the template's own viewports (current-drawing source only):
        /// every viewport with an assigned role gets its mapping stamped.
        /// </summary>
        private static void StampTemplateSlotIdentity(
            LayoutPage page, PageFrame frameInfo, LayoutAssembly assembly)
        {
            // Writes a mapping straight onto each current-drawing viewport that has a role, with
            // PageNumber fixed at -1; a failure on one viewport is logged and the rest are still
            // stamped.
            foreach (ViewportFrameSpec spec in frameInfo.GetViewports())
            {
                if (spec.Role == ViewportRole.None || spec.ViewportId.IsNull || spec.ViewportId.IsErased) continue;
                try
                {
                    var stamped = new ViewportData
                    {
                        Role = spec.Role,
                        CustomRoleLabel = spec.Role == ViewportRole.Custom ? spec.CustomRoleLabel : string.Empty,
                        AssemblyViewportTag = page.PageName ?? string.Empty,
                        AssemblyId = assembly.AssemblyId.ToString(),
                        AssemblyName = assembly.Name ?? string.Empty,
                        PageName = page.PageName ?? string.Empty,
                        PageNumber = -1,
                        Notes = "Template slot identity (stamped at assembly insert)."
                    };
                    LayoutStore.SaveViewportMapping(spec.ViewportId, stamped);
                    Dg($"slot identity stamped on template vp {ObjectIdHandle(spec.ViewportId)}: " +
                       $"role={spec.Role} layout='{page.PageName}'");
                }
                catch (System.Exception ex)
                {
                    DgException("StampTemplateSlotIdentity on vp " + ObjectIdHandle(spec.ViewportId), ex);
                }
            }
        }

        #region Block-builder helpers

        /// <summary>
        /// Defines a non-explodable sheet block whose frame rectangle runs from (0,0) to
        /// (Width,Height), styled by the master settings, plus one LAYOUT attribute reading
        /// "Layout: " and the page name inset from the top-left corner.
        /// </summary>
        private static ObjectId BuildLayoutBlock(
            Transaction tr,
            BlockTable bt,
            Database db,
            ObjectId layerId,
            string blockName,
            PageFrame frame,
            string pageName,
            double textHeight,
            GlobalSettings s,
            ObjectId textStyleId)
        {
            BlockTableRecord btr = new BlockTableRecord
            {
                Name = blockName,
                Origin = Point3d.Origin,
                Explodable = false
            };
            ObjectId btrId = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);

            Polyline frameRect = CreateRectangle(0.0, 0.0, frame.Width, frame.Height, layerId);
            frameRect.ColorIndex = s.MasterColor;
            ApplyLineWeight(frameRect, s.MasterLineWeight);
            ApplyLineType(frameRect, db, tr, s.MasterLineType);
            btr.AppendEntity(frameRect);
            tr.AddNewlyCreatedDBObject(frameRect, true);

            // Top-left of the sheet, from which the label is inset down and to the right.
            Point3d corner = new Point3d(0.0, frame.Height, 0.0);
            AttributeDefinition attDef = new AttributeDefinition(
                LabelPosition(corner, textHeight), "Layout: " + pageName, SheetAttributeTag, "Layout name", textStyleId)
            {
                Height = textHeight,
                ColorIndex = s.TextColor,
                LayerId = layerId
            };
            PlaceAttributeTopLeft(attDef, corner, textHeight);
            btr.AppendEntity(attDef);
            tr.AddNewlyCreatedDBObject(attDef, true);
            return btrId;
        }

        /// <summary>
        /// Defines a non-explodable viewport block centered on its origin: the frame shape, an
        /// optional hatch built against it, and one VPROLE attribute whose text
        /// ViewportHelpers.BuildViewportLabel builds from the spec and settings.
        /// </summary>
        private static ObjectId BuildViewportBlock(
            Transaction tr,
            BlockTable bt,
            Database db,
            ObjectId layerId,
            string blockName,
            ViewportFrameSpec spec,
            string pageName,
            double textHeight,
            GlobalSettings s,
            ObjectId textStyleId,
            string assemblyName)
        {
            BlockTableRecord btr = new BlockTableRecord
            {
                Name = blockName,
                Origin = Point3d.Origin,
                Explodable = false
            };
            ObjectId btrId = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);

            Entity frameEntity = CreateViewportFrameEntity(spec, layerId);
            frameEntity.ColorIndex = s.VpColor;
            ApplyLineWeight(frameEntity, s.VpLineWeight);
            ApplyLineType(frameEntity, db, tr, s.VpLineType);
            btr.AppendEntity(frameEntity);
            // The frame is appended before hatching because the hatch is given the frame's
            // ObjectId, which exists only once the entity is in the block.
            tr.AddNewlyCreatedDBObject(frameEntity, true);

            if (spec.ShowHatching)
            {
                ViewportHelpers.CreateViewportHatch(tr, btr, frameEntity.ObjectId, layerId, s);
            }

            double halfW = spec.Width * 0.5;
            double halfH = spec.Height * 0.5;
            // Top-left corner of the viewport rectangle, used for the label even when the frame is
            // a clip shape.
            Point3d corner = new Point3d(-halfW, halfH, 0.0);
            string label = ViewportHelpers.BuildViewportLabel(new ViewportData
            {
                Role = spec.Role,
                CustomRoleLabel = spec.CustomRoleLabel,
                PageNumber = spec.PageNumber,
                CustomScale = spec.CustomScale,
                RepeatOnAllPages = spec.RepeatOnAllPages,
                ShowHatching = spec.ShowHatching,
                AssemblyName = assemblyName ?? string.Empty,
                PageName = pageName ?? string.Empty
            }, s, db);

            AttributeDefinition attDef = new AttributeDefinition(
                LabelPosition(corner, textHeight), label, VpAttributeTag, "Viewport role", textStyleId)
            {
                Height = textHeight,
                ColorIndex = s.TextColor,
                LayerId = layerId
            };
            PlaceAttributeTopLeft(attDef, corner, textHeight);
            btr.AppendEntity(attDef);
            tr.AddNewlyCreatedDBObject(attDef, true);
            return btrId;
        }

        /// <summary>
        /// Frame entity centered on the block origin: the captured clip shape when
        /// available, otherwise the viewport rectangle.
        /// </summary>
        private static Entity CreateViewportFrameEntity(ViewportFrameSpec spec, ObjectId layerId)
        {
            // A polyline clip with fewer than two vertices or no vertex list, or ClipKind None,
            // leaves frameEntity null, and the rectangle is used.
            Entity frameEntity = null;
            switch (spec.ClipKind)
            {
                case ClipKind.Polyline:
                    if (spec.ClipVertices != null && spec.ClipVertices.Count >= 2)
                    {
                        Polyline pline = new Polyline();
                        for (int i = 0; i < spec.ClipVertices.Count; i++)
                        {
                            PolylineVertex vertex = spec.ClipVertices[i];
                            pline.AddVertexAt(i, vertex.GetPoint(), vertex.GetBulge(), 0.0, 0.0);
                        }
                        pline.Closed = spec.ClipClosed;
                        frameEntity = pline;
                    }
                    break;
                case ClipKind.Circle:
                    frameEntity = new Circle(
                        new Point3d(spec.ClipCenter.X, spec.ClipCenter.Y, 0.0), Vector3d.ZAxis, spec.ClipRadius);
                    break;
                case ClipKind.Ellipse:
                    // A full ellipse: start and end parameters are 0 and 2π.
                    frameEntity = new Ellipse(
                        new Point3d(spec.ClipCenter.X, spec.ClipCenter.Y, 0.0), Vector3d.ZAxis,
                        spec.ClipMajorAxis, spec.ClipRadiusRatio, 0.0, 2.0 * Math.PI);
                    break;
            }
            if (frameEntity == null)
            {
                double halfW = spec.Width * 0.5;
                double halfH = spec.Height * 0.5;
                frameEntity = CreateRectangle(-halfW, -halfH, spec.Width, spec.Height, layerId);
            }
            frameEntity.LayerId = layerId;
            frameEntity.ColorIndex = 4;
            return frameEntity;
        }

        /// <summary>
        /// Adds a reference to owner on the given layer and gives it one attribute reference per
        /// non-constant attribute definition, so each insert shows its own editable label; returns
        /// the new reference's id.
        /// </summary>
        private static ObjectId InsertBlockRef(
            Transaction tr,
            BlockTableRecord owner,
            ObjectId blockId,
            Point3d position,
            ObjectId layerId)
        {
            BlockReference blockRef = new BlockReference(position, blockId)
            {
                LayerId = layerId
            };
            owner.AppendEntity(blockRef);
            tr.AddNewlyCreatedDBObject(blockRef, true);

            BlockTableRecord blockDef = (BlockTableRecord)tr.GetObject(blockId, OpenMode.ForRead);
            foreach (ObjectId entId in blockDef)
            {
                if (!(tr.GetObject(entId, OpenMode.ForRead) is AttributeDefinition attDef) || attDef.Constant) continue;

                AttributeReference attRef = new AttributeReference();
                attRef.SetAttributeFromBlock(attDef, blockRef.BlockTransform);
                // The definition's default text is copied explicitly as this instance's value.
                attRef.TextString = attDef.TextString;
                // Text that is not base-left is placed by its alignment point, which must be moved
                // by the block transform and then resolved by AdjustAlignment; the top-left labels
                // built here take this branch.
                if (attDef.Justify != AttachmentPoint.BaseLeft)
                {
                    attRef.Justify = attDef.Justify;
                    attRef.AlignmentPoint = attDef.AlignmentPoint.TransformBy(blockRef.BlockTransform);
                    attRef.AdjustAlignment(owner.Database);
                }
                blockRef.AttributeCollection.AppendAttribute(attRef);
                tr.AddNewlyCreatedDBObject(attRef, true);
            }
            return blockRef.ObjectId;
        }

        private static ObjectId EnsureLayer(Database db, Transaction tr, string layerName)
        {
            // An existing layer is returned as is, keeping any later changes to it; only a new
            // layer is created non-plottable with color index 8.
            LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layers.Has(layerName))
            {
                return layers[layerName];
            }
            // The table was opened for read and is upgraded only when a record must be added.
            layers.UpgradeOpen();
            LayerTableRecord layer = new LayerTableRecord
            {
                Name = layerName,
                IsPlottable = false,
                Color = Color.FromColorIndex(ColorMethod.ByAci, 8)
            };
            ObjectId layerId = layers.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
            return layerId;
        }

        /// <summary>
        /// Insets from a corner by 0.8 text heights to the right and down. Example: corner (0,594)
        /// with height 5 gives (4,590).
        /// </summary>
        private static Point3d LabelPosition(Point3d corner, double textHeight)
        {
            double inset = textHeight * 0.8;
            return new Point3d(corner.X + inset, corner.Y - inset, corner.Z);
        }

        /// <summary>
        /// Top-left justification anchors the text at its alignment point, so both points get the
        /// inset position and the text runs down and right from it.
        /// </summary>
        private static void PlaceAttributeTopLeft(AttributeDefinition attDef, Point3d corner, double textHeight)
        {
            Point3d position = LabelPosition(corner, textHeight);
            attDef.Justify = AttachmentPoint.TopLeft;
            attDef.Position = position;
            attDef.AlignmentPoint = position;
        }

        /// <summary>
        /// Closed four-vertex polyline with its lower-left at (x,y); passing (-w/2,-h/2) centers it
        /// on the origin, as viewport frames need.
        /// </summary>
        private static Polyline CreateRectangle(double x, double y, double width, double height, ObjectId layerId)
        {
            Polyline rect = new Polyline();
            rect.AddVertexAt(0, new Point2d(x, y), 0.0, 0.0, 0.0);
            rect.AddVertexAt(1, new Point2d(x + width, y), 0.0, 0.0, 0.0);
            rect.AddVertexAt(2, new Point2d(x + width, y + height), 0.0, 0.0, 0.0);
            rect.AddVertexAt(3, new Point2d(x, y + height), 0.0, 0.0, 0.0);
            rect.Closed = true;
            rect.LayerId = layerId;
            return rect;
        }

        /// <summary>
        /// The integer is cast straight to LineWeight; a value the entity rejects leaves its
        /// existing line weight.
        /// </summary>
        private static void ApplyLineWeight(Entity entity, int lineWeight)
        {
            try
            {
                entity.LineWeight = (LineWeight)lineWeight;
            }
            catch
            {
            }
        }

        private static void ApplyLineType(Entity entity, Database db, Transaction tr, string lineType)
            => ViewportHelpers.SetLinetypeSafe(entity, db, tr, lineType, 0.0);

        /// <summary>
        /// A found style is opened for write and its font overwritten, so each run applies the
        /// current settings to all text already using GR_LabelStyle.
        /// </summary>
        private static ObjectId EnsureAttributeTextStyle(Database db, Transaction tr, GlobalSettings s)
        {
            TextStyleTable styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            TextStyleTableRecord style;
            ObjectId styleId;
            if (styles.Has("GR_LabelStyle"))
            {
                styleId = styles["GR_LabelStyle"];
                style = (TextStyleTableRecord)tr.GetObject(styleId, OpenMode.ForWrite);
            }
            else
            {
                styles.UpgradeOpen();
                style = new TextStyleTableRecord { Name = "GR_LabelStyle" };
                styleId = styles.Add(style);
                tr.AddNewlyCreatedDBObject(style, true);
            }
            // A blank font setting falls back to Arial.
            string fontName = string.IsNullOrWhiteSpace(s.FontName) ? "Arial" : s.FontName;
            style.Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(fontName, s.IsBold, s.IsItalic, 0, 0);
            // A zero style height leaves each attribute's own Height in effect.
            style.TextSize = 0.0;
            return styleId;
        }

        /// <summary>
        /// Tries the base name, then _1, _2 and so on until the block table has no such record, so
        /// an existing definition is never reused.
        /// </summary>
        private static string UniqueBlockTableRecordName(BlockTable bt, string baseName)
        {
            string name = baseName;
            int suffix = 1;
            while (bt.Has(name))
            {
                name = baseName + "_" + suffix.ToString();
                suffix++;
            }
            return name;
        }

        /// <summary>
        /// Replaces each listed character with an underscore and maps a blank name to "Sheet".
        /// Example: "A/B:1" becomes "A_B_1".
        /// </summary>
        private static string SanitizeBlockName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Sheet";
            }
            char[] invalid = { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' };
            char[] chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        #endregion

        /// <summary>
        /// True for a null or whitespace-only path, or for the marker text compared trimmed and
        /// case-insensitively.
        /// </summary>
        private static bool IsCurrentDrawingSentinel(LayoutAssembly assembly)
        {
            string path = assembly.DWTPath;
            return string.IsNullOrWhiteSpace(path) ||
                   string.Equals(path.Trim(), "(Current DWG)", StringComparison.OrdinalIgnoreCase);
        }

        #region Diagnostics

        /// <summary>
        /// Every diagnostic line goes through here; when diagnostics are off, the caller still
        /// builds the message but nothing is written.
        /// </summary>
        private static void Dg(string message)
        {
            if (!DiagnosticsEnabled)
            {
                return;
            }
            WriteDiagnostics(message);
        }

        /// <summary>
        /// Appends one timestamped "[ins-diag]" line to the ribbon's diagnostics log path; any I/O
        /// failure is swallowed, so logging never interrupts insertion.
        /// </summary>
        private static void WriteDiagnostics(string message)
        {
            try
            {
                File.AppendAllText(
                    HostServices.Ribbon.DiagnosticsLogPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [ins-diag] {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the exception and each inner exception with its depth, plus the fusion log of
        /// file-load failures, as one log block.
        /// </summary>
        private static void DgException(string context, System.Exception ex)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine($"[EXCEPTION-CHAIN] {context}");
                int depth = 0;
                System.Exception current = ex;
                while (current != null)
                {
                    sb.AppendLine($"  [{depth}] {current.GetType().FullName}: {current.Message}");
                    string fusionLog = (current as FileLoadException)?.FusionLog
                                       ?? (current as FileNotFoundException)?.FusionLog;
                    if (!string.IsNullOrEmpty(fusionLog))
                    {
                        sb.AppendLine("      FusionLog: " + fusionLog.Replace('\n', ' ').TrimEnd());
                    }
                    current = current.InnerException;
                    depth++;
                }
                WriteDiagnostics(sb.ToString().TrimEnd());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns 0 on failure, which keeps the viewport out of the Number 1 rule and sorts it
        /// first among content viewports.
        /// </summary>
        private static int SafeNumber(Viewport vp)
        {
            try
            {
                return vp.Number;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Log-only text for the viewport's On state, with a placeholder when reading it throws.
        /// </summary>
        private static string SafeOn(Viewport vp)
        {
            try
            {
                return vp.On.ToString();
            }
            catch
            {
                return "<threw>";
            }
        }

        /// <summary>
        /// Handle text for log lines, with placeholders for null or unreadable ids.
        /// </summary>
        private static string ObjectIdHandle(ObjectId id)
        {
            try
            {
                return id.IsNull ? "<null>" : id.Handle.ToString();
            }
            catch
            {
                return "<?>";
            }
        }

        /// <summary>
        /// Logs every GR_ block definition and every Model Space block reference, noting whether
        /// its extension dictionary exists and whether LayoutStore can load a mapping from it;
        /// references from earlier runs are included.
        /// </summary>
        private static void DumpPostInsertInventory(Database db)
        {
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    var definitions = new List<string>();
                    foreach (ObjectId btrId in bt)
                    {
                        if (tr.GetObject(btrId, OpenMode.ForRead) is BlockTableRecord btr &&
                            btr.Name.StartsWith("GR_", StringComparison.OrdinalIgnoreCase))
                        {
                            definitions.Add(btr.Name);
                        }
                    }
                    Dg($"[inventory] BlockTable GR_* definitions ({definitions.Count}): " + string.Join(", ", definitions));

                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    int references = 0;
                    foreach (ObjectId entId in ms)
                    {
                        if (!(tr.GetObject(entId, OpenMode.ForRead) is BlockReference blockRef)) continue;
                        references++;
                        string blockName = "<unreadable>";
                        try
                        {
                            blockName = (tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord)?.Name ?? blockName;
                        }
                        catch
                        {
                        }
                        string extDict = blockRef.ExtensionDictionary.IsNull ? "absent" : "present";
                        string xrecord = "absent";
                        if (!blockRef.ExtensionDictionary.IsNull)
                        {
                            try
                            {
                                xrecord = LayoutStore.LoadViewportMapping(blockRef.ObjectId) != null ? "parsed OK" : "missing/unparsed";
                            }
                            catch (System.Exception probeEx)
                            {
                                xrecord = "probe threw " + probeEx.GetType().Name;
                            }
                        }
                        Dg($"[inventory] MS ref {ObjectIdHandle(entId)}: '{blockName}' " +
                           $"extDict={extDict} xrecord={xrecord}");
                    }
                    Dg($"[inventory] Model Space block references total: {references}");
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                DgException("DumpPostInsertInventory", ex);
            }
        }

        #endregion

        /// <summary>
        /// Bookkeeping for one temp import, shared by ImportExternalLayouts, InsertAssembly and
        /// CleanupTempImport. It records which source layout maps to which temp tab, the tabs' ids
        /// for manual erase, every cloned object, the tab to return to and whether cleanup already
        /// ran.
        /// </summary>
        private sealed class TempImportState
        {
            /// <summary>
            /// Case-insensitive, so a page naming the source layout in another case still finds its
            /// temp tab.
            /// </summary>
            private readonly Dictionary<string, string> tempNameBySource =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Names in registration order; this list sets activation and deletion order and
            /// decides IsEmpty.
            /// </summary>
            private readonly List<string> tempLayoutNames = new List<string>();
            private readonly Dictionary<string, ObjectId> tempLayoutIds =
                new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Ids cloned for every layout, including the layouts themselves, used for the final
            /// purge and erase.
            /// </summary>
            private readonly List<ObjectId> clonedIds = new List<ObjectId>();

            /// <summary>
            /// Filled in only after cloning succeeds; when empty, cleanup falls back to the Model
            /// tab.
            /// </summary>
            public string PreviousLayoutName = string.Empty;
            public bool CleanupDone;

            public List<string> GetTempLayoutNames()
            {
                return tempLayoutNames;
            }

            public Dictionary<string, ObjectId> GetTempLayoutIds()
            {
                return tempLayoutIds;
            }

            public List<ObjectId> GetClonedIds()
            {
                return clonedIds;
            }

            public bool IsEmpty()
            {
                return GetTempLayoutNames().Count == 0;
            }

            public void RegisterTempLayout(string sourceLayoutName, string tempName, ObjectId layoutId)
            {
                tempNameBySource[sourceLayoutName] = tempName;
                GetTempLayoutNames().Add(tempName);
                GetTempLayoutIds()[tempName] = layoutId;
            }

            /// <summary>
            /// Re-resolves the page's layout in the side database on every call, opening a
            /// transaction, then looks up the temp name; an unresolved page returns false with
            /// tempName empty.
            /// </summary>
            public bool TryGetTempLayout(Database sourceDb, LayoutPage page, out string tempName)
            {
                tempName = string.Empty;
                string sourceLayoutName = ResolveSourceLayoutName(sourceDb, page);
                return sourceLayoutName.Length > 0 && tempNameBySource.TryGetValue(sourceLayoutName, out tempName);
            }
        }

        /// <summary>
        /// Sheet rectangle in source paper-space units plus the content viewports found on it.
        /// </summary>
        private sealed class PageFrame
        {
            /// <summary>
            /// Lower-left of the sheet in paper space; viewport offsets are measured from this
            /// point.
            /// </summary>
            public Point2d Origin;
            public double Width;
            public double Height;
            private readonly List<ViewportFrameSpec> viewports = new List<ViewportFrameSpec>();

            public List<ViewportFrameSpec> GetViewports()
            {
                return viewports;
            }
        }

        /// <summary>
        /// Everything needed to rebuild one viewport frame in Model Space, read once so the source
        /// transaction can close.
        /// </summary>
        private sealed class ViewportFrameSpec
        {
            /// <summary>
            /// Viewport center minus frame origin.
            /// </summary>
            public double OffsetX;
            public double OffsetY;
            public double Width;
            public double Height;
            public ViewportRole Role;
            public string CustomRoleLabel = string.Empty;
            public bool ShowHatching;
            public bool RepeatOnAllPages;
            public double CustomScale;
            /// <summary>
            /// -1 when no authored ViewportData covered this viewport.
            /// </summary>
            public int PageNumber = -1;
            /// <summary>
            /// Source viewport id, used only to stamp slot identity when the source is the current
            /// drawing.
            /// </summary>
            public ObjectId ViewportId = ObjectId.Null;
            /// <summary>
            /// None by default, which selects the rectangular frame.
            /// </summary>
            public ClipKind ClipKind;
            public bool HasClip;
            /// <summary>
            /// Polyline clip vertices, relative to the viewport center.
            /// </summary>
            public List<PolylineVertex> ClipVertices;
            public bool ClipClosed;
            /// <summary>
            /// Circle or ellipse center, relative to the viewport center.
            /// </summary>
            public Point2d ClipCenter;
            public double ClipRadius;
            public Vector3d ClipMajorAxis;
            public double ClipRadiusRatio;
        }

        /// <summary>
        /// One clip vertex: a position relative to the viewport center and the bulge of the segment
        /// that starts there.
        /// </summary>
        private readonly struct PolylineVertex
        {
            private readonly Point2d point;
            private readonly double bulge;

            public PolylineVertex(Point2d point, double bulge)
            {
                this.point = point;
                this.bulge = bulge;
            }

            public Point2d GetPoint()
            {
                return point;
            }

            public double GetBulge()
            {
                return bulge;
            }
        }

        /// <summary>
        /// Shape of a captured non-rectangular clip; None means the viewport rectangle is used.
        /// </summary>
        private enum ClipKind
        {
            None = 0,
            Polyline = 1,
            Circle = 2,
            Ellipse = 3
        }
    }
}
