/*
 * Tracks each of two modeless windows together with the drawing it serves, a pending-reload flag,
 * and the view-model handlers it wired up. The static constructor subscribes to drawing activation
 * and destruction the first time the class is used. Activating another drawing retargets an open
 * window: a visible window reloads immediately, while a hidden one reloads when Open re-shows it.
 * Destroying the tied drawing unsubscribes the handlers and force-closes the window. View-model
 * requests are routed to whichever drawing the window is tied to at the moment the request
 * arrives.
 */
namespace App.Licensing
{
    using System;
    using System.Collections.Generic;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.EditorInput;
    using BatchLayoutGeneratorPro.Abstractions;
    using BatchLayoutGeneratorPro.Models;
    using BatchLayoutGeneratorPro.ViewModels;
    using BatchLayoutGeneratorPro.Views;

    /// <summary>
    /// Hosts the modeless Bulk Layout Manager and Batch Layout Exporter windows, each tied to the drawing
    /// it was last opened or activated for. Switching drawings marks a window for reload; closing the
    /// owning drawing tears the window down.
    /// </summary>
    public static class LayoutWindowCoordinator
    {
        /// <summary>
        /// Set to null when the window closes or is torn down. The other bulk fields are
        /// overwritten on the next open.
        /// </summary>
        private static BulkLayoutManagerView? _bulkView;
        private static Document? _bulkDocument;
        private static bool _bulkNeedsReload;
        /// <summary>
        /// Kept as fields so the same delegate instances can be removed in TearDownBulk.
        /// </summary>
        private static EventHandler? _bulkReloadHandler;
        private static EventHandler<IEnumerable<LayoutRenameItem>>? _bulkApplyHandler;

        private static ExportLayoutView? _exportView;
        private static Document? _exportDocument;
        private static bool _exportNeedsReload;
        private static EventHandler<IEnumerable<ExportLayoutItem>>? _exportHandler;

        static LayoutWindowCoordinator()
        {
            HostServices.App.DocumentToBeDestroyed += OnDocumentDestroyed;
            HostServices.App.DocumentActivated += OnDocumentActivated;
        }

        /// <summary>
        /// Each window is checked separately, since both may be tied to the closing drawing.
        /// </summary>
        private static void OnDocumentDestroyed(object? sender, DocumentCollectionEventArgs e)
        {
            var closing = e.Document;
            if (_bulkDocument != null && closing == _bulkDocument)
            {
                TearDownBulk();
            }

            if (_exportDocument != null && closing == _exportDocument)
            {
                TearDownExport();
            }
        }

        /// <summary>
        /// Null or disposed drawings are ignored, which leaves each window tied to its previous
        /// drawing.
        /// </summary>
        private static void OnDocumentActivated(object? sender, DocumentCollectionEventArgs e)
        {
            Document? newDoc = e.Document;
            if (newDoc == null || newDoc.IsDisposed)
            {
                return;
            }

            // If a hidden window goes through several activations, for example from A to B to C,
            // it ends up tied to C with the flag set, and reloads once when it is shown again.
            if (_bulkView != null && _bulkDocument != newDoc)
            {
                _bulkDocument = newDoc;
                _bulkNeedsReload = true;
                if (_bulkView.IsVisible)
                {
                    RefreshBulkIfNeeded();
                }
            }

            if (_exportView != null && _exportDocument != newDoc)
            {
                _exportDocument = newDoc;
                _exportNeedsReload = true;
                if (_exportView.IsVisible)
                {
                    RefreshExportIfNeeded();
                }
            }
        }

