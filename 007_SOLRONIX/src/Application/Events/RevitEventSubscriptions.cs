/*
 * Wires Revit application and UI events to the add-in's handlers. Document events go to the
 * document handler. View, idle and theme events go to the workspace handler. Pane visibility
 * changes go to the pane coordinator. Subscribe and Unsubscribe attach and detach the same eight
 * delegates, so the two lists must be kept in step. An event added to only one list would stay
 * attached after Unsubscribe, or would fail to detach.
 */
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using SOLRONIX.Application.Panes;
using SOLRONIX.Infrastructure.Logging;

namespace SOLRONIX.Application.Events;

/// <summary>
/// Attaches and detaches every Revit event handler the add-in uses.
/// </summary>
/// <remarks>
/// Every handler attached here has a matching detach in
/// <see cref="Unsubscribe"/>.
/// </remarks>
internal sealed class RevitEventSubscriptions
{
    /// <summary>
    /// The handler objects are fixed at construction, so Subscribe and Unsubscribe always refer to
    /// the same instances.
    /// </summary>
    private readonly UIControlledApplication _uiApp;
    private readonly WorkspaceEventHandler _workspace;
    private readonly DocumentEventHandler _documents;
    private readonly DockPaneCoordinator _panes;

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
    /// Attaches every handler.
    /// </summary>
    public void Subscribe()
    {
        Logger.Write("Subscribing to events", LogLevel.Debug);

        // ApplicationInitialized and the three document events are raised on ControlledApplication
        // rather than on the UI application.
        _uiApp.ControlledApplication.ApplicationInitialized += OnApplicationInitialized;
        _uiApp.ViewActivated += _workspace.OnViewActivated;
        _uiApp.DockableFrameVisibilityChanged += OnDockableFrameVisibilityChanged;
        _uiApp.ControlledApplication.DocumentOpened += _documents.OnDocumentOpened;
        _uiApp.ControlledApplication.DocumentClosing += _documents.OnDocumentClosing;
        _uiApp.ControlledApplication.DocumentChanged += _documents.OnDocumentChanged;
        _uiApp.Idling += _workspace.OnIdling;
        _uiApp.ThemeChanged += _workspace.OnThemeChanged;
    }

    /// <summary>
    /// Detaches every handler. Paired with <see cref="Subscribe"/>.
    /// </summary>
    public void Unsubscribe()
    {
        Logger.Write("Unsubscribing from events", LogLevel.Debug);

        // Each -= passes the same method group on the same instance as in Subscribe. Delegates
        // with equal target and method compare equal, so each one removes its matching +=.
        _uiApp.ControlledApplication.ApplicationInitialized -= OnApplicationInitialized;
        _uiApp.ViewActivated -= _workspace.OnViewActivated;
        _uiApp.DockableFrameVisibilityChanged -= OnDockableFrameVisibilityChanged;
        _uiApp.ControlledApplication.DocumentOpened -= _documents.OnDocumentOpened;
        _uiApp.ControlledApplication.DocumentClosing -= _documents.OnDocumentClosing;
        _uiApp.ControlledApplication.DocumentChanged -= _documents.OnDocumentChanged;
        _uiApp.Idling -= _workspace.OnIdling;
        _uiApp.ThemeChanged -= _workspace.OnThemeChanged;
    }

    /// <summary>
    /// Only logs. It is still detached in Unsubscribe like every other handler.
    /// </summary>
    private void OnApplicationInitialized(object sender, ApplicationInitializedEventArgs e)
    {
        Logger.Write("Revit initialized");
    }

    /// <summary>
    /// Forwards a pane's visibility change to the pane coordinator.
    /// </summary>
    private void OnDockableFrameVisibilityChanged(object sender, DockableFrameVisibilityChangedEventArgs e)
    {
        // The pane id and the shown flag are passed through unchanged, with no filtering by pane.
        _panes.NotifyVisibilityChanged(e.PaneId, e.DockableFrameShown);
    }
}
