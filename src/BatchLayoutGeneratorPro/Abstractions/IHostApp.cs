/*
 * Declares what the add-in needs from AutoCAD: the active document, showing WPF windows modally or
 * modelessly, screen refresh, host behaviour flags, and document destroy and activate events.
 */
using System;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;

namespace BatchLayoutGeneratorPro.Abstractions
{
    /// <summary>
    /// AutoCAD multi-document boundary.
    /// </summary>
    public interface IHostApp
    {
        Document ActiveDocument { get; }

        bool? ShowModalWindow(System.Windows.Window window);
        void ShowModelessWindow(System.Windows.Window window);
        void UpdateScreen();

        bool RequiresLayoutActivationForPaperSpaceRead { get; }

        bool RequiresLayoutManagerRename { get; }

        bool RequiresTabRefreshAfterReorder { get; }

        bool RequiresTransactionBatchedLayoutDelete { get; }

        /// <summary>
        /// AutoCadHostApp raises both events by forwarding those of AutoCAD's document manager.
        /// </summary>
        event EventHandler<Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs> DocumentToBeDestroyed;

        event EventHandler<Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs> DocumentActivated;
    }
}