        /// <summary>
        /// Opens the Bulk Layout Manager for the given drawing, or re-shows the window if it is already open.
        /// </summary>
        public static void OpenBulkLayoutManager(Document document, Editor editor)
        {
            if (_bulkView != null)
            {
                // Assigning the document does not set the reload flag. A reload happens here only
                // if an earlier activation requested one.
                _bulkDocument = document;
                RefreshBulkIfNeeded();
                if (!_bulkView.IsVisible)
                {
                    _bulkView.Show();
                }

                _bulkView.Activate();
                editor.WriteMessage("\n[RENRAVO] Bulk Layout Manager is already open.");
                return;
            }

            var layouts = LayoutCommands.ReadLayouts(document.Database, editor);
            // A null read means the layouts could not be read, and no window is created.
            if (layouts == null)
            {
                return;
            }

            var viewModel = new BulkLayoutManagerViewModel(layouts);
            _bulkDocument = document;
            _bulkNeedsReload = false;

            // The handlers read _bulkDocument when they run rather than capturing the document, so
            // after a retarget they act on the new drawing.
            _bulkReloadHandler = (_, _) => OnBulkReloadRequested(viewModel);
            _bulkApplyHandler = (_, updated) => OnBulkApplyRequested(viewModel, updated);
            viewModel.ReloadRequested += _bulkReloadHandler;
            viewModel.ApplyRequested += _bulkApplyHandler;

            _bulkView = new BulkLayoutManagerView { DataContext = viewModel };
            // Only the view reference is cleared on a user close. The handlers stay attached to
            // the discarded view model.
            _bulkView.Closed += (_, _) => _bulkView = null;
            HostServices.App.ShowModelessWindow(_bulkView);
            editor.WriteMessage($"\n[RENRAVO] Bulk Layout Manager opened — {layouts.Count} layout(s) loaded.");
        }

        private static void RefreshBulkIfNeeded()
        {
            if (_bulkView == null || !_bulkNeedsReload)
            {
                return;
            }

            var document = _bulkDocument;
            if (document == null || document.IsDisposed)
            {
                return;
            }

            if (_bulkView.DataContext is not BulkLayoutManagerViewModel viewModel)
            {
                return;
            }

            // The flag is cleared before reading, so a failed read is not retried until the next
            // activation marks it again.
            _bulkNeedsReload = false;

            var freshLayouts = LayoutCommands.ReadLayouts(document.Database, document.Editor);
            if (freshLayouts == null)
            {
                return;
            }

            viewModel.ReloadLayouts(freshLayouts);
            // Reloading replaces the view model's layout list, so any edits not yet applied are
            // lost, and the status text tells the user so.
            viewModel.SetStatusPublic("Reloaded for " + DocumentName(document) + ". Unapplied changes were discarded.", false, false);
        }

        /// <summary>
        /// Returns only the file name, so "D:\Jobs\Site.dwg" shows as "Site.dwg". A generic phrase
        /// is used when the name is empty or cannot be read.
        /// </summary>
        private static string DocumentName(Document document)
        {
            try
            {
                var name = document.Name;
                return string.IsNullOrEmpty(name) ? "the active drawing" : System.IO.Path.GetFileName(name);
            }
            catch
            {
                return "the active drawing";
            }
        }

        private static void TearDownBulk()
        {
            if (_bulkView == null)
            {
                return;
            }

            // Handlers are detached first so that nothing in the view model can call back toward a
            // drawing that is being destroyed.
            if (_bulkView.DataContext is BulkLayoutManagerViewModel viewModel)
            {
                if (_bulkReloadHandler != null)
                {
                    viewModel.ReloadRequested -= _bulkReloadHandler;
                }

                if (_bulkApplyHandler != null)
                {
                    viewModel.ApplyRequested -= _bulkApplyHandler;
                }
            }

            _bulkReloadHandler = null;
            _bulkApplyHandler = null;
            _bulkDocument = null;
            _bulkNeedsReload = false;

            // Close errors are swallowed so the coordinator's state is always reset, and the view
            // field is nulled either way.
            try
            {
                _bulkView.ForceCloseForDocumentTeardown();
            }
            catch
            {
            }

            _bulkView = null;
        }

