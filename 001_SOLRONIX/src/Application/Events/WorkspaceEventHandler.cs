/*
 * Tracks whether the active graphical view belongs to a family document and whether it is a
 * working view, and pushes both flags to the ribbon and the dock panes. View activation refreshes
 * the flags and always updates the ribbon and panes. Idling refreshes the same flags but updates
 * only when a flag or the license availability changed since the last check. Both paths share the
 * cached flags.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using SOLRONIX.Application.Integration;
using SOLRONIX.Application.Panes;
using SOLRONIX.Application.Ribbon;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.WorkingViews;

namespace SOLRONIX.Application.Events;

/// <summary>
/// Reacts to view and workspace changes.
/// </summary>
internal sealed class WorkspaceEventHandler
{
    private readonly RibbonController _ribbon;
    private readonly DockPaneCoordinator _panes;
    private bool _isFamilyDocument;
    private bool _isWorkingView;
    /// <summary>
    /// Starts false, so the first idle tick with an available license counts as a change and forces
    /// an update.
    /// </summary>
    private bool _lastLicenseState;
    /// <summary>
    /// False until the first state update, so that first call reports a change even if both flags
    /// stay false.
    /// </summary>
    private bool _hasWorkspaceState;

    /// <summary>
    /// Creates the workspace event handler.
    /// </summary>
    /// <param name="ribbon">Ribbon controller.</param>
    /// <param name="panes">Dock pane coordinator.</param>
    public WorkspaceEventHandler(RibbonController ribbon, DockPaneCoordinator panes)
    {
        _ribbon = ribbon;
        _panes = panes;
    }

    /// <summary>
    /// Handles active view changes.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event data.</param>
    public void OnViewActivated(object? sender, ViewActivatedEventArgs e)
    {
        // Only a successful post-event is handled; the pre-event and failed activations return
        // before any state is read.
        bool postEvent = e.Status == RevitAPIEventStatus.Succeeded;
        bool validSender = sender is UIApplication;

        if (!postEvent)
        {
            return;
        }

        if (!validSender)
        {
            return;
        }

        var uiApp = (UIApplication)sender!;
        View? view = uiApp.ActiveUIDocument?.ActiveGraphicalView;
        Document? document = view?.Document;

        if (view is null)
        {
            return;
        }

        if (document is null)
        {
            return;
        }

        // The changed result is ignored on this path, so every successful activation updates the
        // ribbon and panes.
        UpdateWorkspaceState(view);
        _panes.NotifyViewChanged(uiApp);
        UpdateRibbonAndPaneVisibility();
    }

    private bool UpdateWorkspaceState(View? currentView)
    {
        // A null view or document yields false instead of throwing, so idling with no open
        // document reads as a project document without a working view.
        bool isFamilyDocument = currentView?.Document?.IsFamilyDocument == true;
        bool isWorkingView = WorkingViewService.IsWorkingView(currentView);
        bool changed = !_hasWorkspaceState || _isFamilyDocument != isFamilyDocument || _isWorkingView != isWorkingView;

        if (changed)
        {
            Logger.Write($"Workspace changed. FamilyDocument={isFamilyDocument}, WorkingView={isWorkingView}.", LogLevel.Info);
            _hasWorkspaceState = true;
        }

        _isFamilyDocument = isFamilyDocument;
        _isWorkingView = isWorkingView;
        return changed;
    }

    /// <summary>
    /// Handles idle processing.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event data.</param>
    public void OnIdling(object? sender, IdlingEventArgs e)
    {
        var isAccessible = SOLRONIXAccess.IsActive;

        // While access is inactive, the whole idle pass is skipped, including license tracking and
        // pane idle processing.
        if (!isAccessible)
        {
            return;
        }

        var uiApp = sender as UIApplication;
        bool stateChanged = UpdateWorkspaceState(uiApp?.ActiveUIDocument?.ActiveGraphicalView);
        var hasValidLicense = SOLRONIXAccess.IsAvailable;

        if (_lastLicenseState != hasValidLicense)
        {
            Logger.Write($"License state changed. Available={hasValidLicense}.", LogLevel.Info);
        }

        if (stateChanged || _lastLicenseState != hasValidLicense)
            UpdateRibbonAndPaneVisibility();

        _lastLicenseState = hasValidLicense;
        _panes.ProcessIdle(uiApp);
    }

    private void UpdateRibbonAndPaneVisibility()
    {
        _ribbon.Update(_isFamilyDocument, _isWorkingView);

        // Example: in a family document the iso pane is hidden whatever the view; in a project
        // working view it is left as it is. This method only hides the pane, never shows it.
        if (_isFamilyDocument || !_isWorkingView)
        {
            _panes.HideIsoPane();
        }
    }
}
