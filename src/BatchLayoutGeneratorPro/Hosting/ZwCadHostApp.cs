using System;
using System.Windows;
using BatchLayoutGeneratorPro.Abstractions;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwApp = ZwSoft.ZwCAD.ApplicationServices.Core.Application;

namespace BatchLayoutGeneratorPro.Hosting;

/// <summary>
/// Per-family <see cref="IHostApp"/> impl wrapping ZwCAD's <c>Application.ShowModalWindow</c>.
/// Subscribes to the document events once at construction and forwards to
/// the family-neutral <see cref="IHostApp"/> events.
/// </summary>
public sealed class ZwCadHostApp : IHostApp
{
    /// <summary>
    /// The lambdas capture this instance and are never removed, so create one per session; a second
    /// instance would forward every document event twice.
    /// </summary>
    public ZwCadHostApp()
    {
        // Subscribe to ZwCAD's document collection events once at construction
        // and forward via the family-neutral IHostApp events.
        ZwApp.DocumentManager.DocumentToBeDestroyed += (sender, e) =>
            DocumentToBeDestroyed?.Invoke(sender, e);
        // Handlers are read at raise time, so subscribers added after construction still receive
        // events.
        ZwApp.DocumentManager.DocumentActivated += (sender, e) =>
            DocumentActivated?.Invoke(sender, e);
    }

    /// <summary>
    /// Null when no drawing is open, for example after the last document closes.
    /// </summary>
    public Document? ActiveDocument => ZwApp.DocumentManager.MdiActiveDocument;

    public event EventHandler<DocumentCollectionEventArgs>? DocumentToBeDestroyed;
    public event EventHandler<DocumentCollectionEventArgs>? DocumentActivated;

    /// <summary>
    /// Goes through the host rather than Window.ShowDialog so the dialog stays owned by the CAD
    /// main window.
    /// </summary>
    public bool? ShowModalWindow(Window window) => ZwApp.ShowModalWindow(window);

    public void ShowModelessWindow(Window window) => ZwApp.ShowModelessWindow(window);

    /// <summary>
    /// Forces a redraw after changes made outside a command, which may not otherwise appear until
    /// the next regen.
    /// </summary>
    public void UpdateScreen() => ZwApp.UpdateScreen();

    /// <summary>
    /// A paper-space layout must be activated before it is read.
    /// </summary>
    public bool RequiresLayoutActivationForPaperSpaceRead => true;

    /// <summary>
    /// ZwCAD layout renames go through the <c>LayoutManager</c>.
    /// </summary>
    public bool RequiresLayoutManagerRename => true;

    /// <summary>
    /// The layout tabs need a refresh after reordering.
    /// </summary>
    public bool RequiresTabRefreshAfterReorder => true;

    /// <summary>
    /// Layout deletes are not batched into one outer transaction.
    /// </summary>
    public bool RequiresTransactionBatchedLayoutDelete => false;
}
