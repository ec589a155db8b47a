/*
 * Binds the page to an IsoViewModel and turns clicks, wheel input and tree selection into
 * view-model selection changes. Every model operation (loading visible spools, highlighting,
 * picking, splitting, saving parameters, PCF export and validation) is forwarded to Revit through
 * four external-event handler pairs, which Revit runs later in its API context. A bound document
 * plus a revision counter, bumped on each invalidation or reload, lets deferred dispatcher work
 * and queued requests detect that the model changed underneath them. Static flags record whether
 * the user wants the pane open, so it hides itself when a non-working view becomes active and
 * returns with a working view. Export sequencing lives in IsoExportCoordinator, which calls back
 * here to raise Revit requests and choose file paths. Below 1000 pixels of width the three
 * sections stack vertically; above it they sit side by side with splitters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SOLRONIX.Configuration;
using SOLRONIX.Export.Pcf.Output;
using SOLRONIX.Features.Isometrics.Controls;
using SOLRONIX.Features.Isometrics.Models;
using SOLRONIX.Features.Isometrics.Revit;
using SOLRONIX.Features.Isometrics.Services;
using SOLRONIX.Features.Spools.Models;
using SOLRONIX.Features.Spools.Services;
using SOLRONIX.Features.Spools.ViewModels;
using SOLRONIX.Features.Isometrics.ViewModels;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.WorkingViews;
using SOLRONIX.Revit.WorkingViews.Caching;
using SOLRONIX.Revit.WorkingViews.Visualization;
using SOLRONIX.UI.Dialogs;
using SOLRONIX.UI.Helpers;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MessageBox = System.Windows.MessageBox;
using Page = System.Windows.Controls.Page;
using Visibility = System.Windows.Visibility;

namespace SOLRONIX.Features.Isometrics.Views
{
    /// <summary>Dockable WPF-Oberfläche für isometrische ISO- und PCF-Dokumente.</summary>
    public partial class IsoPane : Page, IDockablePaneProvider
    {
        /// <summary>
        /// UniqueIds of the piping systems selected before an external model change, kept so the
        /// selection can be rebuilt after the next load; null means there is nothing to restore.
        /// </summary>
        private string[] _selectedSystemsToRestore;
        /// <summary>
        /// UniqueIds of the elements of the sub-spool that was clicked, used to find the matching
        /// sub-spool again after a reload, because object instances from the old list do not carry
        /// over.
        /// </summary>
        private string[] _selectedSubSpoolElementsToRestore;
        /// <summary>
        /// Passed to Revit as the dock pane's minimum width in SetupDockablePane.
        /// </summary>
        private const int MinimumDockPaneWidth = 420;
        /// <summary>
        /// Widths at or above this value switch the grid to side-by-side columns; narrower widths
        /// stack the sections in rows.
        /// </summary>
        private const double HorizontalLayoutThreshold = 1000.0;

        /// <summary>
        /// Four independent handler and event pairs. Each handler is configured with SetCommand and
        /// its data before Raise, so separate pairs mean that, for example, a highlight request
        /// made while a reload is queued configures the selection handler and leaves the work
        /// handler's reload command untouched.
        /// </summary>
        private readonly IsoRevitEventHandler _workHandler;
        private readonly ExternalEvent _workEvent;
        private readonly IsoRevitEventHandler _selectionHandler;
        private readonly ExternalEvent _selectionEvent;
        private readonly IsoRevitEventHandler _spoolActionHandler;
        private readonly ExternalEvent _spoolActionEvent;
        private readonly IsoRevitEventHandler _spoolSaveHandler;
        private readonly ExternalEvent _spoolSaveEvent;
        /// <summary>
        /// Created from ViewModel.Settings in the constructor and disposed in Shutdown.
        /// </summary>
        private readonly IsoSettingsAutoSave _settingsAutoSave;
        /// <summary>
        /// Owns the ISO and PCF export sequence and reports its state through IsBusy and
        /// ViewModel.IsExportRunning.
        /// </summary>
        private readonly IsoExportCoordinator _exportCoordinator;
        /// <summary>
        /// Set while code changes the native TreeView selection or rebuilds the list, so
        /// SpoolList_SelectedItemChanged does not treat those programmatic changes as user clicks.
        /// </summary>
        private bool _ignoreTreeSelectionChanged;
        private bool _hasLoadedSpools;
        /// <summary>
        /// True from the moment a reload is raised until LoadVisibleSpools, RejectRequest or a
        /// rejected Raise ends it; while set, CanUseSpoolData is false and a second reload is
        /// refused.
        /// </summary>
        private bool _reloadPending;
        /// <summary>
        /// Identifies the spool edited through ScheduleSpoolReloadAfterEdit: LoadVisibleSpools
        /// looks it up by piping-system UniqueId first and by name second, then selects and expands
        /// it once.
        /// </summary>
        private string _spoolSystemToRestoreAfterReload;
        private string _spoolNameToRestoreAfterReload;
        private bool _expandSpoolAfterReload;
        private string _spoolSearchText = string.Empty;
        /// <summary>
        /// Null until the first layout pass, so the first call to UpdateResponsiveLayout always
        /// applies a layout instead of matching a cached value.
        /// </summary>
        private bool?    _isHorizontalLayout;
        /// <summary>
        /// Static, so the pane's open or hidden intent survives independently of the page instance;
        /// these values are reset only in Shutdown.
        /// </summary>
        private static UIApplication _lastUiApplication;
        /// <summary>
        /// False means no open or close decision has been recorded yet; IsRequestedOpen then
        /// reports false even if _isPaneRequestedOpen were set.
        /// </summary>
        private static bool _hasVisibilityIntent;
        /// <summary>
        /// The user's wish for the pane, set by show and toggle actions and by visibility
        /// notifications, and cleared only when the user closes it.
        /// </summary>
        private static bool _isPaneRequestedOpen;
        /// <summary>
        /// True when HidePane hid the pane because a non-working view became active, so the
        /// following hide notification is not mistaken for the user closing it.
        /// </summary>
        private static bool _isTemporarilyHiddenForView;
        /// <summary>
        /// Result of CanShowInActiveView at the last view check; also gates CanUseSpoolData,
        /// reloads and the Reload button.
        /// </summary>
        private static bool _wasWorkingViewActive;
        /// <summary>
        /// True after an accepted highlight request with at least one element, which tells
        /// ClearVisualization and Shutdown whether a highlight may still be in the view.
        /// </summary>
        private bool _visualizationRequested;
        /// <summary>
        /// Set when a highlight reset could not be queued or the model changed while highlighted;
        /// ProcessPendingVisualizationClear clears it after applying the reset directly.
        /// </summary>
        private bool _clearVisualizationPending;
        /// <summary>
        /// Star widths of the three sections in horizontal mode, with the spool section 1.35 times
        /// as wide as the others; UpdateResponsiveLayout stores the splitter-adjusted widths here
        /// when leaving horizontal mode, so they come back on return.
        /// </summary>
        private GridLength[] _horizontalSectionSizes =
        {
            new GridLength(1.0, GridUnitType.Star),
            new GridLength(1.0, GridUnitType.Star),
            new GridLength(1.35, GridUnitType.Star)
        };

        /// <summary>Stable DockablePane identifier shared with Revit's dockable-pane registry.</summary>
        public static DockablePaneId PaneId { get; } = Application.Integration.SOLRONIXAccess.Host.IsoPaneId;
        /// <summary>
        /// Anchored to the whole string and requiring one or more digits, so a minus sign, a space
        /// or an empty string are all rejected; for example "42" passes and "4a" does not.
        /// </summary>
        private static readonly Regex IntegerRegex = new Regex(@"^[0-9]+$");

        /// <summary>Singleton instance set while Revit keeps this page alive.</summary>
        public static IsoPane Instance { get; private set; }

        /// <summary>ViewModel bound to all controls in the pane.</summary>
        public IsoViewModel ViewModel { get; }
        /// <summary>Model document observed by the pane, or <c>null</c> after detachment.</summary>
        internal Document SourceDocument { get; private set; }
        /// <summary>Monotonic counter incremented on model changes relevant to cached spool data.</summary>
        internal long DocumentRevision { get; private set; }
        /// <summary>Reentrancy guard for pane-initiated model updates such as tag placement.</summary>
        internal bool IsWritingModel { get; set; }

        /// <summary>
        /// Spool actions need all four: a working view, a finished load, no reload in flight and a
        /// bound document. When any is missing, the toolbar, tree and parameter grid are disabled
        /// and click handlers return early.
        /// </summary>
        private bool CanUseSpoolData =>
            _wasWorkingViewActive &&
            _hasLoadedSpools &&
            !_reloadPending &&
            SourceDocument != null;

        public IsoPane()
        {
            // Named controls exist only after InitializeComponent, and everything below uses them.
            InitializeComponent();
            // Static handlers such as NotifyDocumentChanged and ShowPane reach the page through
            // this reference until Shutdown clears it.
            Instance = this;
            ViewModel = new IsoViewModel();
            DataContext = ViewModel;

            // Each handler receives the page so its command can call back into it once Revit runs
            // the event.
            _workHandler = new IsoRevitEventHandler(this);
            _workEvent = ExternalEvent.Create(_workHandler);
            _selectionHandler = new IsoRevitEventHandler(this);
            _selectionEvent = ExternalEvent.Create(_selectionHandler);
            _spoolActionHandler = new IsoRevitEventHandler(this);
            _spoolActionEvent = ExternalEvent.Create(_spoolActionHandler);
            _spoolSaveHandler = new IsoRevitEventHandler(this);
            _spoolSaveEvent = ExternalEvent.Create(_spoolSaveHandler);

            // IsEnabledChanged fires only on a change, so the toolbar images for the initial
            // enabled state are loaded here explicitly.
            InitializeSpoolToolbarButtons();
            UpdateSpoolEditorButtons();

            // Created after the view model exists because it observes ViewModel.Settings.
            _settingsAutoSave = new IsoSettingsAutoSave(ViewModel.Settings);
            // The coordinator receives the dispatcher plus callbacks for raising the export and
            // validation events, choosing a PCF path and refreshing the buttons, so it never
            // touches the Revit handlers directly.
            _exportCoordinator = new IsoExportCoordinator(
                ViewModel,
                Dispatcher,
                RequestPcfExport,
                RequestPcfValidation,
                SelectPcfPath,
                UpdateSpoolEditorButtons);
        }

        /// <summary>Captures the UI-thread document and revision before delayed work is queued.</summary>
        internal IsoRequestContext CaptureRequestContext()
        {
            // Pairs the current document with the current revision; because InvalidateSpoolData
            // and RequestReload increment the revision, work captured with an older context can
            // tell that it no longer matches.
            return new IsoRequestContext(SourceDocument, DocumentRevision);
        }

        /// <summary>
        /// Returns true only when the bound document changed; it then resets every restore target
        /// and highlight flag, since none of them apply to another document, and invalidates the
        /// spool data. Passing null detaches the pane, as NotifyDocumentClosing does.
        /// </summary>
        private bool EnsureDocument(UIApplication app)
        {
            var activeDocument = app?.ActiveUIDocument?.Document;
            // No change leaves all state alone and lets callers such as NotifyViewChanged decide
            // what to do instead.
            if (IsoRequestContext.IsSameDocument(SourceDocument, activeDocument))
            {
                return false;
            }

            SourceDocument = activeDocument;
            Logger.Write(activeDocument == null
                ? "Iso panel detached from closed document."
                : "Iso panel bound to active document.");
            // Saved selection refers to UniqueIds in the old document and must not be applied to
            // the new one.
            ClearSelectionRestoration();
            _spoolSystemToRestoreAfterReload = null;
            _spoolNameToRestoreAfterReload = null;
            _expandSpoolAfterReload = false;
            _visualizationRequested = false;
            _clearVisualizationPending = false;
            // Bumps the revision and cancels queued requests, so results still arriving for the
            // previous document are treated as outdated.
            InvalidateSpoolData();
            return true;
        }

        /// <summary>Synchronizes the panel document binding after an active-view change.</summary>
        public static void NotifyViewChanged(UIApplication app)
        {
            if (Instance == null)
            {
                return;
            }

            // The same document after a view change keeps its list but marks it stale, because the
            // set of visible spools can differ per view; a document switch was already fully
            // invalidated by EnsureDocument.
            if (!Instance.EnsureDocument(app))
            {
                Instance.ViewModel.MarkStale();
            }
        }

        /// <summary>Synchronizes or discards panel state after a Revit model document changes.</summary>
        public static void NotifyDocumentChanged(Document document)
        {
            // Read once into a local so that a Shutdown clearing Instance cannot change the
            // reference halfway through.
            var instance = Instance;
            // Changes made while IsWritingModel is set come from the pane itself and must not
            // discard its own list; changes to another document are ignored.
            if (instance == null ||
                instance.IsWritingModel ||
                !IsoRequestContext.IsSameDocument(instance.SourceDocument, document))
            {
                return;
            }

            // The selection is captured before invalidation clears the list, and only when a
            // loaded list exists to capture from.
            if (instance._hasLoadedSpools)
            {
                instance.RememberSelectionForReload();
            }

            Logger.Write("Iso panel data invalidated due to external model change.", LogLevel.Debug);
            instance._spoolSystemToRestoreAfterReload = null;
            instance._spoolNameToRestoreAfterReload = null;
            instance._expandSpoolAfterReload = false;
            // An active highlight becomes a pending reset because the highlighted elements may no
            // longer match the model.
            instance._clearVisualizationPending |= instance._visualizationRequested;
            instance._visualizationRequested = false;
            WorkingViewVisibilityCache.Invalidate(document);
            // In a working view the list is cleared and put into the loading state; otherwise the
            // current entries stay, marked stale.
            instance.InvalidateSpoolData(_wasWorkingViewActive);
        }

        /// <summary>Detaches the panel from a document that is about to close.</summary>
        public static void NotifyDocumentClosing(Document document)
        {
            var instance = Instance;
            if (instance == null ||
                !IsoRequestContext.IsSameDocument(instance.SourceDocument, document))
            {
                return;
            }

            // Passing null detaches the pane and invalidates all spool data, so nothing keeps
            // referring to the closing document.
            instance.EnsureDocument(null);
        }

        /// <summary>
        /// Drops whatever each handler still holds, so an event that Revit runs later finds nothing
        /// queued.
        /// </summary>
        private void CancelPendingRequests()
        {
            _workHandler.CancelPending();
            _selectionHandler.CancelPending();
            _spoolActionHandler.CancelPending();
            _spoolSaveHandler.CancelPending();
        }

        /// <summary>
        /// Makes all loaded spool data unusable: bumps the revision, clears the loaded and pending
        /// flags, cancels queued requests and the export context. With clearViewModel false the
        /// entries stay visible but stale. No load is requested here; EnsureInitialLoad or the
        /// Reload button starts the next one.
        /// </summary>
        private void InvalidateSpoolData(bool clearViewModel = true)
        {
            DocumentRevision++;
            _hasLoadedSpools = false;
            _reloadPending = false;
            CancelPendingRequests();
            _exportCoordinator.InvalidateContext();
            Logger.Write(
                $"Iso panel data invalidated. Revision={DocumentRevision}, ClearViewModel={clearViewModel}.",
                LogLevel.Debug);

            // Clearing the list is skipped outside a working view, where CanUseSpoolData already
            // blocks all actions.
            if (!clearViewModel)
            {
                ViewModel.MarkStale();
                UpdateSpoolEditorButtons();
                return;
            }

            // Emptying the bound collection can change the TreeView's selected item, so the guard
            // keeps that from being handled as a user selection.
            _ignoreTreeSelectionChanged = true;
            try
            {
                // CompleteReload with no spools and no error empties the list; BeginReload then
                // shows the loading state until the next load finishes.
                ViewModel.CompleteReload(null, null);
                ViewModel.BeginReload();
            }
            finally
            {
                _ignoreTreeSelectionChanged = false;
            }

            UpdateSpoolEditorButtons();
        }

        /// <summary>
        /// Ends a request that was refused before running, so the pane does not wait for a result
        /// that will never come.
        /// </summary>
        internal void RejectRequest(IsoRevitEventHandler.Command command,
            IsoExportRequest exportRequest = null)
        {
            // Marking the list as loaded, though it failed, clears the reload lock so the Reload
            // button works again, and the failure text is shown.
            if (command == IsoRevitEventHandler.Command.LoadVisibleSpools)
            {
                _reloadPending = false;
                _hasLoadedSpools = true;
                ViewModel.CompleteReload(null, LocalizationService.GetString("Iso_ReloadFailed"));
            }

            // Only export and validation requests carry an IsoExportRequest that the coordinator
            // must be told has failed.
            if ((command == IsoRevitEventHandler.Command.Export ||
                command == IsoRevitEventHandler.Command.ValidatePcfExport) &&
                exportRequest != null)
            {
                OnPcfFailed(exportRequest,
                    LocalizationService.GetString("Iso_ViewChanged"));
            }

            UpdateSpoolEditorButtons();
        }

        /// <summary>
        /// Takes at most one snapshot: if several external changes arrive before a reload, the
        /// first snapshot stays, since later ones would be taken from an already cleared list.
        /// </summary>
        private void RememberSelectionForReload()
        {
            if (_selectedSystemsToRestore != null)
            {
                return;
            }

            var selectedItems = ViewModel.GetSelectedExportItems();
            var clickedSubSpool = ViewModel.SelectedItem as SubSpoolElement;
            // A clicked sub-spool stores only its parent spool's system; otherwise every selected
            // root spool is stored.
            var selectedSpools = clickedSubSpool != null
                ? new[] { ViewModel.FindParentSpool(clickedSubSpool) }
                : selectedItems.OfType<SpoolElement>();

            // Deleted or invalid systems are skipped, and a null parent from FindParentSpool drops
            // out through the null-conditional check.
            _selectedSystemsToRestore = selectedSpools
                .Where(spool => spool?.PipingSystem?.IsValidObject == true)
                .Select(spool => spool.PipingSystem.UniqueId)
                .ToArray();
            // Null when no sub-spool was clicked, which tells RestoreSelectionAfterReload to
            // restore root spools only.
            _selectedSubSpoolElementsToRestore = clickedSubSpool?.Elements
                .Cast<Element>()
                .Where(element => element?.IsValidObject == true)
                .Select(element => element.UniqueId)
                .ToArray();
        }

        private void RestoreSelectionAfterReload()
        {
            // The snapshot is copied and cleared first, so it is used at most once even when
            // nothing matches.
            var systems = _selectedSystemsToRestore;
            var subElements = _selectedSubSpoolElementsToRestore;
            ClearSelectionRestoration();
            if (systems == null || systems.Length == 0)
            {
                return;
            }

            var restoredSpools = ViewModel.SpoolElements
                .Where(spool => spool.PipingSystem?.IsValidObject == true &&
                    systems.Contains(spool.PipingSystem.UniqueId))
                .ToList();
            // The first spool replaces the selection and each further one extends it; for example
            // systems [A, B, C] end as a three-spool selection.
            for (var index = 0; index < restoredSpools.Count; index++)
            {
                ViewModel.SelectSpool(
                    restoredSpools[index],
                    controlPressed: index > 0,
                    shiftPressed: false,
                    GetVisibleSpools());
            }

            // Sub-spool lookup and tree selection use the last restored spool, which is the only
            // one when a sub-spool was clicked.
            var parent = restoredSpools.LastOrDefault();
            if (parent == null)
            {
                return;
            }

            // Matches by the set of element UniqueIds, ignoring order: a saved {a, b, c} matches a
            // sub-spool holding c, b and a, but not one holding only a and b.
            var child = subElements == null
                ? null
                : parent.SubSpools.FirstOrDefault(candidate =>
                    new HashSet<string>(candidate.Elements.Cast<Element>()
                            .Where(element => element?.IsValidObject == true)
                            .Select(element => element.UniqueId))
                        .SetEquals(subElements));
            if (child != null)
            {
                ViewModel.SelectSubSpool(child);
            }

            // Selects the node and expands its root, with the selection guard active, so the
            // restored view model selection and the visible tree agree.
            SelectTreeItem(parent, child, expandRoot: true);
        }

        private void ClearSelectionRestoration()
        {
            _selectedSystemsToRestore = null;
            _selectedSubSpoolElementsToRestore = null;
        }

        // ---------------- Layout ----------------

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The first layout is applied only after load, when ActualWidth is known.
            UpdateResponsiveLayout(ActualWidth);
        }

        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateResponsiveLayout(e.NewSize.Width);
        }


        // ---------------- Spool state and events ----------------

        private void Reload_Click(object sender, RoutedEventArgs e)
        {
            RequestReload();
        }

        private void ClearHighlightButton_Click(object sender, RoutedEventArgs e)
        {
            ClearVisualization(force: true);
        }

        /// <summary>
        /// Picks the toolbar image for the current IsEnabled state by button name. It reads only
        /// the sender, so InitializeSpoolToolbarButtons can call it with default event arguments.
        /// Buttons missing from the table are left as they are.
        /// </summary>
        private void SpoolToolbarButton_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(sender is Button button))
            {
                return;
            }

            // Several entries use the same image for both states, so those buttons keep one look
            // whether enabled or not.
            var images = new Dictionary<string, (string Enabled, string Disabled)>
            {
                ["ReloadSpoolsButton"] = ("Refresh.png", "Refresh.png"),
                ["PickSpoolButton"] = ("Pick.png", "Pick.png"),
                ["AddSpoolToSelectionButton"] = ("AddToSelection.png", "AddToSelectionDisabled.png"),
                ["AddSplitPointButton"] = ("AddSplitPoint.png", "AddSplitPointDisabled.png"),
                ["RemoveSplitPointButton"] = ("RemoveSplitPoint.png", "RemoveSplitPointDisabled.png"),
                ["ClearHighlightButton"] = ("reset.png", "reset.png")
            };
            if (!images.TryGetValue(button.Name, out var image))
            {
                return;
            }

            // Example: when AddSplitPointButton becomes disabled, AddSplitPointDisabled.png is
            // loaded.
            var fileName = button.IsEnabled ? image.Enabled : image.Disabled;
            button.Content = ImageHelper.LoadEmbeddedImage(fileName, 16, 16);
            // Stretch.None keeps the 16 by 16 image at its own size inside the 24 by 24 button.
            if (button.Content is Image content)
            {
                content.Stretch = Stretch.None;
            }
        }

        private void PickSpool_Click(object sender,RoutedEventArgs e)
        {
            // Picking does not need a finished list beyond the IsEnabled rule set in
            // UpdateSpoolEditorButtons, so the button state is the only check.
            if (PickSpoolButton.IsEnabled)
            {
                _spoolActionHandler.SetCommand(IsoRevitEventHandler.Command.PickSpool);
                _spoolActionEvent.Raise();
            }
        }

        private void AddSpoolToSelection_Click(object sender,RoutedEventArgs e)
        {
            if (!CanUseSpoolData || ViewModel.IsExportRunning)
            {
                return;
            }

            // Takes the elements of the current selection; an empty selection does not raise an
            // event.
            var elements = ViewModel.GetSelectedElements();
            if (elements.Count == 0)
            {
                return;
            }

            _spoolActionHandler.SetCommandElements(elements);
            _spoolActionHandler.SetCommand(IsoRevitEventHandler.Command.AddSpoolToSelection);
            _spoolActionEvent.Raise();
        }

        private void AddSplitPoint_Click(object sender,RoutedEventArgs e)
        {
            if (!CanUseSpoolData || ViewModel.IsExportRunning)
            {
                return;
            }

            // A split point needs one root spool with at least two elements, so one element or a
            // multi-spool selection does nothing.
            var selectedSpool = ViewModel.GetSingleSelectedRootSpool();
            if (selectedSpool == null ||
                selectedSpool.Elements.Size <= 1)
            {
                return;
            }

            // The handler gets the spool's non-null elements as candidates plus the target spool,
            // so the result can be attributed to that spool.
            _spoolActionHandler.SetCommandElements(selectedSpool.Elements
                .Cast<Element>()
                .Where(element => element != null)
                .ToList());
            _spoolActionHandler.SetTargetSpool(selectedSpool);
            _spoolActionHandler.SetCommand(IsoRevitEventHandler.Command.PlaceSplitPoint);
            _spoolActionEvent.Raise();
        }

        private void RemoveSplitPoint_Click(object sender,RoutedEventArgs e)
        {
            if (!CanUseSpoolData || ViewModel.IsExportRunning)
            {
                return;
            }

            var selectedSpool = ViewModel.GetSingleSelectedRootSpool();
            if (selectedSpool == null ||
                selectedSpool.SplitPoints.IsEmpty)
            {
                return;
            }

            // Here the candidates are the spool's existing split points instead of its elements.
            _spoolActionHandler.SetCommandElements(selectedSpool.SplitPoints
                .Cast<Element>()
                .Where(element => element != null)
                .ToList());
            _spoolActionHandler.SetTargetSpool(selectedSpool);
            _spoolActionHandler.SetCommand(IsoRevitEventHandler.Command.RemoveSplitPoint);
            _spoolActionEvent.Raise();
        }

        private void SpoolSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A missing box or text counts as an empty search, which shows every spool.
            _spoolSearchText = SpoolSearchBox?.Text?.Trim() ?? string.Empty;
            RefreshSpoolFilter();
        }

        private void NestedSection_PreviewMouseWheel(object sender,MouseWheelEventArgs e)
        {
            // Nested tables pass wheel input on to the outer pane so that it
            // keeps scrolling while the pointer is over a table.
            if (SectionsScrollViewer == null ||
                SectionsScrollViewer.ScrollableHeight <= 0 ||
                e.Delta == 0)
            {
                return;
            }

            // Example: with 3 wheel lines and one notch up (Delta 120) the offset is 3 * 16 * 120
            // / 120 = 48, so the outer view moves 48 pixels up; Delta -120 moves it 48 down. A
            // setting of zero or less scrolls one viewport height per notch instead.
            var wheelLines = SystemParameters.WheelScrollLines;
            var offset = wheelLines > 0
                ? wheelLines * 16.0 * e.Delta / 120.0
                : SectionsScrollViewer.ViewportHeight * Math.Sign(e.Delta);
            // Subtracting makes a positive delta scroll upward, matching the normal wheel
            // direction.
            SectionsScrollViewer.ScrollToVerticalOffset(
                SectionsScrollViewer.VerticalOffset - offset);
            e.Handled = true;
        }

        private void SpoolList_PreviewMouseWheel(object sender,MouseWheelEventArgs e)
        {
            // The tree keeps the wheel while it can still move in that direction; at its top or
            // bottom, or with no inner scroll viewer, input goes to the outer pane.
            var scrollViewer = SpoolTreeSelection.FindScrollViewer(SpoolList);
            var treeCanScroll = scrollViewer != null &&
                (e.Delta > 0
                    ? scrollViewer.VerticalOffset > 0
                    : scrollViewer.VerticalOffset < scrollViewer.ScrollableHeight);
            if (!treeCanScroll)
            {
                NestedSection_PreviewMouseWheel(sender, e);
            }
        }


        private void SpoolParameterValue_LostKeyboardFocus(object sender,
            KeyboardFocusChangedEventArgs e)
        {
            // Saves only for an editable parameter still in the current table; a box losing focus
            // after the table was rebuilt is ignored.
            if (!CanUseSpoolData ||
                ViewModel.IsExportRunning ||
                !(sender is TextBox textBox) ||
                !(textBox.DataContext is SpoolParameterViewItem parameter) ||
                !parameter.IsEditable ||
                !ViewModel.SpoolParameters.Contains(parameter))
            {
                return;
            }

            // Save on a later dispatcher turn and skip it if the document
            // revision changed in the meantime.
            var context = CaptureRequestContext();
            // Background priority runs the save after pending input and binding work, so the value
            // typed last is in the view model when it runs.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (context.IsCurrent(this))
                    {
                        SaveSpoolParameters();
                    }
                }),
                DispatcherPriority.Background);
        }

        /// <summary>Focuses an editable table text box and places the caret at the clicked position.</summary>
        private void ParameterTableTextBox_PreviewMouseLeftButtonDown(object sender,
            MouseButtonEventArgs e)
        {
            if (!(sender is TextBox textBox) ||
                textBox.IsReadOnly ||
                textBox.IsKeyboardFocusWithin)
            {
                return;
            }

            // Handling the event keeps the DataGrid from taking the first click, so a single click
            // both focuses the box and places the caret.
            e.Handled = true;
            textBox.Focus();
            // Snapping to text gives the nearest character; a negative result puts the caret at
            // the end, for example after the text "12" at index 2.
            var characterIndex = textBox.GetCharacterIndexFromPoint(e.GetPosition(textBox), snapToText: true);
            textBox.CaretIndex = characterIndex < 0 ? (textBox.Text?.Length ?? 0) : characterIndex;
        }

        /// <summary>Keeps the toolbar selection aligned with the visible native TreeView.</summary>
        private void SpoolList_SelectedItemChanged(object sender,
            RoutedPropertyChangedEventArgs<object> e)
        {
            // Programmatic changes and a cleared selection (NewValue null) are ignored, and
            // nothing is selected while spool data is unusable.
            if (!CanUseSpoolData ||
                _ignoreTreeSelectionChanged ||
                e.NewValue == null)
            {
                return;
            }

            // Taken before the change so VisualizeSelectionIfChanged can skip a highlight request
            // when the selection stays the same.
            var previousSelection = ViewModel.GetSelectedExportItems();
            // Native selection reaches here for sub-spools, whose clicks the preview handler does
            // not take, and for root spools selected without the mouse handler.
            if (e.NewValue is SubSpoolElement subSpool)
            {
                ViewModel.SelectSubSpool(subSpool);
                VisualizeSelectionIfChanged(previousSelection);
                UpdateSpoolEditorButtons();
            }
            else if (e.NewValue is SpoolElement spool)
            {
                ViewModel.SelectSpool(spool, controlPressed: false, shiftPressed: false, GetVisibleSpools());
                VisualizeSelectionIfChanged(previousSelection);
                UpdateSpoolEditorButtons();
            }
        }

        /// <summary>Keeps Windows Explorer-style click behavior for expandable native tree items.</summary>
        private void TreeViewItem_PreviewMouseLeftButtonDown(object sender,
            MouseButtonEventArgs e)
        {
            if (!CanUseSpoolData ||
                !(sender is TreeViewItem item))
            {
                return;
            }

            // Let row buttons and expander toggles handle their own action.
            if (FindVisualParent<Button>(e.OriginalSource as DependencyObject) != null ||
                FindVisualParent<ToggleButton>(e.OriginalSource as DependencyObject) != null)
            {
                return;
            }

            // Preview events tunnel from the outer TreeViewItem to the inner ones, so a click on a
            // sub-spool also reaches the parent item first; comparing data contexts lets only the
            // item that was clicked respond.
            var clickedContext = GetDataContext(e.OriginalSource);
            if (!ReferenceEquals(clickedContext, item.DataContext))
            {
                return;
            }

            if (!(item.DataContext is SpoolElement spool))
            {
                return;
            }

            // Control adds to the selection and Shift selects a range over the spools currently
            // visible after filtering.
            var extendSelection = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            var extendRange = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            var visibleSpools = GetVisibleSpools();
            var previousSelection = ViewModel.GetSelectedExportItems();
            // The native selection is cleared because handling the event stops the TreeView from
            // selecting, and the multi-selection is kept in the view model instead.
            ClearNativeTreeSelection();
            ViewModel.SelectSpool(spool, extendSelection, extendRange, visibleSpools);
            VisualizeSelectionIfChanged(previousSelection);
            UpdateSpoolEditorButtons();

            // With the event handled, the TreeView no longer expands on double-click, so that is
            // done here for spools that have sub-spools.
            if (e.ClickCount == 2 && item.HasItems)
            {
                item.IsExpanded = !item.IsExpanded;
            }

            e.Handled = true;
        }

        // ---------------- Iso/PCF/Viewer events ----------------

        private void Iso_Click(object sender,RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                StartExport(button.DataContext,generateIso:true);
            }
        }

        private void Pcf_Click(object sender,RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                StartExport(button.DataContext,generateIso:false);
            }
        }

        private void Viewer_Click(object sender,RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                StartExport(button.DataContext, generateIso: false, openViewer: true);
            }
        }

        private void OpenFolder_Click(object sender,RoutedEventArgs e)
        {
            if (!(sender is Button button))
            {
                return;
            }

            // Uses the row's own output folder and falls back to the configured ISO folder when
            // the row gives none.
            var folder = ViewModel.GetOutputFolder(button.DataContext);
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = SettingsManager.Iso.IsoOutputFolder;
            }
            try
            {
                // The folder is created first so opening it never fails on a folder that does not
                // exist; an empty path instead makes CreateDirectory throw, which is caught and
                // shown on the row.
                System.IO.Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo(folder)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ViewModel.SetImmediateError(
                    new List<object> { button.DataContext }, ex.Message);
                Logger.Write(ex, LogLevel.Error);
            }
        }

        private void IsoProcessBar_MouseLeftButtonUp(object sender,
            MouseButtonEventArgs e)
        {
            // A click on the X button inside the bar is left to CloseIsoProcess_Click and does not
            // open the folder.
            if (FindVisualParent<Button>(e.OriginalSource as DependencyObject) != null ||
                !(sender is Border border) ||
                !(border.DataContext is IsoProcessStatusItem process))
            {
                return;
            }

            OpenIsoProcessFolder(process);
            e.Handled = true;
        }

        private void CloseIsoProcess_Click(object sender,
            RoutedEventArgs e)
        {
            if (!(sender is Button button) ||
                !(button.DataContext is IsoProcessStatusItem process))
            {
                return;
            }

            ViewModel.RemoveIsoProcess(process);
            e.Handled = true;
        }

        private void ValidationIssue_MouseLeftButtonUp(object sender,
            MouseButtonEventArgs e)
        {
            if (!(sender is Border border) ||
                !(border.DataContext is IsoValidationIssue issue))
            {
                return;
            }

            // Sent through the selection pair, so focusing an issue's element does not replace a
            // reload or export queued on the work handler.
            _selectionHandler.SetValidationElementId(issue.ElementId);
            _selectionHandler.SetCommand(
                IsoRevitEventHandler.Command.FocusValidationElement);
            _selectionEvent.Raise();
            e.Handled = true;
        }

        private void OpenIsoProcessFolder(IsoProcessStatusItem process)
        {
            try
            {
                Directory.CreateDirectory(process.OutputFolder);
                Process.Start(new ProcessStartInfo(process.OutputFolder)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                ViewModel.SetImmediateError(
                    new List<object>(), ex.Message);
                Logger.Write(ex, LogLevel.Error);
            }
        }

        private void SelectProjectFolder_Click(object sender,RoutedEventArgs e)
        {
            try
            {
                // Starts in the remembered dialog folder or the configured project folder and
                // takes the Revit main window as owner when one is known.
                var projectPath = FileDialogHelper.OpenFile(
                    FileDialogType.Plant3DProjectFile,
                    FileDialogPathHistory.GetInitialDirectory(
                        FileDialogPurpose.Plant3DProject,
                        SettingsManager.Iso.ProjectFolder,
                        null),
                    _lastUiApplication?.MainWindowHandle ?? IntPtr.Zero);
                if (string.IsNullOrWhiteSpace(projectPath))
                {
                    return;
                }

                // The chosen path is remembered before the name check, so the next dialog opens in
                // that folder even when the file was rejected.
                FileDialogPathHistory.Remember(
                    FileDialogPurpose.Plant3DProject,
                    projectPath);
                // Only a file named Project.xml, in any letter case, is accepted; the setting
                // stores the folder that contains it.
                if (!string.Equals(Path.GetFileName(projectPath),
                    "Project.xml", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(LocalizationService.GetString("Iso_SelectProjectXml"),
                        LocalizationService.GetString("FileDialog_InvalidFile"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // An empty or missing directory leaves the setting unchanged without a message.
                var directory = Path.GetDirectoryName(projectPath);
                if (!string.IsNullOrWhiteSpace(directory) &&
                    System.IO.Directory.Exists(directory))
                {
                    SettingsManager.Iso.ProjectFolder = directory;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        private void SelectSaveFolder_Click(object sender,RoutedEventArgs e)
        {
            // Unlike the project picker, this has no try block, so an exception from the dialog is
            // not caught here.
            var selectedFolder = FileDialogHelper.SelectFolder(
                LocalizationService.GetString("FileDialog_OutputFolder"),
                FileDialogPathHistory.GetInitialDirectory(
                    FileDialogPurpose.IsoOutputFolder,
                    SettingsManager.Iso.IsoOutputFolder,
                    null),
                _lastUiApplication?.MainWindowHandle ?? IntPtr.Zero);
            if (!string.IsNullOrWhiteSpace(selectedFolder))
            {
                FileDialogPathHistory.Remember(FileDialogPurpose.IsoOutputFolder, selectedFolder);
                ViewModel.Settings.IsoOutputFolder = selectedFolder;
                // Refreshes the text box from its binding on a later dispatcher turn at DataBind
                // priority, after the settings change has been processed.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    IsoOutputFolderTextBox
                        .GetBindingExpression(TextBox.TextProperty)?
                        .UpdateTarget();
                }), System.Windows.Threading.DispatcherPriority.DataBind);
            }
        }

        private void IntegerOnly_PreviewTextInput(object sender,
            System.Windows.Input.TextCompositionEventArgs e)
        {
            // Each typed chunk must be digits only; deletions are not text input and stay allowed.
            e.Handled = !IntegerRegex.IsMatch(e.Text);
        }

        private void IntegerOnly_Pasting(object sender,DataObjectPastingEventArgs e)
        {
            // Pasting without string data, or with anything but digits such as "12a", is cancelled
            // as a whole.
            if (!e.DataObject.GetDataPresent(typeof(string)) ||
                !IntegerRegex.IsMatch(
                    (string)e.DataObject.GetData(typeof(string))))
            {
                e.CancelCommand();
            }
        }

        private void UpdateResponsiveLayout(double width)
        {
            // Example: 1200 pixels gives horizontal columns and 800 gives stacked rows; repeated
            // sizes in the same mode return below without touching the grid.
            var horizontal = width >= HorizontalLayoutThreshold;
            if (_isHorizontalLayout == horizontal)
            {
                return;
            }

            // Leaving horizontal mode saves the current column widths of columns 0, 2 and 4, which
            // include any splitter drags.
            if (_isHorizontalLayout == true)
            {
                for (int index = 0; index < 3; index++)
                {
                    _horizontalSectionSizes[index] = ResponsiveGrid.ColumnDefinitions[index * 2].Width;
                }
            }

            _isHorizontalLayout = horizontal;
            // All five rows and columns are reset first so no size from the previous mode remains;
            // the odd indices hold the splitters.
            for (var index = 0; index < 5; index++)
            {
                ResponsiveGrid.RowDefinitions[index].MinHeight = 0;
                ResponsiveGrid.RowDefinitions[index].MaxHeight = double.PositiveInfinity;
                ResponsiveGrid.RowDefinitions[index].Height = new GridLength(0);
                ResponsiveGrid.ColumnDefinitions[index].MinWidth = 0;
                ResponsiveGrid.ColumnDefinitions[index].Width = new GridLength(0);
            }

            // Horizontal mode uses one Auto row; vertical mode uses one star column.
            if (horizontal)
            {
                ResponsiveGrid.RowDefinitions[0].Height = GridLength.Auto;
            }
            else
            {
                ResponsiveGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            }

            // Example: horizontally the sections go to row 0 in columns 0, 2 and 4 with widths 1*,
            // 1* and 1.35* by default; vertically they go to rows 0, 2 and 4 of column 0.
            var sections = new FrameworkElement[] { SettingsSection, TitleBlockSection, SpoolsSection };
            for (var index = 0; index < sections.Length; index++)
            {
                if (horizontal)
                {
                    ResponsiveGrid.ColumnDefinitions[index * 2].MinWidth = 120;
                    ResponsiveGrid.ColumnDefinitions[index * 2].Width = _horizontalSectionSizes[index];
                }
                else
                {
                    ResponsiveGrid.RowDefinitions[index * 2].Height = GridLength.Auto;
                }
                Grid.SetRow(sections[index], horizontal ? 0 : index * 2);
                Grid.SetColumn(sections[index], horizontal ? index * 2 : 0);
            }

            // Splitter columns 1 and 3 are 4 pixels wide and visible only in horizontal mode,
            // where they resize the neighbouring section columns.
            var splitters = new[] { FirstSectionSplitter, SecondSectionSplitter };
            for (var index = 0; index < splitters.Length; index++)
            {
                var column = index * 2 + 1;
                ResponsiveGrid.ColumnDefinitions[column].Width = horizontal
                    ? new GridLength(4)
                    : new GridLength(0);
                var splitter = splitters[index];
                splitter.Visibility = horizontal ? Visibility.Visible : Visibility.Collapsed;
                Grid.SetRow(splitter, 0);
                Grid.SetColumn(splitter, column);
                Grid.SetColumnSpan(splitter, 1);
                splitter.ResizeDirection = GridResizeDirection.Columns;
                splitter.Cursor = System.Windows.Input.Cursors.SizeWE;
                splitter.Height = double.NaN;
                splitter.VerticalAlignment = VerticalAlignment.Stretch;
                splitter.Background = System.Windows.Media.Brushes.Transparent;
            }
        }

        /// <summary>
        /// True while the export coordinator is busy or the pane is writing to the model; Shutdown
        /// refuses to continue in that case unless the application is closing.
        /// </summary>
        internal bool IsBusy => _exportCoordinator?.IsBusy == true || IsWritingModel;

        /// <summary>
        /// Both flags are needed: without a recorded intent this reports false.
        /// </summary>
        internal static bool IsRequestedOpen =>
            _hasVisibilityIntent && _isPaneRequestedOpen;

        /// <summary>
        /// Cancels everything queued and the export context and ends the reload lock, without
        /// bumping the revision and, unlike InvalidateSpoolData, without touching the list.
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

        /// <summary>
        /// Tears the pane down: hides it, cancels work, removes a highlight where possible,
        /// disposes the events, view model and autosave, and resets all static state so a later
        /// page starts fresh.
        /// </summary>
        internal static void Shutdown(UIApplication context, bool applicationShutdown)
        {
            var instance = Instance;
            if (instance == null)
            {
                return;
            }
            // Outside application shutdown, running export work blocks the teardown with an
            // exception before anything is changed.
            if (!applicationShutdown && instance.IsBusy)
            {
                throw new InvalidOperationException(
                    "SOLRONIX still has active export work.");
            }

            // Hiding first requires that Revit has the pane registered.
            if (context != null && DockablePane.PaneExists(PaneId))
            {
                context.GetDockablePane(PaneId).Hide();
            }
            // Queued requests are cancelled before their events are disposed below.
            instance.CancelWork();
            // The highlight is removed directly, only when the pane's document is still valid and
            // active and a highlight may be present; during application shutdown this is skipped.
            if (!applicationShutdown &&
                instance.SourceDocument?.IsValidObject == true &&
                ReferenceEquals(
                    context?.ActiveUIDocument?.Document,
                    instance.SourceDocument))
            {
                if (instance._visualizationRequested || instance._clearVisualizationPending)
                {
                    WorkingViewSelectionVisualizer.Apply(
                        instance.SourceDocument,
                        context.ActiveUIDocument.ActiveGraphicalView,
                        null);
                }
            }
            instance._settingsAutoSave?.Dispose();
            instance._workEvent?.Dispose();
            instance._selectionEvent?.Dispose();
            instance._spoolActionEvent?.Dispose();
            instance._spoolSaveEvent?.Dispose();
            instance.ViewModel?.Dispose();
            instance.DataContext = null;
            instance.SourceDocument = null;
            // Clears all static intent flags, so a later instance begins with no recorded
            // visibility intent.
            _lastUiApplication = null;
            _hasVisibilityIntent = false;
            _isPaneRequestedOpen = false;
            _isTemporarilyHiddenForView = false;
            _wasWorkingViewActive = false;
            Instance = null;
        }

        /// <summary>
        /// Starts the first load once the pane is usable in a working view; an already loaded list
        /// is not reloaded.
        /// </summary>
        private void EnsureInitialLoad()
        {
            if (_wasWorkingViewActive && !_hasLoadedSpools)
            {
                RequestReload();
            }
        }

        /// <summary>
        /// Asks Revit to load the visible spools through the work pair. With preserveVisualization
        /// the current highlight stays, as after a spool edit. The request is refused while a
        /// reload is pending, an export runs, no document is bound or no working view is active.
        /// </summary>
        private void RequestReload(bool preserveVisualization = false)
        {
            // An instance that is no longer the registered one does nothing, which covers calls
            // that arrive after Shutdown.
            if (!Application.Integration.SOLRONIXAccess.IsAvailable || !ReferenceEquals(Instance, this))
            {
                return;
            }

            if (!_wasWorkingViewActive ||
                SourceDocument == null ||
                _reloadPending ||
                ViewModel.IsExportRunning)
            {
                return;
            }

            Logger.Write("Reload of visible spools requested.");
            // The revision is bumped so every context captured before this reload is outdated.
            DocumentRevision++;
            CancelPendingRequests();
            _hasLoadedSpools = false;
            _reloadPending = true;
            ClearNativeTreeSelection();
            // The highlight is removed because it refers to the list about to be replaced.
            if (!preserveVisualization)
            {
                ClearVisualization();
            }
            ViewModel.BeginReload();
            UpdateSpoolEditorButtons();

            // The work pair is shared with export, but export cannot start while _reloadPending
            // makes CanUseSpoolData false, and this method refuses while an export runs.
            _workHandler.SetCommand(IsoRevitEventHandler.Command.LoadVisibleSpools);
            var requestResult = _workEvent.Raise();
            Logger.Write($"Spool reload request passed to Revit. Status={requestResult}.", LogLevel.Debug);
            // Any result other than Accepted or Pending means Revit will not run the handler, so
            // the lock is undone and the failure shown; otherwise the buttons would stay disabled.
            if (requestResult != ExternalEventRequest.Accepted &&
                requestResult != ExternalEventRequest.Pending)
            {
                _workHandler.CancelPending();
                _hasLoadedSpools = true;
                _reloadPending = false;
                ViewModel.CompleteReload(
                    null,
                    LocalizationService.GetString("Iso_ReloadFailed"));
                UpdateSpoolEditorButtons();
                Logger.Write("Spool reload request was rejected by Revit.", LogLevel.Error);
            }
        }

        /// <summary>
        /// Called after a spool edit. The reload waits for ApplicationIdle and is dropped if the
        /// document or revision changed meanwhile; the edited spool's identifiers are then kept for
        /// LoadVisibleSpools to find and expand.
        /// </summary>
        internal void ScheduleSpoolReloadAfterEdit(string pipingSystemUniqueId, string spoolName)
        {
            var context = CaptureRequestContext();
            // ApplicationIdle lets the current Revit and UI work finish before the reload is
            // requested.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
                new Action(() =>
                {
                    if (!context.IsCurrent(this))
                    {
                        return;
                    }

                    _spoolSystemToRestoreAfterReload = pipingSystemUniqueId;
                    _spoolNameToRestoreAfterReload = spoolName;
                    _expandSpoolAfterReload = true;
                    RequestReload(preserveVisualization: true);
                }));
        }

        /// <summary>
        /// Loads spool data from the Revit model with the supplied UIApplication and rebuilds the
        /// list, timing each phase. The order matters: flags are reset before the view model is
        /// updated, the search filter is reapplied, and the saved or edited selection is restored
        /// last on the new list.
        /// </summary>
        internal void LoadVisibleSpools(UIApplication uiApplication)
        {
            using (var log = new PerformanceLog("Load spool list and update synchronously"))
            {
                List<SpoolElement> spools = null;
                string error = null;
                try
                {
                    using (log.Measure("Spools: load model data total (including subphases)"))
                    {
                        // A null result becomes an empty list; an exception leaves spools null and
                        // the message becomes the list's error.
                        spools = SpoolLoadingService.LoadVisibleSpools(uiApplication, log)
                            ?? new List<SpoolElement>();
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    Logger.Write(ex, LogLevel.Error);
                }

                // The reload lock ends even after an error, so the Reload button is usable again.
                _reloadPending = false;
                _hasLoadedSpools = true;
                // Replacing the list can change the TreeView's selected item; the guard keeps that
                // from being handled as user input.
                _ignoreTreeSelectionChanged = true;
                try
                {
                    using (log.Measure($"Spool list: update ViewModel and bindings (Spools={spools?.Count ?? 0})"))
                    {
                        ViewModel.CompleteReload(spools, error);
                    }
                }
                finally
                {
                    _ignoreTreeSelectionChanged = false;
                }

                // Any native selection left over from the old list is cleared before a selection
                // is restored.
                using (log.Measure("Spool list: clear previous tree selection"))
                {
                    ClearNativeTreeSelection();
                }

                using (log.Measure("Spool list: update search filter"))
                {
                    // Reapplies the current search text to the reloaded spools.
                    RefreshSpoolFilter();
                }

                using (log.Measure("Spool list: restore selection after reload"))
                {
                    // Uses the snapshot from RememberSelectionForReload; without one it does
                    // nothing.
                    RestoreSelectionAfterReload();
                }

                if (_expandSpoolAfterReload)
                {
                    using (log.Measure("Spool list: select, expand and scroll to edited spool"))
                    {
                        // The piping-system UniqueId is tried first and the spool name second; for
                        // example, if the system id is blank or not found, a spool with exactly
                        // the stored name is used.
                        var edited = ViewModel.SpoolElements.FirstOrDefault(spool =>
                            !string.IsNullOrWhiteSpace(_spoolSystemToRestoreAfterReload) &&
                            string.Equals(spool.PipingSystem?.UniqueId,
                                _spoolSystemToRestoreAfterReload,
                                StringComparison.Ordinal));
                        // Name matching is ordinal, so it is case-sensitive.
                        edited = edited ??
                            ViewModel.SpoolElements.FirstOrDefault(spool =>
                                string.Equals(spool.Name, _spoolNameToRestoreAfterReload,
                                    StringComparison.Ordinal));
                        // The targets are cleared before use, so the expansion happens only after
                        // the reload that was scheduled for it.
                        _spoolSystemToRestoreAfterReload = null;
                        _spoolNameToRestoreAfterReload = null;
                        _expandSpoolAfterReload = false;
                        if (edited != null)
                        {
                            ViewModel.SelectSpool(edited, false, false, GetVisibleSpools());
                            SelectTreeItem(edited, null, expandRoot: true);
                        }
                    }
                }

                using (log.Measure("Spool list: update buttons"))
                {
                    UpdateSpoolEditorButtons();
                }
                Logger.Write(error == null
                    ? $"Visible spools reloaded. Spools={spools?.Count ?? 0}."
                    : "Visible spools could not be fully loaded.",
                    error == null ? LogLevel.Info : LogLevel.Warning);
            }
        }

        /// <summary>
        /// Filters the root spools only: a spool shows when its name, or any of its sub-spools'
        /// names, contains the search text ignoring case. Example: "12" shows "L-120" and also a
        /// spool "A" with a sub-spool "A-12"; all sub-spools under a shown spool stay visible.
        /// </summary>
        private void RefreshSpoolFilter()
        {
            var view = CollectionViewSource.GetDefaultView(ViewModel.SpoolElements);
            if (view == null)
            {
                return;
            }

            // The filter reads _spoolSearchText on each evaluation, so it uses whatever text the
            // latest call stored.
            view.Filter = item =>
            {
                // Empty or whitespace text shows every item, including ones that are not
                // SpoolElement.
                if (string.IsNullOrWhiteSpace(_spoolSearchText))
                {
                    return true;
                }

                if (!(item is SpoolElement spool))
                {
                    return false;
                }

                // A null name never matches, because the null result does not compare as >= 0.
                return spool.Name?.IndexOf(_spoolSearchText,
                    StringComparison.OrdinalIgnoreCase) >= 0 ||
                    spool.SubSpools.Any(subSpool =>
                        subSpool.Name?.IndexOf(_spoolSearchText,
                            StringComparison.OrdinalIgnoreCase) >= 0);
            };
            view.Refresh();
        }

        /// <summary>
        /// Visible means present in the tree after filtering; range selection and picking use this
        /// list.
        /// </summary>
        private List<SpoolElement> GetVisibleSpools()
        {
            return SpoolTreeSelection.GetVisibleSpools(SpoolList);
        }

        /// <summary>Selects and ensures visibility of an item chosen in the Revit view.</summary>
        internal void SelectPickedSpool(object pickedItem)
        {
            if (pickedItem == null)
            {
                return;
            }

            // A picked sub-spool is resolved to its root spool, since the filter and the root
            // selection work on roots.
            var pickedSpool = pickedItem as SpoolElement
                ?? ViewModel.FindParentSpool(pickedItem as SubSpoolElement);
            if (pickedSpool == null)
            {
                return;
            }

            // Clear the search filter when it hides the picked spool.
            if (!GetVisibleSpools().Contains(pickedSpool))
            {
                // Clearing the box fires TextChanged, which refreshes the filter so the picked
                // spool is visible before it is selected.
                SpoolSearchBox.Text = string.Empty;
            }

            ClearNativeTreeSelection();
            if (pickedItem is SubSpoolElement pickedSubSpool)
            {
                ViewModel.SelectSubSpool(pickedSubSpool);
            }
            else
            {
                ViewModel.SelectSpool(pickedSpool, controlPressed: false,
                    shiftPressed: false, GetVisibleSpools());
            }
            SelectTreeItem(pickedSpool, pickedItem as SubSpoolElement);
            // Highlights unconditionally, because a pick always replaces what the view shows.
            VisualizeSelection();
            UpdateSpoolEditorButtons();
        }


        /// <summary>
        /// Changes the native tree selection with the guard set, so SpoolList_SelectedItemChanged
        /// does not select again; the flag is cleared even if selection throws.
        /// </summary>
        private void SelectTreeItem(SpoolElement rootSpool,
            SubSpoolElement subSpool,
            bool expandRoot = false)
        {
            _ignoreTreeSelectionChanged = true;
            try
            {
                SpoolTreeSelection.SelectItem(
                    SpoolList, rootSpool, subSpool, expandRoot);
            }
            finally
            {
                _ignoreTreeSelectionChanged = false;
            }
        }


        /// <summary>
        /// Same guard as SelectTreeItem, so clearing the native selection does not reach the view
        /// model.
        /// </summary>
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

        /// <summary>
        /// Text parts such as a Run are FrameworkContentElement, which also has a DataContext; any
        /// other source gives null.
        /// </summary>
        private static object GetDataContext(object source)
        {
            if (source is FrameworkElement frameworkElement)
            {
                return frameworkElement.DataContext;
            }

            return (source as FrameworkContentElement)?.DataContext;
        }

        /// <summary>
        /// Walks up the visual tree from the click source to the first T, returning null when none
        /// is found.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child)
            where T : DependencyObject
        {
            var parent = child;
            while (parent != null)
            {
                if (parent is T result)
                {
                    return result;
                }

                // GetParent throws for elements that are not visuals, such as a Run; the walk then
                // stops and returns null.
                try
                {
                    parent = VisualTreeHelper.GetParent(parent);
                }
                catch
                {
                    break;
                }
            }

            return default(T);
        }

        /// <summary>
        /// Sends the selected elements as a highlight request through the selection pair.
        /// </summary>
        private void VisualizeSelection()
        {
            if (!CanUseSpoolData)
            {
                return;
            }

            var elements = ViewModel.GetSelectedElements();
            _selectionHandler.SetCommand(IsoRevitEventHandler.Command.SetSelection);
            _selectionHandler.SetCommandElements(elements);
            var result = _selectionEvent.Raise();
            Logger.Write($"Iso highlight requested: elements={elements.Count}, externalEvent={result}.", LogLevel.Debug);
            if (result == ExternalEventRequest.Accepted ||
                result == ExternalEventRequest.Pending)
            {
                // An empty selection is still sent but is not counted as an active highlight.
                _visualizationRequested = elements.Count > 0;
                _clearVisualizationPending = false;
            }
        }

        /// <summary>Updates the CAD view only when item selection identity changed.</summary>
        private void VisualizeSelectionIfChanged(IList<object> previousSelection)
        {
            // Compares by reference and count only, so order does not matter: previous {A, B} and
            // current {B, A} send nothing, while {A} to {A, B} triggers a highlight.
            var currentSelection = ViewModel.GetSelectedExportItems();
            var changed = previousSelection == null ||
                previousSelection.Count != currentSelection.Count ||
                previousSelection.Any(previous =>
                    !currentSelection.Any(current => ReferenceEquals(previous, current)));

            if (changed)
            {
                VisualizeSelection();
            }
        }

        /// <summary>
        /// Requests removal of the selection highlight in the active view and
        /// remembers a pending reset when Revit does not accept the request.
        /// </summary>
        private void ClearVisualization(bool force = false)
        {
            // Without a document there is no view to reset.
            if (SourceDocument == null)
            {
                return;
            }
            // Without force, a reset is sent only when a highlight was requested earlier; the
            // toolbar button passes force to reset in any case.
            if (!force && !_visualizationRequested)
            {
                return;
            }

            _selectionHandler.SetCommand(IsoRevitEventHandler.Command.ClearSelection);
            var result = _selectionEvent.Raise();
            Logger.Write($"Iso highlight reset requested: externalEvent={result}.", LogLevel.Debug);
            if (result == ExternalEventRequest.Accepted ||
                result == ExternalEventRequest.Pending)
            {
                _visualizationRequested = false;
                _clearVisualizationPending = false;
            }
            else
            {
                // The reset is remembered so ProcessPendingVisualizationClear can apply it
                // directly later.
                _clearVisualizationPending = true;
            }
        }

        /// <summary>Retries a visualization reset while the view API is available.</summary>
        public static void ProcessPendingVisualizationClear(UIApplication uiApplication)
        {
            // Runs only when a reset is pending and the active document is the pane's document
            // with a graphical view.
            var instance = Instance;
            var document = uiApplication?.ActiveUIDocument;
            var model = document?.Document;
            var view = document?.ActiveGraphicalView;
            if (instance == null ||
                !instance._clearVisualizationPending ||
                model == null ||
                view == null ||
                !IsoRequestContext.IsSameDocument(instance.SourceDocument, model))
            {
                return;
            }

            try
            {
                Logger.Write("Running deferred Iso highlight reset.", LogLevel.Debug);
                // Applying null resets the highlight directly, without an external event.
                WorkingViewSelectionVisualizer.Apply(model, view, null);
                instance._clearVisualizationPending = false;
                instance._visualizationRequested = false;
            }
            catch (Exception ex)
            {
                // On failure the pending flag stays set, so the next call tries again.
                Logger.Write(ex, LogLevel.Debug);
            }
        }

        /// <summary>
        /// Shows the panel if a working view is active.
        /// </summary>
        public static void ShowPane(UIApplication uiApplication)
        {
            // Opens the pane only in a working view; otherwise it just logs.
            if (!Application.Integration.SOLRONIXAccess.IsAvailable)
            {
                return;
            }
            if (!CanShowInActiveView(uiApplication))
            {
                Logger.Write("Iso panel not opened: working view is not active.", LogLevel.Warning);
                return;
            }

            // The UI application is kept so dialogs and CloseWindow have it later.
            _lastUiApplication = uiApplication;
            // Binds the page to the active document first, so the load below targets the right
            // model.
            Instance?.EnsureDocument(uiApplication);
            _wasWorkingViewActive = true;
            _hasVisibilityIntent = true;
            _isPaneRequestedOpen = true;
            _isTemporarilyHiddenForView = false;
            // Intent flags are set before Show, so they are already in place for any visibility
            // notification from this show.
            var pane = uiApplication.GetDockablePane(PaneId);
            pane.Show();
            Logger.Write("Iso panel opened.");
            // After showing, an unloaded list starts its first load.
            Instance?.EnsureInitialLoad();
        }

        /// <summary>
        /// Wird vom SOLRONIX-Ribbonbutton verwendet.
        /// </summary>
        public static void TogglePane(UIApplication uiApplication)
        {
            if (!Application.Integration.SOLRONIXAccess.IsAvailable)
            {
                return;
            }

            // Unlike ShowPane, a null application is checked here before any pane lookup.
            if (uiApplication == null)
                return;
            _lastUiApplication = uiApplication;
            Instance?.EnsureDocument(uiApplication);

            var pane =uiApplication.GetDockablePane(PaneId);
            // Hiding through the toggle counts as the user closing the pane, so it does not come
            // back on the next working view.
            if (pane.IsShown())
            {
                // Opening uses the same working-view rule and intent flags as ShowPane.
                HidePane(uiApplication, preserveVisibilityIntent: false);
            }
            else
            {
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
        }

        /// <summary>
        /// Hides the pane from the code-behind while keeping the visibility intent.
        /// </summary>
        public static void CloseWindow()
        {
            // Uses the stored UI application; if none was stored, HidePane returns without hiding.
            HidePane(_lastUiApplication, preserveVisibilityIntent: true);
        }

        /// <summary>Records user-driven pane toggles performed outside SOLRONIX buttons.</summary>
        public static void NotifyPaneVisibilityChanged(DockablePaneId paneId,
            bool isShown)
        {
            if (paneId == null || !paneId.Equals(PaneId))
            {
                return;
            }
            // A pane shown while SOLRONIX access is unavailable is not recorded as wanted.
            if (isShown && !Application.Integration.SOLRONIXAccess.IsAvailable)
            {
                return;
            }
            // Showing by any route records the pane as wanted and starts the first load.
            if (isShown)
            {
                _hasVisibilityIntent = true;
                _isPaneRequestedOpen = true;
                _isTemporarilyHiddenForView = false;
                Instance?.EnsureInitialLoad();
            }
            else if (!_isTemporarilyHiddenForView)
            {
                // A hide that this code did not mark as temporary is treated as the user closing
                // the pane, and the highlight is removed with it.
                _hasVisibilityIntent = true;
                _isPaneRequestedOpen = false;
                Instance?.ClearVisualization();
            }
        }

        /// <summary>
        /// Blendet die DockablePane im View-Changed-Handler ein, wenn wieder eine
        /// Working View aktiv ist (und sie vorher von uns geschlossen wurde),
        /// bzw. blendet sie aus, wenn eine Nicht-Working View aktiviert wird.
        /// </summary>
        public static void EnforceWorkingViewVisibility(UIApplication uiApplication)
        {
            // Called on view changes; hides the pane outside working views and shows it again when
            // a working view returns and the user had wanted it open.
            if (uiApplication == null)
                return;
            _lastUiApplication = uiApplication;
            // When access is unavailable the pane is hidden as closed instead of temporarily, so
            // it does not return by itself.
            var enabled = Application.Integration.SOLRONIXAccess.IsAvailable;
            if (enabled)
            {
                Instance?.EnsureDocument(uiApplication);
            }

            try
            {
                var pane = uiApplication.GetDockablePane(PaneId);
                var isCurrentlyShown = pane.IsShown();
                var isWorkingView = CanShowInActiveView(uiApplication);
                // True only on the switch from a non-working view to a working view.
                var workingViewActivated = isWorkingView && !_wasWorkingViewActive;
                _wasWorkingViewActive = isWorkingView;

                // Example: with the pane open, switching to a non-working view hides it
                // temporarily; switching back then matches the branch below and shows it.
                if (!isWorkingView)
                {
                    if (isCurrentlyShown)
                    {
                        HidePane(uiApplication, preserveVisibilityIntent: enabled);
                    }
                    return;
                }

                // ShowPane itself sets _wasWorkingViewActive and the intent flags again before
                // showing.
                if (workingViewActivated && _isPaneRequestedOpen)
                {
                    ShowPane(uiApplication);
                }
                else if (isCurrentlyShown)
                {
                    // A pane already shown without a recorded intent, for example one Revit
                    // displayed by itself, is adopted as wanted open.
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
        /// Hides the pane. With preserveVisibilityIntent the hide is temporary and the user's wish
        /// is kept; without it, the pane is recorded as closed by the user. A pane already hidden
        /// is left as it is.
        /// </summary>
        private static void HidePane(UIApplication uiApplication,
            bool preserveVisibilityIntent)
        {
            if (uiApplication == null)
            {
                return;
            }

            try
            {
                var pane = uiApplication.GetDockablePane(PaneId);
                if (!pane.IsShown())
                {
                    return;
                }

                // With no recorded intent, a shown pane is taken as wanted open, so a temporary
                // hide can later bring it back.
                if (preserveVisibilityIntent)
                {
                    if (!_hasVisibilityIntent)
                    {
                        _hasVisibilityIntent = true;
                        _isPaneRequestedOpen = true;
                    }
                    // A temporary hide counts only when the pane was wanted; otherwise the
                    // following hide notification records it as closed.
                    _isTemporarilyHiddenForView = _isPaneRequestedOpen;
                }
                else
                {
                    // Closing clears the temporary mark, so the pane stays hidden on later working
                    // views.
                    _hasVisibilityIntent = true;
                    _isPaneRequestedOpen = false;
                    _isTemporarilyHiddenForView = false;
                }

                // The highlight is removed before hiding, because a hidden pane cannot clear it.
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
        /// True only for a non-family document whose active graphical view is a working view, and
        /// only while SOLRONIX access is available.
        /// </summary>
        private static bool CanShowInActiveView(UIApplication uiApplication)
        {
            var document = uiApplication?.ActiveUIDocument;
            return document?.Document != null &&
                Application.Integration.SOLRONIXAccess.IsAvailable &&
                !document.Document.IsFamilyDocument &&
                WorkingViewService.IsWorkingView(document.ActiveGraphicalView);
        }

        /// <summary>
        /// Revit calls this when registering the pane; the page itself becomes the pane content.
        /// </summary>
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;
            // The pane starts hidden; it appears only through ShowPane, TogglePane or the user.
            data.VisibleByDefault = false;

            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Right,
                MinimumWidth = MinimumDockPaneWidth
            };
        }

        /// <summary>
        /// Loads each toolbar image once for its current state, because IsEnabledChanged does not
        /// fire for the initial value.
        /// </summary>
        private void InitializeSpoolToolbarButtons()
        {
            var buttons = new[]
            {
                ReloadSpoolsButton,
                PickSpoolButton,
                AddSpoolToSelectionButton,
                AddSplitPointButton,
                RemoveSplitPointButton,
                ClearHighlightButton
            };
            foreach (var button in buttons)
            {
                // Default event arguments work because the handler reads only the button.
                SpoolToolbarButton_IsEnabledChanged(button, default(DependencyPropertyChangedEventArgs));
            }
        }

        /// <summary>
        /// Recomputes every toolbar and editor enable state from the current flags and selection;
        /// the coordinator receives it as a callback so the state also updates after export steps.
        /// </summary>
        internal void UpdateSpoolEditorButtons()
        {
            // Returns until the named controls exist.
            if (ReloadSpoolsButton == null)
            {
                return;
            }
            // Spool actions, the tree and the parameter grid are blocked while spool data is
            // unusable or an export runs.
            var blocked = !CanUseSpoolData || ViewModel.IsExportRunning;
            var selected = ViewModel.GetSelectedElements();
            var singleSpool = ViewModel.GetSingleSelectedRootSpool();
            // Reload does not need a loaded list, only a working view, a document, no pending
            // reload and no running export, so it stays usable after a failed load.
            ReloadSpoolsButton.IsEnabled = _wasWorkingViewActive &&
                SourceDocument != null &&
                !_reloadPending &&
                !ViewModel.IsExportRunning;
            SpoolList.IsEnabled = !blocked;
            SpoolParameterGrid.IsEnabled = !blocked;
            PickSpoolButton.IsEnabled = !blocked &&
                ViewModel.SpoolElements.Count > 0;
            AddSpoolToSelectionButton.IsEnabled = !blocked &&
                selected.Count > 0;
            // Same rules as the click handlers: adding a split point needs one root spool with
            // more than one element, removing one needs a spool with split points.
            AddSplitPointButton.IsEnabled = !blocked &&
                singleSpool != null &&
                singleSpool.Elements.Size > 1;
            RemoveSplitPointButton.IsEnabled = !blocked &&
                singleSpool != null &&
                !singleSpool.SplitPoints.IsEmpty;
        }

        /// <summary>
        /// Passes the whole spool list to the save handler on the dedicated save pair, so saving
        /// does not replace a command queued on the other handlers.
        /// </summary>
        private void SaveSpoolParameters()
        {
            if (!CanUseSpoolData || ViewModel.IsExportRunning)
            {
                return;
            }
            _spoolSaveHandler.SetSpoolElements(ViewModel.SpoolElements.ToList());
            _spoolSaveHandler.SetCommand(IsoRevitEventHandler.Command.SaveSpoolValues);
            _spoolSaveEvent.Raise();
        }

        // ---------------- Export orchestration ----------------

        /// <summary>
        /// Sequentially executes the selected export actions and runs the viewer afterward.
        /// </summary>
        private void StartExport(object clickedItem,
            bool generateIso,
            bool openViewer = false)
        {
              // ISO output also requires configured ISO settings; PCF and viewer only need usable
              // spool data and no running export.
              if (!CanUseSpoolData ||
                ViewModel.IsExportRunning ||
                (generateIso && !ViewModel.Settings.IsIsoExportConfigured))
            {
                return;
            }
            // The clicked row goes to the view model before the coordinator starts, so the action
            // starts from the row that was clicked.
            ViewModel.EnsureActionSelection(clickedItem);
            _exportCoordinator.StartExport(generateIso, openViewer);
        }
        /// <summary>
        /// Callback for the coordinator: configures the work handler with the spool list and
        /// request, and returns true only when Revit accepted or queued the event.
        /// </summary>
        private bool RequestPcfExport(IsoExportRequest request)
        {
            _workHandler.SetSpoolElements( ViewModel.SpoolElements.ToList());
            _workHandler.SetExportRequest(request);
            _workHandler.SetCommand(IsoRevitEventHandler.Command.Export);
            var result = _workEvent.Raise();
            return result == ExternalEventRequest.Accepted ||
                result == ExternalEventRequest.Pending;
        }

        /// <summary>
        /// Same as RequestPcfExport but with the validation command, so its result comes back
        /// through OnPcfValidated.
        /// </summary>
        private bool RequestPcfValidation(IsoExportRequest request)
        {
            _workHandler.SetSpoolElements(ViewModel.SpoolElements.ToList());
            _workHandler.SetExportRequest(request);
            _workHandler.SetCommand(IsoRevitEventHandler.Command.ValidatePcfExport);
            var result = _workEvent.Raise();
            return result == ExternalEventRequest.Accepted ||
                result == ExternalEventRequest.Pending;
        }

        /// <summary>
        /// Asks for the PCF target file, starting in the remembered folder, the last PCF path or
        /// the configured PCF folder, and suggesting the request's current file name. Cancelling
        /// returns false; an exception is shown on the request's items and also returns false.
        /// </summary>
        private bool SelectPcfPath(IsoExportRequest request)
        {
            try
            {
                var path = FileDialogHelper.SaveFile(
                    FileDialogType.PcfFile,
                    FileDialogPathHistory.GetInitialDirectory(
                        FileDialogPurpose.PcfExport,
                        PcfExportDialogState.LastSelectedPath,
                        SettingsManager.Iso.PcfOutputFolder),
                    Path.GetFileName(request.PcfPath),
                    _lastUiApplication?.MainWindowHandle ?? IntPtr.Zero);
                if (string.IsNullOrWhiteSpace(path))
                {
                    return false;
                }

                FileDialogPathHistory.Remember(FileDialogPurpose.PcfExport, path);
                // The chosen path replaces the request's path, so the export writes to the file
                // the user picked.
                request.PcfPath = path;
                return true;
            }
            catch (Exception ex)
            {
                ViewModel.SetImmediateError(request.Items, ex.Message);
                Logger.Write(ex, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Results for PCF export, validation and failure are passed straight on to the
        /// coordinator, which owns the export sequence.
        /// </summary>
        internal void OnPcfCompleted(IsoExportRequest request,
            Export.Pcf.PcfBuilder.ParsingErrorType result)
        {
            _exportCoordinator.OnPcfCompleted(request, result);
        }

        internal void OnPcfValidated(IsoExportRequest request,
            Export.Pcf.PcfBuilder.ParsingErrorType result)
        {
            _exportCoordinator.OnPcfValidated(request, result);
        }

        internal void OnPcfFailed(IsoExportRequest request, string message)
        {
            _exportCoordinator.OnPcfFailed(request, message);
        }

    }
}
