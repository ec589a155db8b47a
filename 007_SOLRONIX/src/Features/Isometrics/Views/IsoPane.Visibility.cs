/*
 * Keeps the pane visible only while a working view of a project document is active, and remembers
 * whether the user wants it open. ShowPane, TogglePane and EnforceWorkingViewVisibility update the
 * static intent flags and show or hide the dockable pane. A hide caused by a view switch is marked
 * temporary, so the pane comes back once a working view is active again.
 * NotifyPaneVisibilityChanged reflects the shows and hides reported by the host, and every show
 * triggers the lazy first load.
 */
using Autodesk.Revit.UI;
using SOLRONIX.Application.Integration;
using SOLRONIX.Features.Spools.ViewModels;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.WorkingViews;
using SOLRONIX.Revit.WorkingViews.Caching;
using SOLRONIX.Revit.WorkingViews.Services;

namespace SOLRONIX.Features.Isometrics.Views;

public partial class IsoPane
{
    /// <summary>
    /// The last application seen; CloseWindow and the file dialogs use it.
    /// </summary>
    private static UIApplication? _lastUiApplication;
    /// <summary>
    /// False until an open or closed wish is recorded. Before that, a pane that is already shown is
    /// taken as wanted open.
    /// </summary>
    private static bool _hasVisibilityIntent;
    private static bool _isPaneRequestedOpen;
    /// <summary>
    /// True while the pane is hidden only because the view changed, so the matching hidden
    /// notification doesn't count as the user closing it.
    /// </summary>
    private static bool _isTemporarilyHiddenForView;
    /// <summary>
    /// Working-view state from the last check, shared with CanUseSpoolData and button enablement.
    /// </summary>
    private static bool _wasWorkingViewActive;
    private bool _visualizationRequested;
    private bool _clearVisualizationPending;

    public static void ShowPane(UIApplication uiApplication)
    {
        if (!SOLRONIXAccess.IsAvailable)
            return;
        if (!CanShowInActiveView(uiApplication))
        {
            Logger.Write("Iso panel not opened: working view is not active.", LogLevel.Warning);
            return;
        }

        _lastUiApplication = uiApplication;
        Instance?.EnsureDocument(uiApplication);
        _wasWorkingViewActive = true;
        _hasVisibilityIntent = true;
        _isPaneRequestedOpen = true;
        _isTemporarilyHiddenForView = false;
        DockablePane pane = uiApplication.GetDockablePane(PaneId);
        pane.Show();
        Logger.Write("Iso panel opened.");
        Instance?.EnsureInitialLoad();
    }


    public static void TogglePane(UIApplication? uiApplication)
    {
        if (!SOLRONIXAccess.IsAvailable)
            return;
        if (uiApplication is null)
            return;

        _lastUiApplication = uiApplication;
        Instance?.EnsureDocument(uiApplication);
        DockablePane pane = uiApplication.GetDockablePane(PaneId);
        // A shown pane is being closed by the user, so the open wish is dropped.
        if (pane.IsShown())
        {
            HidePane(uiApplication);
            return;
        }
        if (!CanShowInActiveView(uiApplication))
        {
            Logger.Write("Iso panel not opened: working view is not active.", LogLevel.Warning);
            return;
        }

        _wasWorkingViewActive = true;
        _hasVisibilityIntent = true;
        _isPaneRequestedOpen = true;
        _isTemporarilyHiddenForView = false;
        pane.Show();
        Logger.Write("Iso panel opened.");
        Instance?.EnsureInitialLoad();
    }

    /// <summary>
    /// Hides the pane while keeping the open wish, the same way a view switch does.
    /// </summary>
    public static void CloseWindow()
    {
        HidePane(_lastUiApplication, true);
    }

    public static void NotifyPaneVisibilityChanged(DockablePaneId paneId, bool isShown)
    {
        if (paneId is null || !paneId.Equals(PaneId))
            return;

        if (isShown && !SOLRONIXAccess.IsAvailable)
            return;

        if (isShown)
        {
            _hasVisibilityIntent = true;
            _isPaneRequestedOpen = true;
            _isTemporarilyHiddenForView = false;
            Instance?.EnsureInitialLoad();
        }
        else if (!_isTemporarilyHiddenForView)
        {
            _hasVisibilityIntent = true;
            _isPaneRequestedOpen = false;
            Instance?.ClearVisualization();
        }
    }

    public static void EnforceWorkingViewVisibility(UIApplication? uiApplication)
    {
        if (uiApplication is null)
            return;

        _lastUiApplication = uiApplication;
        bool hostAvailable = SOLRONIXAccess.IsAvailable;
        if (hostAvailable)
            Instance?.EnsureDocument(uiApplication);
        try
        {
            DockablePane pane = uiApplication.GetDockablePane(PaneId);
            bool isPaneShown = pane.IsShown();
            bool isWorkingViewActive = CanShowInActiveView(uiApplication);
            // Only the transition into a working view reopens the pane. For example, switching
            // between two working views doesn't call ShowPane again.
            bool workingViewBecameActive = isWorkingViewActive && !_wasWorkingViewActive;
            _wasWorkingViewActive = isWorkingViewActive;

            if (!isWorkingViewActive)
            {
                // The open wish is kept only when the host is available; otherwise the hide counts
                // as closing.
                if (isPaneShown)
                    HidePane(uiApplication, preserveVisibilityIntent: hostAvailable);
                return;
            }

            if (workingViewBecameActive && _isPaneRequestedOpen)
            {
                ShowPane(uiApplication);
            }
            else if (isPaneShown)
            {
                // A pane shown without a recorded wish is adopted as wanted open.
                if (!_hasVisibilityIntent)
                {
                    _hasVisibilityIntent = true;
                    _isPaneRequestedOpen = true;
                }
                Instance?.EnsureInitialLoad();
            }
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Debug);
        }
    }

    /// <summary>
    /// Hides the pane if it is shown. With preserveVisibilityIntent, the pane is marked temporarily
    /// hidden when it was wanted open. Without it, the wish becomes closed. Either way the
    /// highlight is cleared before hiding.
    /// </summary>
    private static void HidePane(
        UIApplication? uiApplication,
        bool preserveVisibilityIntent = false)
    {
        if (uiApplication is null)
            return;
        try
        {
            DockablePane pane = uiApplication.GetDockablePane(PaneId);
            if (!pane.IsShown())
                return;

            if (preserveVisibilityIntent)
            {
                if (!_hasVisibilityIntent)
                {
                    _hasVisibilityIntent = true;
                    _isPaneRequestedOpen = true;
                }
                _isTemporarilyHiddenForView = _isPaneRequestedOpen;
            }
            else
            {
                _hasVisibilityIntent = true;
                _isPaneRequestedOpen = false;
                _isTemporarilyHiddenForView = false;
            }
            Instance?.ClearVisualization();
            pane.Hide();
            Logger.Write(preserveVisibilityIntent
                ? "Iso panel temporarily hidden due to view change."
                : "Iso panel closed.");
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Debug);
        }
    }

    /// <summary>
    /// True for a project (not family) document whose active graphical view is a working view,
    /// while the host is available.
    /// </summary>
    private static bool CanShowInActiveView(UIApplication? uiApplication)
    {
        var document = uiApplication?.ActiveUIDocument;
        return document?.Document is not null
               && SOLRONIXAccess.IsAvailable
               && !document.Document.IsFamilyDocument
               && WorkingViewService.IsWorkingView(document.ActiveGraphicalView);
    }
}
