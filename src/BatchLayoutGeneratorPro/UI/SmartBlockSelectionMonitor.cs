/*
 * Feeds the boundary palette's view model with entities picked in the active drawing. Enable
 * subscribes to document activation and destruction, and hooks ImpliedSelectionChanged on the
 * active document and on each document activated later. On each selection change, or an explicit
 * RefreshFromCurrentSelection, the pickfirst set is read and filtered in a transaction to curves
 * and to block references whose block name starts with a fixed prefix. The kept ids and the first
 * kept entity's handle are passed to the view model. Nothing happens while the palette has no view
 * model, and an empty or failed selection clears the entities.
 */
using System;
using BatchLayoutGeneratorPro.ViewModels;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BatchLayoutGeneratorPro.UI
{
    public static class SmartBlockSelectionMonitor
    {
        private const string SmartViewportPrefix = "GR_VP_";

        /// <summary>
        /// Guards Enable and Disable so repeated calls neither subscribe the collection events
        /// twice nor unhook twice.
        /// </summary>
        private static bool _enabled;

        public static void Enable()
        {
            if (_enabled)
            {
                return;
            }

            DocumentCollection dm = Application.DocumentManager;
            dm.DocumentActivated += OnDocumentActivated;
            dm.DocumentToBeDestroyed += OnDocumentToBeDestroyed;

            Document activeDoc = dm.MdiActiveDocument;

            if (activeDoc != null)
            {
                HookDocument(activeDoc);
            }

            _enabled = true;
        }

        public static void Disable()
        {
            if (!_enabled)
            {
                return;
            }

            DocumentCollection dm = Application.DocumentManager;
            dm.DocumentActivated -= OnDocumentActivated;
            dm.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;

            // Every open document is unhooked, since each one activated while enabled was hooked.
            foreach (Document doc in dm)
            {
                UnhookDocument(doc);
            }

            _enabled = false;
        }

        private static void OnDocumentActivated(object? sender, DocumentCollectionEventArgs e)
        {
            if (e.Document != null)
            {
                HookDocument(e.Document);
            }
        }

        private static void OnDocumentToBeDestroyed(object? sender, DocumentCollectionEventArgs e)
        {
            if (e.Document != null)
            {
                UnhookDocument(e.Document);
            }

            Disable();
        }

        private static void HookDocument(Document doc)
        {
            // Removing before adding stops a document that is activated repeatedly from collecting
            // duplicate handlers.
            doc.ImpliedSelectionChanged -= OnImpliedSelectionChanged;
            doc.ImpliedSelectionChanged += OnImpliedSelectionChanged;
        }

        private static void UnhookDocument(Document doc)
        {
            doc.ImpliedSelectionChanged -= OnImpliedSelectionChanged;
        }

        private static void OnImpliedSelectionChanged(object? sender, EventArgs e)
        {
            ProcessCurrentSelection();
        }

        public static void RefreshFromCurrentSelection()
        {
            ProcessCurrentSelection();
        }

        private static void ProcessCurrentSelection()
        {
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || doc.IsDisposed || doc.Database == null)
            {
                return;
            }

            BoundaryRoleViewModel? vm = BoundaryPaletteSet.GetViewModel();
            if (vm == null)
            {
                // Palette isn't open - nothing to update.
                return;
            }

            // SelectImplied reads the pickfirst set; an empty or unavailable set yields a non-OK
            // status, which is handled below by clearing.
            PromptSelectionResult psr = doc.Editor.SelectImplied();

            bool impliedSetIsLive = psr.Status == PromptStatus.OK && psr.Value != null && psr.Value.Count > 0;

            if (!impliedSetIsLive)
            {
                vm.SetCurrentEntities(Array.Empty<ObjectId>(), "");
                return;
            }

            // The capacity equals the selection count, which is the upper bound on kept ids.
            var keep = new System.Collections.Generic.List<ObjectId>(psr.Value.Count);
            // Holds the handle of the first accepted entity in selection order only; it stays
            // empty if no entity passes the filter.
            string keepHandle = string.Empty;

            try
            {
                // Objects are opened for read only, so the commit merely ends the transaction.
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (SelectedObject selObj in psr.Value)
                    {
                        if (selObj == null)
                        {
                            continue;
                        }

                        ObjectId id = selObj.ObjectId;
                        // Null or erased ids are skipped before GetObject is tried on them.
                        if (id.IsNull || id.IsErased)
                        {
                            continue;
                        }

                        Entity? ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null)
                        {
                            continue;
                        }

                        if (!IsAcceptableTarget(tr, ent))
                        {
                            continue;
                        }

                        keep.Add(id);
                        if (keepHandle.Length == 0)
                        {
                            keepHandle = ent.Handle.ToString();
                        }
                    }

                    tr.Commit();
                }

                vm.SetCurrentEntities(keep, keepHandle);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                // An AutoCAD runtime error anywhere in the filtering clears the view model instead
                // of passing a partial list.
                vm.SetCurrentEntities(Array.Empty<ObjectId>(), "");
            }
        }

        private static bool IsAcceptableTarget(Transaction tr, Entity ent)
        {
            if (ent is BlockReference br)
            {
                // A dynamic block reference points at an anonymous block record, so the defining
                // record is used to get the name that the prefix is checked against.
                ObjectId btrId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;

                if (tr.GetObject(btrId, OpenMode.ForRead) is not BlockTableRecord btr)
                {
                    return false;
                }

                return btr.Name.StartsWith(SmartViewportPrefix, StringComparison.OrdinalIgnoreCase);
            }

            // Any entity that is not a block reference is accepted only if it is a Curve.
            return ent is Curve;
        }
    }
}