        /// <summary>
        /// Opens the Batch Layout Exporter for the given drawing, or re-shows the window if it is already open.
        /// </summary>
        public static void OpenBatchExporter(Document document, Editor editor)
        {
            // Mirrors OpenBulkLayoutManager, but wires up only the single export handler.
            if (_exportView != null)
            {
                _exportDocument = document;
                RefreshExportIfNeeded();
                if (!_exportView.IsVisible)
                {
                    _exportView.Show();
                }

                _exportView.Activate();
                editor.WriteMessage("\n[RENRAVO] Batch Layout Exporter is already open.");
                return;
            }

            var layouts = LayoutExporter.ReadExportableLayouts(document.Database, editor);
            if (layouts == null)
            {
                return;
            }

            var viewModel = new ExportLayoutViewModel(layouts);
            _exportDocument = document;
            _exportNeedsReload = false;

            // Like the bulk handlers, this resolves the drawing only when the export is requested.
            _exportHandler = (_, selected) => OnExportRequested(viewModel, selected);
            viewModel.ExportRequested += _exportHandler;

            _exportView = new ExportLayoutView { DataContext = viewModel };
            _exportView.Closed += (_, _) => _exportView = null;
            HostServices.App.ShowModelessWindow(_exportView);
            editor.WriteMessage($"\n[RENRAVO] Batch Layout Exporter opened — {layouts.Count} layout(s) loaded.");
        }

        private static void RefreshExportIfNeeded()
        {
            if (_exportView == null || !_exportNeedsReload)
            {
                return;
            }

            var document = _exportDocument;
            if (document == null || document.IsDisposed)
            {
                return;
            }

            if (_exportView.DataContext is not ExportLayoutViewModel viewModel)
            {
                return;
            }

            _exportNeedsReload = false;

            // The same clear-then-read order as the bulk refresh. The reload notice goes into the
            // progress text, because this view model has no status setter.
            var freshLayouts = LayoutExporter.ReadExportableLayouts(document.Database, document.Editor);
            if (freshLayouts == null)
            {
                return;
            }

            viewModel.ReloadLayouts(freshLayouts);
            viewModel.ExportProgressText = "Reloaded for " + DocumentName(document) + ". Unapplied changes were discarded.";
        }

        private static void TearDownExport()
        {
            if (_exportView == null)
            {
                return;
            }

            // The handler is removed only when both the view model and a stored handler exist.
            if (_exportView.DataContext is ExportLayoutViewModel viewModel && _exportHandler != null)
            {
                viewModel.ExportRequested -= _exportHandler;
            }

            _exportHandler = null;
            _exportDocument = null;
            _exportNeedsReload = false;

            try
            {
                _exportView.ForceCloseForDocumentTeardown();
            }
            catch
            {
            }

            _exportView = null;
        }

        /// <summary>
        /// Does nothing if the drawing has been closed or disposed since the window was tied to it.
        /// The two handlers below guard the same way.
        /// </summary>
        private static void OnBulkReloadRequested(BulkLayoutManagerViewModel viewModel)
        {
            var doc = _bulkDocument;
            if (doc == null || doc.IsDisposed)
            {
                return;
            }

            LayoutCommands.RefreshLayouts(viewModel, doc, doc.Editor);
        }

        private static void OnBulkApplyRequested(BulkLayoutManagerViewModel viewModel, IEnumerable<LayoutRenameItem> updated)
        {
            var doc = _bulkDocument;
            if (doc == null || doc.IsDisposed)
            {
                return;
            }

            LayoutCommands.ApplyChanges(viewModel, doc, doc.Editor, updated);
        }

        private static void OnExportRequested(ExportLayoutViewModel viewModel, IEnumerable<ExportLayoutItem> layouts)
        {
            var doc = _exportDocument;
            if (doc == null || doc.IsDisposed)
            {
                return;
            }

            LayoutExporter.RunExport(viewModel, doc, doc.Editor, layouts);
        }
    }
}
