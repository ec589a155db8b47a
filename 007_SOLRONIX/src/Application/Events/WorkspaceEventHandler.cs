/*
 * Caches two facts about the workspace and drives the ribbon and the ISO pane from them: whether
 * the active document is a family document and whether the active view is a working view. View
 * activation always refreshes and also notifies the pane coordinator. Idling refreshes only when
 * the cached state or the license availability changed since the previous idle, then always hands
 * idle work to the coordinator. Both paths write the cache through UpdateWorkspaceState, so a
 * refresh always sees the latest values. Idle and theme handling do nothing until SOLRONIXAccess
 * reports the plugin active.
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
using System;

namespace SOLRONIX.Application.Events;

/// <summary>
/// Reacts to view-activation, per-idle, and theme-change events, keeping
/// the ribbon and dockable panes in step with the active workspace.
/// </summary>
internal sealed class WorkspaceEventHandler
{
    private readonly RibbonController _ribbon;
    private readonly DockPaneCoordinator _panes;

    private bool _isFamilyDocument;
    private bool _isWorkingView;
    /// <summary>
    /// Starts false, so if the license is available on the first active idle, that counts as a
    /// change and triggers a refresh.
    /// </summary>
    private bool _lastLicenseState;
    /// <summary>
    /// False until the first update, which forces that first update to count as a change even when
    /// both flags equal their default false.
    /// </summary>
    private bool _hasWorkspaceState;

    public WorkspaceEventHandler(RibbonController ribbon, DockPaneCoordinator panes)
    {
        _ribbon = ribbon;
        _panes = panes;
    }

    /// <summary>
    /// Re-evaluates the ribbon and the dockable panes when the active view
    /// changes.
    /// </summary>
    public void OnViewActivated(object sender, ViewActivatedEventArgs e)
    {
        // Activations whose status is not Succeeded, and senders that are not a UIApplication, are
        // ignored.
        if (e.Status != RevitAPIEventStatus.Succeeded
            || sender is not UIApplication uiApp)
        {
            return;
        }

        View? activeView = uiApp.ActiveUIDocument?.ActiveGraphicalView;
        Document? document = activeView?.Document;
        if (activeView is null || document is null)
        {
            return;
        }

        // The returned changed flag is discarded here, because a view activation always refreshes
        // the ribbon and pane visibility.
        UpdateWorkspaceState(activeView);

        _panes.NotifyViewChanged(uiApp);
        UpdateRibbonAndPaneVisibility();
    }

    /// <summary>
    /// Refreshes the cached workspace state and writes a log line only when
    /// the document or view kind actually changed.
    /// </summary>
    /// <returns><see langword="true"/> if the workspace state changed.</returns>
    private bool UpdateWorkspaceState(View? currentView)
    {
        // A null view or document counts as a project document. Example: the first call with a
        // project working view gives changed true and logs once. A second call with the same view
        // returns false and logs nothing.
        bool isFamilyDocument = currentView?.Document?.IsFamilyDocument ?? false;
        bool isWorkingView = WorkingViewService.IsWorkingView(currentView);

        bool changed = !_hasWorkspaceState
            || _isFamilyDocument != isFamilyDocument
            || _isWorkingView != isWorkingView;

        if (changed)
        {
            Logger.Write($"Workspace changed. FamilyDocument={isFamilyDocument}, WorkingView={isWorkingView}.");
            _hasWorkspaceState = true;
        }

        // The cache is written even when nothing changed, so it always matches the last view
        // examined.
        _isFamilyDocument = isFamilyDocument;
        _isWorkingView = isWorkingView;

        return changed;
    }

    /// <summary>
    /// Performs deferred UI refreshes in the next idle moment.
    /// </summary>
    public void OnIdling(object sender, IdlingEventArgs e)
    {
        // Until the plugin has been activated there is nothing to refresh.
        if (!SOLRONIXAccess.IsActive)
        {
            return;
        }

        var uiApp = sender as UIApplication;

        // With no sender or no active view, the null path of UpdateWorkspaceState is used.
        bool stateChanged = UpdateWorkspaceState(uiApp?.ActiveUIDocument?.ActiveGraphicalView);

        bool isLicensed = SOLRONIXAccess.IsAvailable;
        if (_lastLicenseState != isLicensed)
        {
            Logger.Write($"License state changed. Available={isLicensed}.");
        }

        // _lastLicenseState is compared before it is overwritten, so both the log and the refresh
        // see the previous value.
        if (stateChanged || _lastLicenseState != isLicensed)
        {
            UpdateRibbonAndPaneVisibility();
        }

        _lastLicenseState = isLicensed;

        // Runs on every active idle, whether or not a refresh happened above.
        _panes.ProcessIdle(uiApp);
    }

    private void UpdateRibbonAndPaneVisibility()
    {
        _ribbon.Update(_isFamilyDocument, _isWorkingView);

        // The ISO pane is only ever hidden here, never shown. A family document hides it; a
        // project working view leaves it as it is.
        if (_isFamilyDocument || !_isWorkingView)
        {
            // The ISO pane only applies to working views of project documents.
            _panes.HideIsoPane();
        }
    }

    /// <summary>
    /// Recolors the working-view ribbon icons once Revit has applied a theme.
    /// </summary>
    public void OnThemeChanged(object sender, ThemeChangedEventArgs e)
    {
        // Before activation the working-view ribbon does not exist yet.
        if (!SOLRONIXAccess.IsActive)
        {
            return;
        }

        // A failure while recoloring is logged and swallowed, so it never escapes the theme event.
        try
        {
            _ribbon.UpdateTheme();
        }
        catch (Exception ex)
        {
            Logger.WriteException("Updating the working-view ribbon icon after a theme change failed.", ex);
        }
    }
}
