/*
 * Loads the visible spools into the list and shuts the pane down. RequestReload bumps
 * DocumentRevision, cancels queued requests, puts the view model into reload state and raises the
 * load command. LoadVisibleSpools then loads the spools for a UIApplication, fills the list,
 * reapplies the search filter and restores remembered or edited selections. Tree selection changes
 * made here are wrapped in _ignoreTreeSelectionChanged so they don't echo back as user clicks.
 * Shutdown tears down the events and static state, so later notifications find no instance.
 */
using SOLRONIX.Features.Spools.Models;
using SOLRONIX.Features.Spools.Services;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using SOLRONIX.Application.Integration;
using SOLRONIX.Infrastructure.Logging;
using Autodesk.Revit.UI;
using SOLRONIX.Features.Isometrics.Controls;
using SOLRONIX.Features.Isometrics.Revit;
using SOLRONIX.Revit.WorkingViews.Visualization;

namespace SOLRONIX.Features.Isometrics.Views;

public partial class IsoPane
{
    /// <summary>
    /// Busy while the export coordinator reports work or the panel is writing to the model.
    /// </summary>
    internal bool IsBusy => _exportCoordinator?.IsBusy == true || IsWritingModel;

    /// <summary>
    /// Counts as open only once an open/closed wish has been recorded and that wish was to open.
    /// </summary>
    internal static bool IsRequestedOpen => _hasVisibilityIntent && _isPaneRequestedOpen;

    /// <summary>
    /// Cancels all queued requests, makes the coordinator drop its context, and clears the reload
    /// flag so a reload is allowed again.
    /// </summary>
    internal void CancelWork()
    {
        _workHandler?.CancelPending();
        _selectionHandler?.CancelPending();
        _spoolActionHandler?.CancelPending();
        _spoolSaveHandler?.CancelPending();
        _exportCoordinator?.InvalidateContext();
        _reloadPending = false;
    }

    internal static void Shutdown(UIApplication? context, bool applicationShutdown)
    {
        IsoPane? instance = Instance;
        if (instance is null)
            return;
        // Outside application shutdown, the pane refuses to close during active export work, and
        // the exception reaches the caller.
        if (!applicationShutdown && instance.IsBusy)
            throw new InvalidOperationException("SOLRONIX still has active export work.");
        if (context is not null && DockablePane.PaneExists(PaneId))
            context.GetDockablePane(PaneId).Hide();
        instance.CancelWork();
        // A highlight left in the model is reset directly, but only when the bound document is
        // still valid and active. This step is skipped on application shutdown.
        if (!applicationShutdown
            && instance.SourceDocument?.IsValidObject == true
            && ReferenceEquals(context?.ActiveUIDocument?.Document, instance.SourceDocument)
            && (instance._visualizationRequested || instance._clearVisualizationPending))
            WorkingViewSelectionVisualizer.Apply(instance.SourceDocument, context!.ActiveUIDocument!.ActiveGraphicalView);
        instance._settingsAutoSave?.Dispose();
        instance._workEvent?.Dispose();
        instance._selectionEvent?.Dispose();
        instance._spoolActionEvent?.Dispose();
        instance._spoolSaveEvent?.Dispose();
        instance.ViewModel?.Dispose();
        instance.DataContext = null;
        instance.SourceDocument = null;
        // Static state is reset so a new pane starts with no open wish and no working view.
        _lastUiApplication = null;
        _hasVisibilityIntent = false;
        _isPaneRequestedOpen = false;
        _isTemporarilyHiddenForView = false;
        _wasWorkingViewActive = false;
        // With Instance null, every static notification returns early.
        Instance = null;
    }

    private void EnsureInitialLoad()
    {
        // Lazy-load the editor data when the panel becomes available.
        if (_wasWorkingViewActive && !_hasLoadedSpools)
            RequestReload();
    }

