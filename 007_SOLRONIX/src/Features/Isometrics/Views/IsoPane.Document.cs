/*
 * Ties the panel to one Revit document and keeps its spool data in step with it. EnsureDocument
 * rebinds when the active document differs. Both a rebind and an outside model change go through
 * InvalidateSpoolData, which bumps DocumentRevision, cancels queued requests on all four handlers
 * and resets the tree. SourceDocument and DocumentRevision together form the request context that
 * deferred UI work captures, so anything captured before an invalidation holds an older revision.
 * Before an outside change clears the list, the current selection is remembered by unique ids so
 * it can be restored after the next load.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Features.Isometrics.Models;
using SOLRONIX.Features.Isometrics.Revit;
using SOLRONIX.Features.Spools.Models;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.WorkingViews;
using SOLRONIX.Revit.WorkingViews.Caching;

namespace SOLRONIX.Features.Isometrics.Views;

public partial class IsoPane
{
    internal Document? SourceDocument { get; private set; }
    /// <summary>
    /// Incremented on every invalidation and every reload, and captured into request contexts by
    /// CaptureRequestContext.
    /// </summary>
    internal long DocumentRevision { get; private set; }
    /// <summary>
    /// NotifyDocumentChanged ignores model changes while this is true, so the panel's own writes
    /// don't invalidate its data.
    /// </summary>
    internal bool IsWritingModel { get; set; }

    /// <summary>
    /// Spool actions need four things: an active working view, a finished load, no reload in flight
    /// and a bound document. Every editing handler and UpdateSpoolEditorButtons gate on this.
    /// </summary>
    private bool CanUseSpoolData => _wasWorkingViewActive && _hasLoadedSpools && !_reloadPending && SourceDocument is not null;

    internal IsoRequestContext CaptureRequestContext() => new(SourceDocument, DocumentRevision);

    /// <summary>
    /// Returns true only when the bound document changed, including a change to null. The caller
    /// then knows the data was already invalidated here.
    /// </summary>
    private bool EnsureDocument(UIApplication? app)
    {
        Document? activeDocument = app?.ActiveUIDocument?.Document;
        if (IsoRequestContext.IsSameDocument(SourceDocument, activeDocument))
            return false;
        SourceDocument = activeDocument;
        Logger.Write(activeDocument is null ? "Iso panel detached from closed document." : "Iso panel bound to active document.");
        // Restore targets and highlight flags belong to the previous document, so all of them are
        // dropped.
        ClearSelectionRestoration();
        _spoolSystemToRestoreAfterReload = null;
        _spoolNameToRestoreAfterReload = null;
        _expandSpoolAfterReload = false;
        _visualizationRequested = false;
        _clearVisualizationPending = false;
        InvalidateSpoolData();
        return true;
    }

    /// <summary>
    /// Within the same document a view change only marks the list stale, because a document switch
    /// was already handled inside EnsureDocument.
    /// </summary>
    public static void NotifyViewChanged(UIApplication app)
    {
        if (Instance is null)
            return;
        if (!Instance.EnsureDocument(app))
            Instance.ViewModel.MarkStale();
    }

    public static void NotifyDocumentChanged(Document document)
    {
        IsoPane? instance = Instance;
        // Changes made by the panel itself, and changes to other documents, are ignored.
        if (instance is null || instance.IsWritingModel || !IsoRequestContext.IsSameDocument(instance.SourceDocument, document))
            return;
        // Only a loaded list has a selection worth restoring after the coming reload.
        if (instance._hasLoadedSpools)
            instance.RememberSelectionForReload();
        Logger.Write("Iso panel data invalidated due to external model change.", LogLevel.Debug);
        instance._spoolSystemToRestoreAfterReload = null;
        instance._spoolNameToRestoreAfterReload = null;
        instance._expandSpoolAfterReload = false;
        // A highlight that was requested must now be reset later, because the model changed under
        // it. The |= keeps a reset that was already pending.
        instance._clearVisualizationPending |= instance._visualizationRequested;
        instance._visualizationRequested = false;
        WorkingViewVisibilityCache.Invalidate(document);
        // The view model is cleared only while the working view is active; otherwise the existing
        // list is kept and marked stale.
        instance.InvalidateSpoolData(_wasWorkingViewActive);
    }

    public static void NotifyDocumentClosing(Document document)
    {
        IsoPane? instance = Instance;
        if (instance is null || !IsoRequestContext.IsSameDocument(instance.SourceDocument, document))
            return;
        // Binding to null drops the document reference and invalidates everything.
        instance.EnsureDocument(null);
    }

    private void CancelPendingRequests()
    {
        _workHandler.CancelPending();
        _selectionHandler.CancelPending();
        _spoolActionHandler.CancelPending();
        _spoolSaveHandler.CancelPending();
    }

    /// <summary>
    /// With clearViewModel false, the existing list stays visible but is marked stale. With true,
    /// the list is emptied and put back into reload state, with tree selection events suppressed so
    /// the clearing doesn't trigger highlight requests.
    /// </summary>
    private void InvalidateSpoolData(bool clearViewModel = true)
    {
        // Any request context captured before this point now holds an older revision.
        DocumentRevision++;
        _hasLoadedSpools = false;
        _reloadPending = false;
        CancelPendingRequests();
        _exportCoordinator.InvalidateContext();
        Logger.Write($"Iso panel data invalidated. Revision={DocumentRevision}, ClearViewModel={clearViewModel}.", LogLevel.Debug);
        if (!clearViewModel)
        {
            ViewModel.MarkStale();
            UpdateSpoolEditorButtons();
            return;
        }
        _ignoreTreeSelectionChanged = true;
        try
        {
            ViewModel.CompleteReload(null);
            ViewModel.BeginReload();
        }
        finally { _ignoreTreeSelectionChanged = false; }
        UpdateSpoolEditorButtons();
    }

    /// <summary>
    /// Called when a queued command cannot run. A failed load is marked finished with an error
    /// message so the reload button becomes usable again. A failed export or validation is reported
    /// to the export coordinator for its request.
    /// </summary>
    internal void RejectRequest(IsoRevitEventHandler.Command command, IsoExportRequest? exportRequest)
    {
        if (command == IsoRevitEventHandler.Command.LoadVisibleSpools)
        {
            _reloadPending = false;
            _hasLoadedSpools = true;
            ViewModel.CompleteReload(null, Infrastructure.Localization.LocalizationService.GetString("Iso_ReloadFailed"));
        }
        if (command is IsoRevitEventHandler.Command.Export or IsoRevitEventHandler.Command.ValidatePcfExport && exportRequest is not null)
        {
            OnPcfFailed(exportRequest, Infrastructure.Localization.LocalizationService.GetString("Iso_ViewChanged"));
        }
        UpdateSpoolEditorButtons();
    }

    /// <summary>
    /// Keeps the first snapshot only, so a second change before the reload can't overwrite it with
    /// a selection that may already be emptied.
    /// </summary>
    private void RememberSelectionForReload()
    {
        if (_selectedSystemsToRestore is not null)
            return;
        var selectedItems = ViewModel.GetSelectedExportItems();
        SubSpoolElement? selectedSubSpool = ViewModel.SelectedItem as SubSpoolElement;
        // When a sub-spool is selected, only its parent spool is remembered; otherwise all
        // selected spools are.
        IEnumerable<SpoolElement> spools = selectedSubSpool is not null ? [ViewModel.FindParentSpool(selectedSubSpool)] : selectedItems.OfType<SpoolElement>();
        // Spools are identified by their piping system's unique id. Spools whose system is missing
        // or no longer valid are skipped.
        _selectedSystemsToRestore = [.. spools.Where(spool => spool?.PipingSystem?.IsValidObject == true).Select(spool => spool.PipingSystem.UniqueId)];
        // The sub-spool is remembered as the set of its elements' unique ids, because the reloaded
        // list holds new objects.
        _selectedSubSpoolElementsToRestore = selectedSubSpool is null ? null : [.. selectedSubSpool.Elements.Cast<Element>()
            .Where(element => element?.IsValidObject == true).Select(element => element.UniqueId)];
    }

    /// <summary>
    /// Consumes the snapshot, clearing it first so it is used only once, and reselects matching
    /// spools in list order. The first match replaces the selection and later matches are added to
    /// it.
    /// </summary>
    private void RestoreSelectionAfterReload()
    {
        string[] systems = _selectedSystemsToRestore!;
        string[]? subElements = _selectedSubSpoolElementsToRestore;
        ClearSelectionRestoration();
        if (systems is null || systems.Length == 0)
            return;
        var selectedSpools = ViewModel.SpoolElements.Where(spool => spool.PipingSystem?.IsValidObject == true
            && systems.Contains(spool.PipingSystem.UniqueId)).ToList();
        for (int index = 0; index < selectedSpools.Count; index++)
            ViewModel.SelectSpool(selectedSpools[index], preserveExisting: index > 0, visibleSpools: GetVisibleSpools());
        SpoolElement? lastSpool = selectedSpools.LastOrDefault();
        if (lastSpool is null)
            return;
        // The sub-spool is matched on the last spool by exact equality of element-id sets. For
        // example, remembered {a,b} matches a sub-spool with elements b,a but not one with a,b,c.
        SubSpoolElement? subSpool = subElements is null ? null : lastSpool.SubSpools.FirstOrDefault(candidate =>
            new HashSet<string>(candidate.Elements.Cast<Element>().Where(element => element?.IsValidObject == true).Select(element => element.UniqueId)).SetEquals(subElements));
        if (subSpool is not null)
            ViewModel.SelectSubSpool(subSpool);
        // Selects the tree item and expands its root without firing the tree's selection handler.
        SelectTreeItem(lastSpool, subSpool, expandRoot: true);
    }

    private void ClearSelectionRestoration()
    {
        _selectedSystemsToRestore = null;
        _selectedSubSpoolElementsToRestore = null;
    }
}
