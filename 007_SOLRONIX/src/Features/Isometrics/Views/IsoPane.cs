/*
 * Hosts the isometric panel as a dockable page and owns its shared state. The constructor builds
 * the view model, four request handlers each with its own ExternalEvent, the settings auto-save
 * and the export coordinator. The coordinator calls back into RequestPcfExport,
 * RequestPcfValidation, SelectPcfPath and UpdateSpoolEditorButtons. Every request to Revit follows
 * the same steps: fill the handler with the current spool list and request, set its command, raise
 * its event, and treat Accepted or Pending as queued. Export results come back through
 * OnPcfCompleted, OnPcfValidated and OnPcfFailed, which forward to the coordinator.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using SOLRONIX.Application.Integration;
using SOLRONIX.Configuration;
using SOLRONIX.Features.Isometrics.Controls;
using SOLRONIX.Features.Isometrics.Models;
using SOLRONIX.Features.Isometrics.Revit;
using SOLRONIX.Features.Isometrics.Services;
using SOLRONIX.Features.Isometrics.ViewModels;
using SOLRONIX.Features.Spools.Models;
using SOLRONIX.Features.Spools.Services;
using SOLRONIX.Features.Spools.ViewModels;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.WorkingViews;
using SOLRONIX.Revit.WorkingViews.Visualization;
using SOLRONIX.UI.Helpers;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SOLRONIX.Features.Isometrics.Views;

public partial class IsoPane : Page, IDockablePaneProvider
{
    public static DockablePaneId PaneId { get; } = Application.Integration.SOLRONIXAccess.Host.IsoPaneId;
    /// <summary>
    /// Set by the most recently constructed pane and cleared on shutdown. Static notifications
    /// return early while it is null.
    /// </summary>
    public static IsoPane? Instance { get; private set; }

    public IsoViewModel ViewModel { get; }
    private const int MinimumDockPaneWidth = 420;
    /// <summary>
    /// Pane width in device-independent pixels from which the sections sit side by side.
    /// </summary>
    private const double HorizontalLayoutThreshold = 1000;
    private string? _spoolSearchText = string.Empty;
    /// <summary>
    /// Unique ids remembered across a reload; null means no restore is pending.
    /// </summary>
    private string[]? _selectedSystemsToRestore;
    private string[]? _selectedSubSpoolElementsToRestore;

    /// <summary>
    /// Four handler/event pairs split the work into loading and export, highlight and focus, spool
    /// edits, and value saves. Each command is set on its own handler instance.
    /// </summary>
    private readonly IsoRevitEventHandler _workHandler;
    private readonly ExternalEvent _workEvent;
    private readonly IsoRevitEventHandler _selectionHandler;
    private readonly ExternalEvent _selectionEvent;
    private readonly IsoRevitEventHandler _spoolActionHandler;
    private readonly ExternalEvent _spoolActionEvent;
    private readonly IsoRevitEventHandler _spoolSaveHandler;
    private readonly ExternalEvent _spoolSaveEvent;
    private readonly IsoSettingsAutoSave _settingsAutoSave;
    private readonly IsoExportCoordinator _exportCoordinator;
    /// <summary>
    /// True while code changes the tree's selection itself, so the selection handler ignores those
    /// changes.
    /// </summary>
    private bool _ignoreTreeSelectionChanged;
    private bool _hasLoadedSpools;
    /// <summary>
    /// True from a reload request until the load finishes or fails, and blocks further reloads in
    /// that time.
    /// </summary>
    private bool _reloadPending;
    /// <summary>
    /// Target for selecting and expanding the edited spool after the next load. It is matched by
    /// piping system id first, then by name.
    /// </summary>
    private string? _spoolSystemToRestoreAfterReload;
    private string? _spoolNameToRestoreAfterReload;
    private bool _expandSpoolAfterReload;
    /// <summary>
    /// Null until the first layout pass.
    /// </summary>
    private bool? _isHorizontalLayout;
    /// <summary>
    /// Star widths of the three side-by-side sections. For example, 1 : 1 : 1.35 gives the spool
    /// section about 40% of the width. The widths are updated with dragged sizes when leaving
    /// side-by-side mode.
    /// </summary>
    private GridLength[] _horizontalSectionSizes =
    [
        new(1, GridUnitType.Star),
        new(1, GridUnitType.Star),
        new(1.35, GridUnitType.Star)
    ];

    public IsoPane()
    {
        InitializeComponent();
        // Registers this pane as the one the static notifications act on.
        Instance = this;
        ViewModel = new IsoViewModel();
        DataContext = ViewModel;

        _workHandler = new IsoRevitEventHandler(this);
        _workEvent = ExternalEvent.Create(_workHandler);
        _selectionHandler = new IsoRevitEventHandler(this);
        _selectionEvent = ExternalEvent.Create(_selectionHandler);
        _spoolActionHandler = new IsoRevitEventHandler(this);
        _spoolActionEvent = ExternalEvent.Create(_spoolActionHandler);
        _spoolSaveHandler = new IsoRevitEventHandler(this);
        _spoolSaveEvent = ExternalEvent.Create(_spoolSaveHandler);
        // Buttons get their initial icons here because IsEnabledChanged only fires when the state
        // actually changes.
        InitializeSpoolToolbarButtons();
        UpdateSpoolEditorButtons();
        _settingsAutoSave = new IsoSettingsAutoSave(ViewModel.Settings);
        _exportCoordinator = new IsoExportCoordinator(
            ViewModel,
            Dispatcher,
            RequestPcfExport,
            RequestPcfValidation,
            SelectPcfPath,
            UpdateSpoolEditorButtons);
    }

    /// <summary>
    /// The pane starts hidden, docked on the right, and is at least 420 wide.
    /// </summary>
    public void SetupDockablePane(DockablePaneProviderData data)
    {
        data.FrameworkElement = this;
        data.VisibleByDefault = false;
        data.InitialState = new DockablePaneState
        {
            DockPosition = DockPosition.Right,
            MinimumWidth = MinimumDockPaneWidth
        };
    }

    private void InitializeSpoolToolbarButtons()
    {
        Button[] buttons =
        [
            ReloadSpoolsButton,
            PickSpoolButton,
            AddSpoolToSelectionButton,
            AddSplitPointButton,
            RemoveSplitPointButton,
            ClearHighlightButton
        ];
        foreach (Button button in buttons)
            SpoolToolbarButton_IsEnabledChanged(button, default);
    }

    internal void UpdateSpoolEditorButtons()
    {
        // Returns early when the named controls don't exist yet.
        if (ReloadSpoolsButton is null) return;
        // Everything except reload is disabled when spool data can't be used or an export is
        // running.
        bool exportRunning = !CanUseSpoolData || ViewModel.IsExportRunning;
        var selection = ViewModel.GetSelectedElements();
        SpoolElement? singleSpool = ViewModel.GetSingleSelectedRootSpool();
        // Reload doesn't need loaded spools. It needs only a working view, a document, no reload
        // in flight and no running export.
        ReloadSpoolsButton.IsEnabled = _wasWorkingViewActive && SourceDocument is not null && !_reloadPending && !ViewModel.IsExportRunning;
        SpoolList.IsEnabled = !exportRunning;
        SpoolParameterGrid.IsEnabled = !exportRunning;
        PickSpoolButton.IsEnabled = !exportRunning && ViewModel.SpoolElements.Count > 0;
        AddSpoolToSelectionButton.IsEnabled = !exportRunning && selection.Count > 0;
        AddSplitPointButton.IsEnabled = !exportRunning && singleSpool is not null && singleSpool.Elements.Size > 1;
        RemoveSplitPointButton.IsEnabled = !exportRunning && singleSpool is not null && !singleSpool.SplitPoints.IsEmpty;
    }

    private void SaveSpoolParameters()
    {
        if (!CanUseSpoolData || ViewModel.IsExportRunning)
            return;
        // Sends all spool elements to be saved, not only the selected one.
        _spoolSaveHandler.SetSpoolElements(ViewModel.SpoolElements.ToList());
        _spoolSaveHandler.SetCommand(IsoRevitEventHandler.Command.SaveSpoolValues);
        _spoolSaveEvent.Raise();
    }

    /// <summary>
    /// Iso generation also requires a configured iso export. The clicked item is made part of the
    /// action selection before the coordinator starts.
    /// </summary>
    private void StartExport(object? clickedItem, bool generateIso, bool openViewer = false)
    {
        if (!CanUseSpoolData || ViewModel.IsExportRunning || (generateIso && !ViewModel.Settings.IsIsoExportConfigured))
            return;
        ViewModel.EnsureActionSelection(clickedItem);
        _exportCoordinator.StartExport(generateIso, openViewer);
    }

    private bool RequestPcfExport(IsoExportRequest request)
    {
        _workHandler.SetSpoolElements(ViewModel.SpoolElements.ToList());
        _workHandler.SetExportRequest(request);
        _workHandler.SetCommand(IsoRevitEventHandler.Command.Export);
        ExternalEventRequest raiseResult = _workEvent.Raise();
        // Any other raise result tells the coordinator that the request was not queued.
        return raiseResult is ExternalEventRequest.Accepted or ExternalEventRequest.Pending;
    }

    private bool RequestPcfValidation(IsoExportRequest request)
    {
        _workHandler.SetSpoolElements(ViewModel.SpoolElements.ToList());
        _workHandler.SetExportRequest(request);
        _workHandler.SetCommand(IsoRevitEventHandler.Command.ValidatePcfExport);
        ExternalEventRequest raiseResult = _workEvent.Raise();
        return raiseResult is ExternalEventRequest.Accepted or ExternalEventRequest.Pending;
    }

    /// <summary>
    /// Asks where to save the PCF, starting from the remembered folder and suggesting the request's
    /// current file name. On confirm, the chosen path replaces request.PcfPath and true is
    /// returned. Cancelling returns false, and an exception is shown on the request's items before
    /// false is returned.
    /// </summary>
    private bool SelectPcfPath(IsoExportRequest request)
    {
        try
        {
            string initialDirectory = UI.Dialogs.FileDialogPathHistory.GetInitialDirectory(
                UI.Dialogs.FileDialogPurpose.PcfExport,
                Export.Pcf.Output.PcfExportDialogState.LastSelectedPath,
                SettingsManager.Iso.PcfOutputFolder);
            string? selectedPath = UI.Dialogs.FileDialogHelper.SaveFile(
                UI.Dialogs.FileDialogType.Pcf,
                initialDirectory,
                Path.GetFileName(request.PcfPath),
                _lastUiApplication?.MainWindowHandle ?? IntPtr.Zero);
            if (string.IsNullOrWhiteSpace(selectedPath))
                return false;
            UI.Dialogs.FileDialogPathHistory.Remember(UI.Dialogs.FileDialogPurpose.PcfExport, selectedPath);

            request.PcfPath = selectedPath;
            return true;
        }
        catch (Exception ex)
        {
            ViewModel.SetImmediateError(request.Items, ex.Message);
            Logger.Write(ex);
            return false;
        }
    }

    internal void OnPcfCompleted(IsoExportRequest request, Export.Pcf.PcfBuilder.ParsingErrorType result)
        => _exportCoordinator.OnPcfCompleted(request, result);

    internal void OnPcfValidated(IsoExportRequest request, Export.Pcf.PcfBuilder.ParsingErrorType result)
        => _exportCoordinator.OnPcfValidated(request, result);

    internal void OnPcfFailed(IsoExportRequest request, string message)
        => _exportCoordinator.OnPcfFailed(request, message);
}