    /// <summary>
    /// Starts a reload through the work event. It does nothing if the host is unavailable, this
    /// pane is no longer the instance, there is no working view or document, a reload is already
    /// pending, or an export is running.
    /// </summary>
    private void RequestReload(bool preserveVisualization = false)
    {
        if (!SOLRONIXAccess.IsAvailable || !ReferenceEquals(Instance, this))
            return;
        if (!_wasWorkingViewActive || SourceDocument is null || _reloadPending || ViewModel.IsExportRunning)
            return;
        Logger.Write("Reload of visible spools requested.");
        // Contexts captured before the reload now hold an older revision.
        DocumentRevision++;
        CancelPendingRequests();
        _hasLoadedSpools = false;
        _reloadPending = true;
        ClearNativeTreeSelection();
        // A reload after an edit keeps the highlight, while a normal reload clears it.
        if (!preserveVisualization)
            ClearVisualization();
        ViewModel.BeginReload();
        UpdateSpoolEditorButtons();
        _workHandler.SetCommand(IsoRevitEventHandler.Command.LoadVisibleSpools);
        ExternalEventRequest requestResult = _workEvent.Raise();
        Logger.Write($"Spool reload request passed to Revit. Status={requestResult}.", LogLevel.Debug);
        // If Revit won't queue the load, the pane goes back to a loaded state with an error, so
        // the reload button works again instead of staying disabled.
        if (requestResult is not ExternalEventRequest.Accepted and not ExternalEventRequest.Pending)
        {
            _workHandler.CancelPending();
            _hasLoadedSpools = true;
            _reloadPending = false;
            ViewModel.CompleteReload(null, Infrastructure.Localization.LocalizationService.GetString("Iso_ReloadFailed"));
            UpdateSpoolEditorButtons();
            Logger.Write("Spool reload request was rejected by Revit.", LogLevel.Error);
        }
    }

