/*
 * Hosts a single AutoCAD palette for boundary role assignment, built lazily around one view model
 * bound to a WPF view. Show keeps the user's implied selection intact while the palette is created
 * and shown. It enables the selection monitor before the palette becomes visible and refreshes it
 * afterwards. A static handler for document destruction disables the monitor and disposes the
 * palette, so the next Show builds a fresh instance.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using BatchLayoutGeneratorPro.ViewModels;
using BatchLayoutGeneratorPro.Views;

namespace BatchLayoutGeneratorPro.UI
{
    public sealed class BoundaryPaletteSet : PaletteSet
    {
        /// <summary>
        /// Shared instance; a null or disposed value means Show must create a new one.
        /// </summary>
        private static BoundaryPaletteSet? _instance;

        public BoundaryRoleViewModel ViewModel { get; }

        private BoundaryPaletteSet() : base("GR  ·  Boundary Role Assignment", PaletteGuid)
        {
            MinimumSize = new System.Drawing.Size(220, 380);
            Style = PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowPropertiesMenu;

            ViewModel = new BoundaryRoleViewModel();

            var view = new BoundaryRoleView { DataContext = ViewModel };
            AddVisual("Role Assignment", view);
        }

        /// <summary>
        /// AutoCAD uses the palette set's GUID to keep its layout settings between sessions, so
        /// this value must stay fixed.
        /// </summary>
        private static readonly Guid PaletteGuid = new Guid("B3F4A1C2-D5E6-4F78-9ABC-0D1E2F3A4B5C");

        /// <summary>
        /// Runs once, the first time the type is used, so the handler is subscribed a single time
        /// and never removed.
        /// </summary>
        static BoundaryPaletteSet()
        {
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
        }

        public static void Show()
        {
            // Capture the current implied selection before creating or showing the palette,
            // so it can be restored after the palette window has been shown.
            ObjectId[] implied = CaptureImpliedSelection();

            // A document close disposes the previous palette, so it is rebuilt here rather than
            // reused.
            if (_instance == null || _instance.IsDisposed)
            {
                _instance = new BoundaryPaletteSet();
            }

            SmartBlockSelectionMonitor.Enable();

            _instance.Visible = true;

            // Re-run the monitor only after the PaletteSet is shown.
            SmartBlockSelectionMonitor.RefreshFromCurrentSelection();

            RestoreImpliedSelection(implied);
        }

        private static ObjectId[] CaptureImpliedSelection()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null || doc.IsDisposed)
                    return Array.Empty<ObjectId>();

                PromptSelectionResult result = doc.Editor.SelectImplied();
                // Only a successful, non-empty implied selection is kept; any other status, or an
                // exception, yields an empty array, which RestoreImpliedSelection treats as
                // nothing to restore.
                return result.Status == PromptStatus.OK && result.Value != null && result.Value.Count > 0
                    ? result.Value.GetObjectIds()
                    : Array.Empty<ObjectId>();
            }
            catch
            {
                return Array.Empty<ObjectId>();
            }
        }

        private static void RestoreImpliedSelection(ObjectId[] ids)
        {
            if (ids.Length == 0)
                return;

            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null && !doc.IsDisposed)
                    doc.Editor.SetImpliedSelection(ids);
            }
            catch
            {
                // Highlight restoration is purely a UI-state guard.
            }
        }

        /// <summary>
        /// Returns null while no live palette exists, so callers must check before using the view
        /// model.
        /// </summary>
        public static BoundaryRoleViewModel? GetViewModel()
            => _instance == null || _instance.IsDisposed ? null : _instance.ViewModel;

        // Release the selection monitor and the palette as soon as a drawing is closing.
        private static void OnDocumentToBeDestroyed(object? sender,
            Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
        {
            SmartBlockSelectionMonitor.Disable();
            // Closing any drawing tears the palette down; disposal errors are swallowed and the
            // reference is cleared either way.
            if (_instance != null && !_instance.IsDisposed)
            {
                try
                {
                    _instance.Visible = false;
                    _instance.Dispose();
                }
                catch { }
            }
            _instance = null;
        }
    }
}
