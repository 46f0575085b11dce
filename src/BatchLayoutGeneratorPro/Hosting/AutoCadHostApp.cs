/*
 * Implements the host boundary directly over AutoCAD's static Application and DocumentManager,
 * re-raising its document events through instance events, and reports fixed behaviour flags.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using BatchLayoutGeneratorPro.Abstractions;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BatchLayoutGeneratorPro.Hosting
{
    public sealed class AutoCadHostApp : IHostApp
    {
        /// <summary>
        /// Subscribes once per instance for its lifetime. Each lambda reads the event field when
        /// fired, so handlers added later still receive events, and nothing is raised while no
        /// handler is attached.
        /// </summary>
        public AutoCadHostApp()
        {
            Application.DocumentManager.DocumentToBeDestroyed +=
                (sender, e) => DocumentToBeDestroyed?.Invoke(sender, e);
            Application.DocumentManager.DocumentActivated +=
                (sender, e) => DocumentActivated?.Invoke(sender, e);
        }

        /// <summary>
        /// Null when no document is open.
        /// </summary>
        public Document ActiveDocument => Application.DocumentManager.MdiActiveDocument;

        public bool? ShowModalWindow(System.Windows.Window window)
        {
            return Application.ShowModalWindow(window);
        }

        public void ShowModelessWindow(System.Windows.Window window)
        {
            // The window is owned by AutoCAD's main window rather than shown on its own.
            Application.ShowModelessWindow(Application.MainWindow.Handle, window, false);
        }

        public void UpdateScreen()
        {
            Application.UpdateScreen();
        }

        public bool RequiresLayoutActivationForPaperSpaceRead => false;

        public bool RequiresLayoutManagerRename => false;

        public bool RequiresTabRefreshAfterReorder => false;

        /// <summary>
        /// Only this flag is true for this host; the other three are false.
        /// </summary>
        public bool RequiresTransactionBatchedLayoutDelete => true;

        public event EventHandler<DocumentCollectionEventArgs> DocumentToBeDestroyed;

        public event EventHandler<DocumentCollectionEventArgs> DocumentActivated;
    }
}