    /// <summary>
    /// Runs at ApplicationIdle, only if the context captured now is still current. It reloads while
    /// keeping the highlight, so the edited spool can be selected and expanded afterwards.
    /// </summary>
    internal void ScheduleSpoolReloadAfterEdit(string pipingSystemUniqueId, string spoolName)
    {
        IsoRequestContext context = CaptureRequestContext();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            if (!context.IsCurrent(this))
                return;
            _spoolSystemToRestoreAfterReload = pipingSystemUniqueId;
            _spoolNameToRestoreAfterReload = spoolName;
            _expandSpoolAfterReload = true;
            RequestReload(preserveVisualization: true);
        }));
    }

    /// <summary>
    /// Loads spools for the active document and times each step into the performance log. An
    /// exception becomes the error text passed with a null list instead of propagating.
    /// </summary>
    internal void LoadVisibleSpools(UIApplication? uiApplication)
    {
        using var performance = new PerformanceLog("Load spool list and update synchronously");
        List<SpoolElement>? spools = null;
        string? error = null;
        try
        {
            using (performance.Measure("Spools: load model data total (including subphases)"))
                spools = SpoolLoadingService.LoadVisibleSpools(uiApplication, performance) ?? [];
        }
        catch (Exception ex)
        {
            error = ex.Message;
            Logger.Write(ex);
        }

        // The load flags are cleared even after an error, so the panel never stays in reload
        // state.
        _reloadPending = false;
        _hasLoadedSpools = true;
        _ignoreTreeSelectionChanged = true;
        try
        {
            using (performance.Measure($"Spool list: update ViewModel and bindings (Spools={spools?.Count ?? 0})"))
                ViewModel.CompleteReload(spools, error);
        }
        finally
        {
            _ignoreTreeSelectionChanged = false;
        }
        using (performance.Measure("Spool list: clear previous tree selection"))
            ClearNativeTreeSelection();
        // The search filter is reapplied to the reloaded items.
        using (performance.Measure("Spool list: update search filter"))
            RefreshSpoolFilter();

        // The selection remembered before an outside change is restored first; the edited-spool
        // target below then overrides it.
        using (performance.Measure("Spool list: restore selection after reload"))
            RestoreSelectionAfterReload();
        if (_expandSpoolAfterReload)
        {
            using (performance.Measure("Spool list: select, expand and scroll to edited spool"))
            {
                // The edited spool is found by piping system unique id. When the id is empty or
                // not found, it falls back to an exact name match. The targets are cleared either
                // way.
                SpoolElement? spool = ViewModel.SpoolElements.FirstOrDefault(spool =>
                    !string.IsNullOrWhiteSpace(_spoolSystemToRestoreAfterReload)
                    && string.Equals(spool.PipingSystem?.UniqueId, _spoolSystemToRestoreAfterReload, StringComparison.Ordinal));
                spool ??= ViewModel.SpoolElements.FirstOrDefault(spool =>
                    string.Equals(spool.Name, _spoolNameToRestoreAfterReload, StringComparison.Ordinal));
                _spoolSystemToRestoreAfterReload = null;
                _spoolNameToRestoreAfterReload = null;
                _expandSpoolAfterReload = false;
                if (spool is not null)
                {
                    ViewModel.SelectSpool(spool, visibleSpools: GetVisibleSpools());
                    SelectTreeItem(spool, null, expandRoot: true);
                }
            }
        }
        using (performance.Measure("Spool list: update buttons"))
            UpdateSpoolEditorButtons();
        Logger.Write(
            error is null
                ? $"Visible spools reloaded. Spools={spools?.Count ?? 0}."
                : "Visible spools could not be fully loaded.",
            error is null ? LogLevel.Info : LogLevel.Warning);
    }

    /// <summary>
    /// An empty or whitespace search shows everything. Otherwise a root spool stays visible when
    /// its name, or any sub-spool name, contains the text, ignoring case; for example, "ab" keeps
    /// "SP-AB-01". Non-spool items are hidden while a search is active.
    /// </summary>
    private void RefreshSpoolFilter()
    {
        ICollectionView? view = CollectionViewSource.GetDefaultView(ViewModel.SpoolElements);
        if (view is null)
            return;

        view.Filter = item =>
        {
            if (string.IsNullOrWhiteSpace(_spoolSearchText))
                return true;
            if (item is not SpoolElement spool)
                return false;
            return spool.Name?.IndexOf(_spoolSearchText, StringComparison.OrdinalIgnoreCase) >= 0
                || spool.SubSpools.Any(subSpool => subSpool.Name?.IndexOf(_spoolSearchText, StringComparison.OrdinalIgnoreCase) >= 0);
        };
        view.Refresh();
    }

    private List<SpoolElement> GetVisibleSpools() => SpoolTreeSelection.GetVisibleSpools(SpoolList);

    /// <summary>
    /// Selects the spool or sub-spool picked in the model. The root spool is resolved first,
    /// because a sub-spool is shown under it.
    /// </summary>
    internal void SelectPickedSpool(object? pickedItem)
    {
        if (pickedItem is null)
            return;
        SpoolElement? root = pickedItem as SpoolElement ?? ViewModel.FindParentSpool(pickedItem as SubSpoolElement);
        if (root is null)
            return;
        // Clearing the search filter is allowed only when it actually excludes the picked spool.
        if (!GetVisibleSpools().Contains(root))
            SpoolSearchBox.Text = string.Empty;
        ClearNativeTreeSelection();
        if (pickedItem is SubSpoolElement subSpool)
            ViewModel.SelectSubSpool(subSpool);
        else
            ViewModel.SelectSpool(root, visibleSpools: GetVisibleSpools());
        SelectTreeItem(root, pickedItem as SubSpoolElement);
        VisualizeSelection();
        UpdateSpoolEditorButtons();
    }

    /// <summary>
    /// Selects an item in the tree without the selection handler reacting. The flag is reset in
    /// finally even if the selection throws.
    /// </summary>
    private void SelectTreeItem(SpoolElement rootSpool, SubSpoolElement? subSpool, bool expandRoot = false)
    {
        _ignoreTreeSelectionChanged = true;
        try
        {
            SpoolTreeSelection.SelectItem(SpoolList, rootSpool, subSpool, expandRoot);
        }
        finally
        {
            _ignoreTreeSelectionChanged = false;
        }
    }

    private void ClearNativeTreeSelection()
    {
        _ignoreTreeSelectionChanged = true;
        try
        {
            SpoolTreeSelection.ClearSelection(SpoolList);
        }
        finally
        {
            _ignoreTreeSelectionChanged = false;
        }
    }
}
