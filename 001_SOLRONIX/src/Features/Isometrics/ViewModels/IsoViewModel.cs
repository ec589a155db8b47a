/*
 * Tracks which spool rows are selected, what the parameter editor and diagnostics panel show, and
 * how each export request is progressing, for a WPF panel that binds to its collections and string
 * properties. Selection calls update the shared root list, the focused item and the Shift anchor,
 * then rebuild the parameter rows and recompute the diagnostics, in that order. Export callers go
 * through a Begin call, optional progress updates, then a completion or failure call. Each of
 * these writes status onto the requested items through SetItems before replacing the diagnostic
 * text. Background ISO runs sit in a dictionary keyed by request and in an observable list, and a
 * one-second timer refreshes their elapsed time only while any of them is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using SOLRONIX.Configuration;
using SOLRONIX.Features.Isometrics.Models;
using SOLRONIX.Features.Isometrics.Services;
using SOLRONIX.Features.Spools.Models;
using SOLRONIX.Features.Spools.ViewModels;
using Autodesk.Revit.DB;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using SOLRONIX.Infrastructure.Localization;

namespace SOLRONIX.Features.Isometrics.ViewModels;

/// <summary>
/// UI state for the ISO feature.
///
/// This class deliberately does not decide which Revit items are scanned or how files are
/// exported. Its responsibility is limited to maintaining a truthful representation of the
/// spool selection, export progress, and diagnostics currently displayed in the panel.
/// </summary>
public sealed class IsoViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// The anchor row for Shift range selection.
    /// </summary>
    private SpoolElement _selectionAnchor;

    /// <summary>
    /// The spool or sub-spool currently focused for parameters and diagnostics.
    /// </summary>
    private object _selectedItem;
    /// <summary>
    /// Started by BeginIsoProcess and stopped whenever no process in IsoProcesses is running, so it
    /// never ticks while idle.
    /// </summary>
    private readonly DispatcherTimer _isoProcessTimer;
    /// <summary>
    /// Placeholder for a parameter whose values differ across the source spools. The edit handler
    /// compares against it with ordinal equality to tell an untouched mixed row from a real edit.
    /// </summary>
    private readonly string _mixedParameterValue = LocalizationService.GetString("Iso_MixedParameterValue");
    /// <summary>
    /// Holds the root spools in the order they were added, not in display order;
    /// GetSelectedExportItems reorders them by SpoolElements. Every entry has IsMultiSelected set
    /// to true for as long as it stays in this list.
    /// </summary>
    private readonly List<SpoolElement> _selectedSpools = new();
    private string _diagnosticTitle = LocalizationService.GetString("Iso_NoSpoolSelected");
    private string _diagnosticStatus = LocalizationService.GetString("Iso_StatusReady");
    private string _diagnosticMessage = LocalizationService.GetString("Iso_SelectVisibleSpool");
    private string _diagnosticPath = string.Empty;
    /// <summary>
    /// Lets completion find a status row from its request. RemoveIsoProcess searches it by value
    /// instead, because the UI removes rows without knowing their request.
    /// </summary>
    private readonly Dictionary<IsoExportRequest, IsoProcessStatusItem> _isoProcessesByRequest = new();

    /// <summary>The current, possibly filtered, flattened rows shown by the DataGrid.</summary>
    public ObservableCollection<SpoolElement> SpoolElements { get; private set; } = new();

    /// <summary>
    /// Independent progress items for accepted isometric exports. These remain visible after
    /// the spool list is refreshed, because they describe background work rather than one row
    /// in the current DataGrid.
    /// </summary>
    public ObservableCollection<IsoProcessStatusItem> IsoProcesses { get; } = new();

    /// <summary>Validation issues reported for the current export.</summary>
    public ObservableCollection<IsoValidationIssue> ValidationIssues { get; } = new();

    /// <summary>Spool and sub-spool parameters shown for export preparation.</summary>
    public ObservableCollection<SpoolParameterViewItem> SpoolParameters { get; } = new();

    public IsoViewModel()
    {
        // A DispatcherTimer runs its ticks on the dispatcher of the thread that creates it, so
        // this view model must be built on the UI thread for the elapsed-time updates to reach
        // bound items.
        _isoProcessTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _isoProcessTimer.Tick += IsoProcessTimer_Tick;
    }

    /// <summary>Persisted export settings edited by the ISO panel controls.</summary>
    public IsoSettings Settings => SettingsManager.Iso;
    public void Dispose()
    {
        // The timer is stopped and unhooked first, so a pending tick cannot touch process rows
        // after they are cleared below.
        _isoProcessTimer.Stop();
        _isoProcessTimer.Tick -= IsoProcessTimer_Tick;
        // Parameter rows are unhooked before ClearSelection runs, so no late edit can write back
        // into spools during teardown.
        foreach (var item in SpoolParameters)
            item.PropertyChanged -= SpoolParameterViewItem_PropertyChanged;
        // The dictionary and list are simply emptied; running processes are not marked complete.
        _isoProcessesByRequest.Clear();
        IsoProcesses.Clear();
        ClearSelection();
        SpoolElements.Clear();
    }

    // True while an export or validation is running.
    public bool IsExportRunning { get; private set; }

    /// <summary>
    /// Number of independently selectable root spool rows in the current list, not the number
    /// of concrete Revit elements covered by those rows.
    /// </summary>
    public int SelectedRootSpoolCount => _selectedSpools.Count;

    /// <summary>
    /// The most recently activated UI item. It may be a root spool even when additional roots
    /// are multi-selected, or a sub-spool while its parent remains multi-selected.
    /// </summary>
    public object SelectedItem => _selectedItem;

    public string DiagnosticTitle
    {
        get => _diagnosticTitle;
        // Notifies on every assignment, with no equality check, so bound text refreshes even when
        // the same string is set again.
        private set
        {
            _diagnosticTitle = value;
            OnPropertyChanged();
        }
    }
    public string DiagnosticStatus
    {
        get => _diagnosticStatus;
        private set
        {
            _diagnosticStatus = value;
            OnPropertyChanged();
        }
    }
    public string DiagnosticMessage
    {
        get => _diagnosticMessage;
        private set
        {
            _diagnosticMessage = value;
            OnPropertyChanged();
        }
    }
    public string DiagnosticPath
    {
        get => _diagnosticPath;
        private set
        {
            _diagnosticPath = value;
            OnPropertyChanged();
        }
    }


    /// <summary>
    /// Reset selection, validation issues and diagnostics before the spool list is reloaded.
    /// </summary>
    public void BeginReload()
    {
        // Validation issues and selection are dropped before loading starts. Results and parameter
        // edits from the previous list therefore cannot remain visible while rows are replaced.
        ValidationIssues.Clear();
        ClearSelection();
        DiagnosticTitle = LocalizationService.GetString("Iso_SpoolList");
        DiagnosticStatus = LocalizationService.GetString("Iso_StatusLoading");
        DiagnosticMessage = LocalizationService.GetString("Iso_FindingVisibleSpools");
        DiagnosticPath = string.Empty;
    }


    /// <summary>
    /// Publish the reloaded spool rows and update summary diagnostics. An error message
    /// replaces the summary when scanning failed.
    /// </summary>
    public void CompleteReload(IEnumerable<SpoolElement> spools, string error)
    {
        // The selection is cleared again because the old SpoolElement instances are discarded.
        // IsoProcesses is left untouched, so background runs survive the reload.
        ClearSelection();
        // The collection is replaced rather than refilled, so the explicit notification that
        // follows is what makes the grid rebind. A null sequence yields an empty list.
        SpoolElements = new ObservableCollection<SpoolElement>(spools ?? Enumerable.Empty<SpoolElement>());
        OnPropertyChanged(nameof(SpoolElements));
        DiagnosticTitle = LocalizationService.GetString("Iso_SpoolList");
        // A blank or whitespace-only error counts as success. For example, an error of " " shows
        // the ready status and the found count.
        DiagnosticStatus = string.IsNullOrWhiteSpace(error) ? LocalizationService.GetString("Iso_StatusReady") : LocalizationService.GetString("Default_Title_Error");
        DiagnosticMessage = string.IsNullOrWhiteSpace(error) ? LocalizationService.GetString("Iso_VisibleSpoolsFound", SpoolElements.Count) : error;
        DiagnosticPath = string.Empty;
    }

    internal void CancelExport()
    {
        // After the reset, RefreshDiagnostic shows whatever status text SetItems last wrote on the
        // focused item.
        IsExportRunning = false;
        RefreshDiagnostic();
    }

    /// <summary>
    /// Mark the current list as no longer trustworthy when the active view signature changes.
    /// This is an explicit user decision aid; the panel does not automatically reload.
    /// </summary>
    public void MarkStale()
    {
        // Selection, rows, title and path are kept; only the issues, status and message change, so
        // the previous item stays identifiable.
        ValidationIssues.Clear();
        DiagnosticStatus = LocalizationService.GetString("Iso_RefreshRequired");
        DiagnosticMessage = LocalizationService.GetString("Iso_ViewChanged");
    }

    /// <summary>
    /// Update root spool selection. Simple click selects one spool; Ctrl toggles;
    /// Shift selects the visible range from the last anchor.
    /// </summary>
    public void SelectSpool(SpoolElement spool, bool controlPressed, bool shiftPressed, IList<SpoolElement> visibleSpools)
    {
        if (spool == null)
            return;

        // A null visible list falls back to every loaded row, so a Shift range then spans the
        // unfiltered list.
        visibleSpools ??= SpoolElements.ToList();
        // Shift only builds a range while the anchor is still in the visible list. If filtering
        // has hidden the anchor, the click falls through to Ctrl or plain-click handling.
        if (shiftPressed && _selectionAnchor != null && visibleSpools.Contains(_selectionAnchor))
        {
            // The anchor is sticky for repeated Shift selections, matching familiar DataGrid behavior.
            var anchor = _selectionAnchor;
            // Ctrl+Shift adds the range to the existing selection instead of replacing it.
            // ClearSelection also nulls the anchor, which is why the anchor was copied to a local
            // first.
            if (!controlPressed)
                ClearSelection();

            // Example: an anchor at index 5 and a clicked row at index 2 give first 2 and last 5.
            // Rows 2 to 5 are selected, whichever direction the user clicked.
            int first = Math.Min(visibleSpools.IndexOf(anchor), visibleSpools.IndexOf(spool));
            int last = Math.Max(visibleSpools.IndexOf(anchor), visibleSpools.IndexOf(spool));
            // AddSpool skips rows already selected, so overlapping Ctrl+Shift ranges never
            // duplicate entries.
            for (int i = first; i <= last; i++)
                AddSpool(visibleSpools[i]);
            _selectionAnchor = anchor;
        }
        else if (controlPressed)
        {
            // Ctrl toggles a root row and makes it the anchor for a later Shift action.
            if (_selectedSpools.Contains(spool))
            {
                // Removing the row directly, rather than through ClearSelection, keeps the other
                // selected roots intact.
                _selectedSpools.Remove(spool);
                spool.IsMultiSelected = false;
            }
            else
            {
                AddSpool(spool);
            }
            // The anchor moves to the clicked row even when that row was just deselected.
            _selectionAnchor = spool;
        }
        else
        {
            ClearSelection();
            AddSpool(spool);
            _selectionAnchor = spool;
        }

        // A newly added row becomes the focus. Removing one falls back to the last remaining row.
        _selectedItem = _selectedSpools.Contains(spool)
            ? spool
            : _selectedSpools.LastOrDefault();

        // Parameter rows are rebuilt from the new source spools before the diagnostics are
        // recomputed from the new focus.
        UpdateSpoolParameters();
        RefreshDiagnostic();
    }

    /// <summary>
    /// Sub-spools deliberately win over multi-selection because they are precise element
    /// subsets and remain single-select. Selecting one intentionally clears any root selection,
    /// otherwise export commands would have two conflicting item collections.
    /// </summary>
    public void SelectSubSpool(SubSpoolElement subSpool)
    {
        // With no roots selected, GetSelectedExportItems falls back to this single sub-spool.
        // GetParameterSourceSpools then falls back to its parent row.
        ClearSelection();
        _selectedItem = subSpool;
        UpdateSpoolParameters();
        RefreshDiagnostic();
    }

    /// <summary>
    /// Make row-level action buttons respect the same selection semantics as main-row
    /// context menus. If the user right-clicks a row outside the DataGrid multi-selection,
    /// select that row first; otherwise preserve the whole selection and target that row.
    /// </summary>
    public void EnsureActionSelection(object clickedItem)
    {
        if (clickedItem is SpoolElement spool)
        {
            // A row outside the current selection is selected on its own, replacing the existing
            // selection.
            if (!_selectedSpools.Contains(spool))
            {
                // Re-use the normal selection path so parameters and diagnostics stay in sync.
                SelectSpool(spool, false, false, SpoolElements.ToList());
            }
            else
            {
                // Only the focus moves here; the selection is kept, so the action still applies to
                // every selected row.
                _selectedItem = spool;
                UpdateSpoolParameters();
            }
        }
        else if (clickedItem is SubSpoolElement subSpool && _selectedItem != subSpool)
        {
            SelectSubSpool(subSpool);
        }

        // Runs on every path, so the SelectSpool path refreshes twice. Each refresh also clears
        // ValidationIssues.
        RefreshDiagnostic();
    }

    /// <summary>The only selected root spool when it is also focused; otherwise null.</summary>
    public SpoolElement GetSingleSelectedRootSpool()
    {
        // The count rules out multi-selection, and the type test rules out a focused sub-spool
        // with no roots selected.
        return _selectedSpools.Count == 1 && _selectedItem is SpoolElement spool ? spool : null;
    }

    /// <summary>Find the owning root spool for a sub-spool row by identity, not display name.</summary>
    public SpoolElement FindParentSpool(SubSpoolElement subSpool)
    {
        // Returns the first loaded row whose SubSpools contain the sub-spool. It returns null for
        // null input, or when no current row holds it, such as after a reload replaced the list.
        return subSpool == null
            ? null
            : SpoolElements.FirstOrDefault(spool => spool.SubSpools.Contains(subSpool));
    }

    /// <summary>
    /// Selected export rows in display order. Multi-selected roots are returned whole even
    /// when a sub-spool inside them remains focused for parameter editing.
    /// </summary>
    public List<object> GetSelectedExportItems()
    {
        // Filtering SpoolElements gives display order regardless of click order. Selected roots
        // that are no longer in SpoolElements are dropped.
        if (_selectedSpools.Count > 0)
            return SpoolElements.Where(_selectedSpools.Contains).Cast<object>().ToList();

        // With no roots selected, the focused sub-spool alone is the export item.
        return _selectedItem == null
            ? new List<object>()
            : new List<object> { _selectedItem };
    }

    /// <summary>
    /// One element group per exported item. Null elements are removed and empty groups
    /// are dropped.
    /// </summary>
    public List<List<Element>> GetSelectedElementGroups()
    {
        return GetSelectedExportItems()
            .Select(item =>
            {
                // Any item that is neither a spool nor a sub-spool produces an empty group, which
                // the filter below removes. The result can therefore hold fewer groups than there
                // are export items.
                return item is SpoolElement spool
                    ? spool.Elements.Cast<Element>().Where(element => element != null).ToList()
                    : item is SubSpoolElement subSpool
                        ? subSpool.Elements.Cast<Element>().Where(element => element != null).ToList()
                        : new List<Element>();
            })
            .Where(group => group.Count > 0)
            .ToList();
    }

    /// <summary>All selected elements, without duplicate element ids.</summary>
    public List<Element> GetSelectedElements()
    {
        // Keeps the first element seen for each Id, so an element shared by two selected spools is
        // counted once. GetSelectionInformation uses this count for multi-selection.
        return GetSelectedElementGroups()
            .SelectMany(group => group)
            .GroupBy(element => element.Id)
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Mark the requested items as running and show the export progress in the diagnostics.
    /// </summary>
    public void BeginExport(IsoExportRequest request)
    {
        ValidationIssues.Clear();
        IsExportRunning = true;
        // With ISO generation the remembered folder is the ISO output folder; otherwise it is the
        // folder that contains the PCF file.
        string outputFolder = request.GenerateIso
            ? request.IsoOutputFolder
            : Path.GetDirectoryName(request.PcfPath);
        // Every requested item gets export status 1 and the running text. SetItems ignores items
        // that are not SpoolExportItem.
        SetItems(request.Items, 1, LocalizationService.GetString("Iso_StatusRunning"), request.GenerateIso
            ? LocalizationService.GetString("Iso_CreatingPcfAndIso")
            : LocalizationService.GetString("Iso_CreatingPcf"), request.PcfPath, outputFolder);
        // request.Items must be non-empty, because the single-item branch reads Items[0].
        DiagnosticTitle = request.Items.Count > 1
            ? LocalizationService.GetString("Iso_SelectedSpools", request.Items.Count)
            : IsoExportNaming.GetItemName(request.Items[0]);
        DiagnosticStatus = LocalizationService.GetString("Iso_StatusRunning");
        DiagnosticMessage = request.GenerateIso
            ? LocalizationService.GetString("Iso_CreatingPcfBeforeIsogen")
            : LocalizationService.GetString("Iso_CreatingPcf");
        DiagnosticPath = request.PcfPath;
    }

    public void BeginValidation(IsoExportRequest request)
    {
        // Unlike BeginExport, no status is written onto the items, so rows keep their previous
        // export state while the check runs.
        ValidationIssues.Clear();
        IsExportRunning = true;
        DiagnosticTitle = request.Items.Count > 1
            ? LocalizationService.GetString("Iso_SelectedSpools", request.Items.Count)
            : IsoExportNaming.GetItemName(request.Items[0]);
        DiagnosticStatus = LocalizationService.GetString("Iso_StatusChecking");
        DiagnosticMessage = LocalizationService.GetString("Iso_CheckingSpool");
        DiagnosticPath = string.Empty;
    }

    public void SetValidationIssues(IEnumerable<IsoValidationIssue> issues)
    {
        // Replaces the list rather than appending to it; a null sequence just empties it. Any
        // later selection change clears the list again through RefreshDiagnostic.
        ValidationIssues.Clear();
        foreach (var issue in issues ?? Enumerable.Empty<IsoValidationIssue>())
            ValidationIssues.Add(issue);
    }

    public void UpdateExportProgress(IsoExportRequest request, string status, string message, string path)
    {
        string outputFolder = request.GenerateIso
            ? request.IsoOutputFolder
            : Path.GetDirectoryName(request.PcfPath);
        // May be called many times during one export. Item paths always come from the request,
        // while the diagnostic path is whatever the caller passes.
        SetItems(request.Items, 1, status, message, request.PcfPath, outputFolder);
        DiagnosticStatus = status;
        DiagnosticMessage = message;
        DiagnosticPath = path;
    }

    /// <summary>
    /// Publish an ISO process independently from the DataGrid. Reloading spools replaces
    /// SpoolElements, but the request remains in IsoProcesses until it is removed.
    /// Duplicate BeginIsoProcess calls for the same request are ignored.
    /// </summary>
    public void BeginIsoProcess(IsoExportRequest request)
    {
        // Whether a request counts as a duplicate depends on the dictionary's key equality for
        // IsoExportRequest.
        if (request == null || _isoProcessesByRequest.ContainsKey(request))
            return;

        string title = request.Items.Count > 1
            ? LocalizationService.GetString("Iso_BatchTitle", request.Items.Count)
            : IsoExportNaming.GetItemName(request.Items[0]);
        var process = new IsoProcessStatusItem(
            title,
            request.IsoOutputFolder,
            LocalizationService.GetString("Iso_StatusRunning"),
            LocalizationService.GetString("Iso_RunningIsogen"));
        _isoProcessesByRequest.Add(request, process);
        IsoProcesses.Add(process);
        // Refreshing once here shows an elapsed time straight away, before the first timer tick a
        // second later.
        process.RefreshElapsed();
        if (!_isoProcessTimer.IsEnabled)
            _isoProcessTimer.Start();
    }

    public void CompleteIsoProcess(IsoExportRequest request, IsoExportResultStatus resultStatus, string message)
    {
        // A request that was never begun, or whose row the user already removed, is ignored.
        if (request == null || !_isoProcessesByRequest.TryGetValue(request, out IsoProcessStatusItem process))
            return;

        // Warning maps to the warning title; every result other than Success or Warning maps to
        // the error title.
        string status = LocalizationService.GetString(resultStatus switch
        {
            IsoExportResultStatus.Success => "Iso_StatusSuccess",
            IsoExportResultStatus.Warning => "Default_Title_Warning",
            _ => "Default_Title_Error"
        });

        // The finished process stays in both collections until RemoveIsoProcess is called; only
        // the timer may stop here.
        process.Complete(resultStatus, status, message);
        StopIsoProcessTimerWhenIdle();
    }

    public void RemoveIsoProcess(IsoProcessStatusItem process)
    {
        if (process == null)
            return;

        IsoProcesses.Remove(process);
        // Reverse lookup by reference. When nothing matches, FirstOrDefault returns a default pair
        // whose Key is null, which the check below handles.
        var request = _isoProcessesByRequest
            .FirstOrDefault(entry => ReferenceEquals(entry.Value, process))
            .Key;
        if (request != null)
            _isoProcessesByRequest.Remove(request);

        StopIsoProcessTimerWhenIdle();
    }

    /// <summary>
    /// Show the outcome of service-side PCF/ISO work on the exported items and in the
    /// diagnostics.
    /// </summary>
    public void CompleteExport(IsoExportRequest request, IsoExportResultStatus resultStatus, string message, string path)
    {
        IsExportRunning = false;
        // Success gives item status 3; Warning and every other result give 2, the same value the
        // failure paths write.
        int status = resultStatus == IsoExportResultStatus.Success ? 3 : 2;
        string statusText = LocalizationService.GetString(resultStatus switch
        {
            IsoExportResultStatus.Success => "Iso_StatusSuccess",
            IsoExportResultStatus.Warning => "Default_Title_Warning",
            _ => "Default_Title_Error"
        });
        string outputFolder = request.GenerateIso
            ? request.IsoOutputFolder
            : Path.GetDirectoryName(request.PcfPath);
        // Items record the request's PCF path and derived output folder, which GetOutputFolder and
        // GetPath later read for row actions.
        SetItems(request.Items, status, statusText, message, request.PcfPath, outputFolder);
        DiagnosticTitle = request.Items.Count > 1
            ? LocalizationService.GetString("Iso_BatchTitle", request.Items.Count)
            : IsoExportNaming.GetItemName(request.Items[0]);
        DiagnosticStatus = statusText;
        DiagnosticMessage = message;
        DiagnosticPath = path;
    }

    public void CompleteValidationFailure(IsoExportRequest request, string message)
    {
        // SetItems receives null paths here, so each item keeps its last PCF path and output
        // folder.
        IsExportRunning = false;
        string title = LocalizationService.GetString("Default_Title_Error");
        SetItems(request.Items, 2, title, message, null, null);
        DiagnosticTitle = request.Items.Count > 1
            ? LocalizationService.GetString("Iso_BatchTitle", request.Items.Count)
            : IsoExportNaming.GetItemName(request.Items[0]);
        DiagnosticStatus = title;
        DiagnosticMessage = message;
        DiagnosticPath = string.Empty;
    }

    /// <summary>Local failure before work is accepted; no background export request is pending.</summary>
    public void SetImmediateError(IList<object> items, string message)
    {
        // Leaves IsExportRunning, the title and the path unchanged; only the listed items, the
        // status and the message change.
        ValidationIssues.Clear();
        SetItems(items, 2, LocalizationService.GetString("Default_Title_Error"), message, null, null);
        DiagnosticStatus = LocalizationService.GetString("Default_Title_Error");
        DiagnosticMessage = message;
    }

    /// <summary>Return the remembered output folder for opening a folder from row actions.</summary>
    public string GetOutputFolder(object item)
    {
        // Items that are not SpoolExportItem yield an empty string rather than null.
        return item is SpoolExportItem export ? export.LastOutputFolder : string.Empty;
    }

    /// <summary>
    /// Reset all multi-selection flags, the focused item, the anchor and the parameter list.
    /// </summary>
    public void ClearSelection()
    {
        // Flags are reset before the list is cleared, so no row keeps appearing selected.
        foreach (var spool in _selectedSpools)
            spool.IsMultiSelected = false;

        _selectedSpools.Clear();
        _selectedItem = null;
        _selectionAnchor = null;
        ClearSpoolParameters();
    }

    private void AddSpool(SpoolElement spool)
    {
        // Makes adding a row idempotent, so the range and Ctrl paths can call it freely.
        if (_selectedSpools.Contains(spool))
            return;

        _selectedSpools.Add(spool);
        spool.IsMultiSelected = true;
    }

    private List<SpoolElement> GetParameterSourceSpools()
    {
        // Returns a copy, so the edit handler iterates a fixed list even if the selection changes
        // during the writes.
        if (_selectedSpools.Count > 0)
            return _selectedSpools.ToList();

        // The as cast yields null for anything that is not a sub-spool, which gives an empty
        // source list.
        var parentSpool = FindParentSpool(_selectedItem as SubSpoolElement);
        return parentSpool == null
            ? new List<SpoolElement>()
            : new List<SpoolElement> { parentSpool };
    }

    private void ClearSpoolParameters()
    {
        foreach (var parameter in SpoolParameters)
            parameter.PropertyChanged -= SpoolParameterViewItem_PropertyChanged;

        SpoolParameters.Clear();
    }

    /// <summary>
    /// Show editable parameters for the active export item. Multi-selected roots are matched
    /// by parameter; differing or missing values are shown as mixed.
    /// </summary>
    private void UpdateSpoolParameters()
    {
        // Old rows are unhooked first, so their handlers cannot write into spools from the new
        // selection.
        ClearSpoolParameters();

        var sourceSpools = GetParameterSourceSpools();
        // Only the first spool's parameters define the rows; a parameter present only on other
        // spools is not shown.
        if (sourceSpools.Count == 0 || sourceSpools[0].Parameters == null)
            return;

        foreach (var templateParameter in sourceSpools[0].Parameters)
        {
            var matchingParameters = sourceSpools
                .Select(spool => spool.Parameters?.FirstOrDefault(parameter => parameter.Parameter == templateParameter.Parameter))
                .Where(parameter => parameter != null)
                .ToList();

            // Example: three spools where two have the parameter give 2 matches against 3 sources,
            // so the row is mixed. Values "A", "A", "B" have two distinct entries, so
            // Skip(1).Any() is true. Null values count as empty strings.
            bool hasDifferentValues = matchingParameters.Count != sourceSpools.Count
                || matchingParameters.Select(parameter => parameter.Value ?? string.Empty).Distinct(StringComparer.Ordinal).Skip(1).Any();
            // A row is editable only when every source spool has the parameter and every match is
            // editable.
            bool isEditable = matchingParameters.Count == sourceSpools.Count && matchingParameters.All(parameter => parameter.IsEditable);
            var viewItem = new SpoolParameterViewItem
            {
                Parameter = templateParameter.Parameter,
                Value = hasDifferentValues ? _mixedParameterValue : matchingParameters.FirstOrDefault()?.Value ?? string.Empty,
                IsEditable = isEditable,
                IsMixed = hasDifferentValues
            };
            // The handler is attached after the initializer has set Value, so building the row
            // never triggers a write-back.
            viewItem.PropertyChanged += SpoolParameterViewItem_PropertyChanged;
            SpoolParameters.Add(viewItem);
        }
    }

    /// <summary>
    /// Push editable parameter edits back to every source spool. Non-editable rows and an
    /// unchanged mixed placeholder deliberately have no model effect.
    /// </summary>
    private void SpoolParameterViewItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only Value changes on editable rows are pushed; other property changes, including
        // IsMixed, are ignored.
        if (e.PropertyName != nameof(SpoolParameterViewItem.Value)
            || sender is not SpoolParameterViewItem viewItem
            || !viewItem.IsEditable)
            return;
        // Stops the placeholder text itself from being written into spools when a mixed row is
        // committed unchanged.
        if (viewItem.IsMixed && string.Equals(viewItem.Value, _mixedParameterValue, StringComparison.Ordinal))
            return;

        // Sources are read again at edit time, so the value goes to the current selection. Each
        // spool's own parameter is checked before writing.
        foreach (var spool in GetParameterSourceSpools())
        {
            var parameter = spool.Parameters?.FirstOrDefault(candidate => candidate.Parameter == viewItem.Parameter);
            if (parameter != null && parameter.IsEditable)
                parameter.Value = viewItem.Value;
        }

        // After a real edit every source holds the same value, so the row leaves the mixed state.
        // This IsMixed change does not re-enter the write path.
        if (viewItem.IsMixed)
            viewItem.IsMixed = false;
    }


    /// <summary>
    /// Summarize the current active item after a selection change. This does not
    /// scan Revit for parameter completeness; that detailed diagnosis belongs to PCF export.
    /// </summary>
    private void RefreshDiagnostic()
    {
        // Issues are cleared on every selection change, so results from SetValidationIssues last
        // only until the next click.
        ValidationIssues.Clear();
        var exportItems = GetSelectedExportItems();
        if (exportItems.Count == 0)
        {
            DiagnosticTitle = LocalizationService.GetString("Iso_NoSpoolSelected");
            DiagnosticStatus = LocalizationService.GetString("Iso_StatusReady");
            DiagnosticMessage = LocalizationService.GetString("Iso_SelectVisibleSpool");
            DiagnosticPath = string.Empty;
            return;
        }

        // When nothing is focused, the last item in display order drives the status, message and
        // path.
        object activeItem = _selectedItem ?? exportItems.Last();
        DiagnosticTitle = exportItems.Count > 1
            ? LocalizationService.GetString("Iso_SelectedSpools", exportItems.Count)
            : IsoExportNaming.GetItemName(activeItem);
        DiagnosticStatus = GetStatus(activeItem);
        DiagnosticMessage = GetSelectionInformation(exportItems, activeItem);
        DiagnosticPath = GetPath(activeItem);
    }
    private string GetSelectionInformation(List<object> items, object focus)
    {
        // The element count is deduplicated across the selected spools, while the item count is
        // the number of selected rows.
        if (items.Count > 1)
        {
            return LocalizationService.GetString("Iso_MultipleSelectionInfo",
                GetSelectedElements().Count, items.Count);
        }

        string focusMessage = GetMessage(focus);
        if (focus is SpoolElement spool)
        {
            // The item's last export diagnostic, if any, is appended after the element and
            // sub-spool summary.
            string summary = LocalizationService.GetString("Iso_SpoolSelectionInfo", spool.Elements.Size, spool.SubSpools.Count);
            return string.IsNullOrWhiteSpace(focusMessage) ? summary : summary + " " + focusMessage;
        }

        if (focus is SubSpoolElement subSpool)
        {
            var parent = FindParentSpool(subSpool);
            // A sub-spool without a loaded parent shows only its element count, because there is
            // no parent name to show.
            string summary = parent == null
                ? LocalizationService.GetString("Iso_ElementCount", subSpool.Elements.Size)
                : LocalizationService.GetString("Iso_SubSpoolSelectionInfo", subSpool.Elements.Size, parent.Name);
            return string.IsNullOrWhiteSpace(focusMessage) ? summary : summary + " " + focusMessage;
        }

        return focusMessage;
    }

    private static void SetItems(IEnumerable<object> items, int exportStatus, string status, string message, string pcfPath, string outputFolder)
    {
        foreach (var item in items ?? Enumerable.Empty<object>())

        {
            // Only SpoolExportItem rows record status. Blank pcfPath or outputFolder values leave
            // the remembered ones, so row actions keep pointing at the last output.
            if (item is SpoolExportItem export)
            {
                export.ExportStatus = exportStatus;
                export.ExportStatusText = status;
                export.ExportDiagnostic = message;
                if (!string.IsNullOrWhiteSpace(pcfPath))
                    export.LastPcfPath = pcfPath;
                if (!string.IsNullOrWhiteSpace(outputFolder))
                    export.LastOutputFolder = outputFolder;
            }
        }
    }

    /// <summary>
    /// Items that are not export items always report ready.
    /// </summary>
    private static string GetStatus(object item) => item is SpoolExportItem export
        ? export.ExportStatusText
        : LocalizationService.GetString("Iso_StatusReady");


    private static string GetMessage(object item) => item is SpoolExportItem export
        ? export.ExportDiagnostic
        : string.Empty;

    /// <summary>
    /// Prefers the output folder and falls back to the PCF path when no folder has been recorded.
    /// </summary>
    private static string GetPath(object item) => item is SpoolExportItem export
        ? (!string.IsNullOrWhiteSpace(export.LastOutputFolder) ? export.LastOutputFolder : export.LastPcfPath)
        : string.Empty;

    private void IsoProcessTimer_Tick(object sender, EventArgs e)
    {
        // Only running processes are refreshed; completed ones keep the elapsed time they had when
        // they finished.
        foreach (IsoProcessStatusItem process in IsoProcesses.Where(item => item.IsRunning))
            process.RefreshElapsed();
        // Stops the timer here as well as on completion or removal.
        StopIsoProcessTimerWhenIdle();
    }

    private void StopIsoProcessTimerWhenIdle()
    {
        if (!IsoProcesses.Any(item => item.IsRunning))
            _isoProcessTimer.Stop();
    }




    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the property name when a setter calls this without arguments.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
