/*
 * Wires Revit events to the add-in's handlers. View activation and idling go to the workspace
 * handler. Document opened, closing and changed go to the document handler. Dockable frame
 * visibility is forwarded to the pane coordinator. Subscribe and Unsubscribe are meant to be
 * called as a pair, since Unsubscribe removes exactly the delegates Subscribe added.
 */
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using SOLRONIX.Application.Panes;
using SOLRONIX.Application.Ribbon;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.Application.Events;

/// <summary>
/// Connects Revit lifecycle and workspace events to the add-in handlers.
/// </summary>
internal sealed class RevitEventSubscriptions
{
    /// <summary>
    /// Both the UI events and, through ControlledApplication, the application-level document events
    /// are attached on this one object.
    /// </summary>
    private readonly UIControlledApplication _uiApp;
    /// <summary>
    /// The handlers are held in readonly fields, so Unsubscribe detaches delegates bound to the
    /// same instances that Subscribe attached; a method group on a different instance would not be
    /// removed.
    /// </summary>
    private readonly WorkspaceEventHandler _workspace;
    private readonly DocumentEventHandler _documents;
    private readonly DockPaneCoordinator _panes;

    /// <summary>
    /// Creates the event subscription set.
    /// </summary>
    /// <param name="uiApp">Revit UI application event source.</param>
    /// <param name="workspace">Workspace event handler.</param>
    /// <param name="documents">Document event handler.</param>
    /// <param name="panes">Pane coordinator.</param>
    public RevitEventSubscriptions(
        UIControlledApplication uiApp,
        WorkspaceEventHandler workspace,
        DocumentEventHandler documents,
        DockPaneCoordinator panes)
    {
        _uiApp = uiApp;
        _workspace = workspace;
        _documents = documents;
        _panes = panes;
    }

    /// <summary>
    /// Subscribes every add-in event handler.
    /// </summary>
    public void Subscribe()
    {
        Logger.Write("Subscribing to events", LogLevel.Debug);
        _uiApp.ControlledApplication.ApplicationInitialized += OnApplicationInitialized;
        _uiApp.ViewActivated += _workspace.OnViewActivated;
        _uiApp.DockableFrameVisibilityChanged += OnDockableFrameVisibilityChanged;
        _uiApp.ControlledApplication.DocumentOpened += _documents.OnDocumentOpened;
        _uiApp.ControlledApplication.DocumentClosing += _documents.OnDocumentClosing;
        _uiApp.ControlledApplication.DocumentChanged += _documents.OnDocumentChanged;
        _uiApp.Idling += _workspace.OnIdling;
    }

    /// <summary>
    /// Removes every event handler attached by <see cref="Subscribe"/>.
    /// </summary>
    public void Unsubscribe()
    {
        Logger.Write("Unsubscribing from events", LogLevel.Debug);
        // Each removal mirrors one line in Subscribe; an event added there but not removed here
        // stays attached to the same handler instances.
        _uiApp.ControlledApplication.ApplicationInitialized -= OnApplicationInitialized;
        _uiApp.ViewActivated -= _workspace.OnViewActivated;
        _uiApp.DockableFrameVisibilityChanged -= OnDockableFrameVisibilityChanged;
        _uiApp.ControlledApplication.DocumentOpened -= _documents.OnDocumentOpened;
        _uiApp.ControlledApplication.DocumentClosing -= _documents.OnDocumentClosing;
        _uiApp.ControlledApplication.DocumentChanged -= _documents.OnDocumentChanged;
        _uiApp.Idling -= _workspace.OnIdling;
    }

    private void OnApplicationInitialized(object? sender, ApplicationInitializedEventArgs e)
    {
        Logger.Write("Revit initialized", LogLevel.Info);
    }

    private void OnDockableFrameVisibilityChanged(object sender, DockableFrameVisibilityChangedEventArgs e)
    {
        // The pane id and the new shown state are forwarded unchanged, with no filtering by pane
        // here.
        _panes.NotifyVisibilityChanged(e.PaneId, e.DockableFrameShown);
    }
}
