/*
 * Drives a Revit dialog that picks an older snapshot of the active document and either a newer
 * snapshot or the live model, then sends compare, reset and filter-loading requests to Revit
 * through an external event and shows the outcome in a status line. Calendars, snapshot lists and
 * selections are rebuilt together by RefreshAll from the shared _snapshots list and the persisted
 * last-used paths, while _isLoading and _isRefreshing silence the selection handlers that those
 * rebuilds fire. A side panel follows the Revit selection and builds one element's change history
 * on a background task, dropping stale results through a request version counter. Imported history
 * databases reload the snapshot list in place.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Helper.Revit;
using telretia.Core.Settings;
using Settings = telretia.Core.Settings.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ElementId = Autodesk.Revit.DB.ElementId;
using FileDialogHelper = telretia.Core.Helper.FileDialogHelper;
using UIFileDialogType = telretia.Core.Helper.FileDialogType;
using WpfBorder = System.Windows.Controls.Border;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfGrid = System.Windows.Controls.Grid;
using WpfItemsControl = System.Windows.Controls.ItemsControl;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfPopup = System.Windows.Controls.Primitives.Popup;
using WpfScrollViewer = System.Windows.Controls.ScrollViewer;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTreeView = System.Windows.Controls.TreeView;
using WpfTreeViewItem = System.Windows.Controls.TreeViewItem;
using Visibility = System.Windows.Visibility;
namespace telretia.Modules.DocumentEditHistory.Windows
{
    public partial class DocumentEditHistoryCompareWindow : Window
    {
        /// <summary>
        /// Window widths for the hidden and shown element history panel; SetElementHistoryExpanded
        /// pins Width, MinWidth and MaxWidth to one of them.
        /// </summary>
        private const double CollapsedWindowWidth = 860.0;
        private const double ExpandedWindowWidth = 1352.0;
        private readonly Autodesk.Revit.UI.UIApplication _uiApplication;
        private readonly Document _document;
        /// <summary>
        /// Id of the 3D view passed to the constructor, as a long, or -1 when no view was given;
        /// every request carries it to the handler.
        /// </summary>
        private readonly long _boundViewIdValue;
        /// <summary>
        /// Identity key of the document; it scopes the snapshot lookup, both persisted last-used
        /// path keys and the user filter cache key.
        /// </summary>
        private readonly string _documentSettingsKey;
        /// <summary>
        /// Holds the pending request and reports back through Completed; the external event runs it
        /// when Revit grants API access.
        /// </summary>
        private readonly DocumentEditHistoryCompareExternalEventHandler _handler;
        private readonly ExternalEvent _externalEvent;
        /// <summary>
        /// Snapshot infos for this document, treated as ordered oldest first: ReloadSnapshots reads
        /// index 0 as the oldest and the last index as the newest.
        /// </summary>
        private IReadOnlyList<DocumentEditHistorySnapshotInfo> _snapshots;
        /// <summary>
        /// Local dates with at least one snapshot; the older calendar enables and bolds only these
        /// days.
        /// </summary>
        private HashSet<DateTime> _snapshotDates;
        private DateTime _oldCalendarMonth;
        private DateTime _newCalendarMonth;
        /// <summary>
        /// Selected calendar days; null on the newer side when no snapshot is newer than the older
        /// selection.
        /// </summary>
        private DateTime? _oldSelectedDate;
        private DateTime? _newSelectedDate;
        /// <summary>
        /// Set while controls are filled from code, so change handlers neither persist half-filled
        /// state nor refresh the history panel.
        /// </summary>
        private bool _isLoading;
        private readonly string _oldSnapshotPathSettingsKey;
        private readonly string _newSnapshotPathSettingsKey;
        /// <summary>
        /// Month bounds of the whole snapshot list that limit the older calendar; both are null for
        /// an empty list, which disables its month buttons.
        /// </summary>
        private DateTime? _oldestSnapshotMonth;
        private DateTime? _newestSnapshotMonth;
        /// <summary>
        /// Re-entrancy guard for RefreshAll: replacing list sources and selections raises
        /// SelectionChanged, and OldSnapshotListBox_SelectionChanged returns while this is set.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// Set on close; callbacks arriving later from the external event, the database import or a
        /// history search check it and do nothing.
        /// </summary>
        private bool _isClosed;
        private readonly string _snapshotDirectory;
        private readonly string _modelName;
        /// <summary>
        /// Revision read after the last successful database import; null until then. It is part of
        /// the user filter cache key, so an import forces the user list to reload.
        /// </summary>
        private string _lastSnapshotRevision;
        /// <summary>
        /// True from RaiseRequest until the completion callback, or during a database import;
        /// further requests and imports are ignored while it is set.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Key the user list was last loaded for and the key of the load in flight; the completion
        /// compares the pending key with the current one to spot a stale result.
        /// </summary>
        private string _cachedUserFilterKey;
        private string _pendingUserFilterKey;
        /// <summary>
        /// Document change revision the workset list reflects and the revision captured when a
        /// reload was raised; the workset popup reloads only when the current revision differs.
        /// </summary>
        private string _worksetFilterRevision;
        private string _pendingWorksetFilterRevision;
        /// <summary>
        /// Cancels the running element history search; a new source is made per single selection
        /// and disposed by CancelElementHistorySearch.
        /// </summary>
        private CancellationTokenSource _elementHistoryCancellationTokenSource;
        /// <summary>
        /// Bumped on every selection change, refresh request, import and close; a finished search
        /// applies its result only while the version it captured is still current.
        /// </summary>
        private int _elementHistoryRequestVersion;
        private bool _elementHistoryExpanded;
        /// <summary>
        /// Reads the freeze colour from settings, clamping each stored channel into 0 to 255 first.
        /// </summary>
        private WpfColor GetFreezeColor() => WpfColor.FromRgb(ClampByte(Settings.DocumentEditHistoryCompareFreezeColorRed.Value), ClampByte(Settings.DocumentEditHistoryCompareFreezeColorGreen.Value), ClampByte(Settings.DocumentEditHistoryCompareFreezeColorBlue.Value));
        private void FreezeColorPreview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Marks the click handled and shows the picker modally over this window; a cancelled
            // picker returns without changing settings.
            e.Handled = true; var dialog = new DocumentEditHistoryColorPickerWindow(GetFreezeColor()) { Owner = this }; if (!dialog.ShowDialog().GetValueOrDefault()) return;
            Settings.DocumentEditHistoryCompareFreezeColorRed.Value = dialog.SelectedColor.R; Settings.DocumentEditHistoryCompareFreezeColorGreen.Value = dialog.SelectedColor.G; Settings.DocumentEditHistoryCompareFreezeColorBlue.Value = dialog.SelectedColor.B;
            // Saved straight to settings rather than through SaveSettingsFromControls, so picking
            // this colour starts no element history refresh.
            Settings.Save(); UpdateColorPreviews();
        }
        /// <summary>
        /// Fills the freeze section of the history panel: for every stored freeze that holds the
        /// element, matched by UniqueId, it adds the freeze name and lines for creator, geometry
        /// state, geometry deltas and membership counts. Freezes without the element are skipped,
        /// and the section collapses when none match.
        /// </summary>
        private void ShowFreezeHistory(Document document, DocumentEditHistoryElementSnapshot current, double toleranceMillimeters)
        {
            // Negative tolerances become zero, then millimetres are divided by 304.8 to give the
            // feet value the geometry check takes; 3.048 mm becomes 0.01 ft.
            var items = new List<FreezeHistoryDisplayItem>(); var toleranceFeet = Math.Max(0, toleranceMillimeters) / 304.8;
            foreach (var freeze in DocumentEditHistoryFreezeStorage.Load(document))
            {
                var frozen = freeze.Elements.FirstOrDefault(x => x.Snapshot.UniqueId == current.UniqueId); if (frozen == null) continue;
                // hasGeometry is true when either the frozen or the current snapshot has geometry;
                // it only chooses the wording below.
                var changed = DocumentEditHistoryCompareService.IsGeometryChanged(frozen.Snapshot, current, toleranceFeet); var hasGeometry = DocumentEditHistoryFreezeService.HasGeometry(frozen.Snapshot) || DocumentEditHistoryFreezeService.HasGeometry(current);
                // The state line is chosen in order: no geometry on either side gives the
                // unavailable text, otherwise the changed or unchanged text.
                var lines = new List<string> { telretia.Core.i18n.GetString("DocumentEditHistoryFreeze_Created", freeze.CreatedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture), freeze.CreatedBy), telretia.Core.i18n.GetString(!hasGeometry ? "DocumentEditHistoryFreeze_Unavailable" : changed ? "DocumentEditHistoryFreeze_Changed" : "DocumentEditHistoryFreeze_Unchanged") };
                // Movement, size and rotation details are added only when the geometry counts as
                // changed beyond the tolerance.
                if (changed) AddFreezeGeometryDetails(lines, frozen.Snapshot.Location, current.Location);
                // A membership line appears only when something was added or removed; 2 added and
                // 0 removed gives a line, 0 and 0 gives none.
                DocumentEditHistoryFreezeService.GetMembershipChanges(document, frozen, out var added, out var removed); if (added + removed > 0) lines.Add(telretia.Core.i18n.GetString("DocumentEditHistoryFreeze_Membership", added, removed));
                items.Add(new FreezeHistoryDisplayItem { Header = freeze.Name, Details = string.Join(Environment.NewLine, lines) });
            }
            // Items are rebuilt on each call, so an element that left all freezes hides the
            // section again.
            ElementHistoryFreezesItemsControl.ItemsSource = items; ElementHistoryFreezesPanel.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// Appends up to three lines comparing frozen and current locations: reference point
        /// movement, bounding box extent change per axis, and rotation change. Each line is skipped
        /// when either side lacks the data it needs.
        /// </summary>
        private static void AddFreezeGeometryDetails(List<string> details, DocumentEditHistoryLocationSnapshot baseline, DocumentEditHistoryLocationSnapshot current)
        {
            // Converts feet to millimetres and writes positives with a plus sign, negatives with a
            // minus and zero as a bare 0; 0.01 ft becomes "+3.05".
            string Format(double feet) => (feet * 304.8).ToString("+0.##;-0.##;0", CultureInfo.CurrentCulture);
            var baselinePoint = GetFreezeReferencePoint(baseline); var currentPoint = GetFreezeReferencePoint(current);
            if (baselinePoint != null && currentPoint != null)
            {
                // Deltas stay in feet until formatted; the distance is the straight-line length,
                // so dx 3, dy 4, dz 0 ft gives 5 ft, shown as 1524.
                var dx = currentPoint.X - baselinePoint.X; var dy = currentPoint.Y - baselinePoint.Y; var dz = currentPoint.Z - baselinePoint.Z;
                details.Add(telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryMovement", Format(dx), Format(dy), Format(dz), (Math.Sqrt(dx * dx + dy * dy + dz * dz) * 304.8).ToString("0.##", CultureInfo.CurrentCulture)));
            }
            var before = baseline?.BoundingBox; var after = current?.BoundingBox;
            // Compares extents, not positions: a box whose X size grows from 2 ft to 3 ft reports
            // "+304.8" on X even when it did not move.
            if (before?.Min != null && before.Max != null && after?.Min != null && after.Max != null)
                details.Add(telretia.Core.i18n.GetString("DocumentEditHistoryFreeze_Dimensions", Format((after.Max.X - after.Min.X) - (before.Max.X - before.Min.X)), Format((after.Max.Y - after.Min.Y) - (before.Max.Y - before.Min.Y)), Format((after.Max.Z - after.Min.Z) - (before.Max.Z - before.Min.Z))));
            if (baseline?.Rotation != null && current?.Rotation != null)
            {
                // Atan2 of sine and cosine wraps the difference into minus pi to pi before
                // converting to degrees, so a change from 350 to 10 degrees reads +20 instead of
                // -340.
                var delta = current.Rotation.Value - baseline.Rotation.Value;
                details.Add(telretia.Core.i18n.GetString("DocumentEditHistoryFreeze_Rotation", (Math.Atan2(Math.Sin(delta), Math.Cos(delta)) * 180 / Math.PI).ToString("+0.##;-0.##;0", CultureInfo.CurrentCulture)));
            }
        }
        /// <summary>
        /// Chooses the point used for movement: the stored point when present, else the midpoint of
        /// two ends, each taken from the curve when set and from the bounding box corner otherwise.
        /// Start (0,0,0) and end (10,4,2) give (5,2,1); a missing end gives null and no movement
        /// line.
        /// </summary>
        private static DocumentEditHistoryXyzSnapshot GetFreezeReferencePoint(DocumentEditHistoryLocationSnapshot location)
        {
            if (location?.Point != null) return location.Point;
            var start = location?.CurveStart ?? location?.BoundingBox?.Min; var end = location?.CurveEnd ?? location?.BoundingBox?.Max;
            return start == null || end == null ? null : new DocumentEditHistoryXyzSnapshot((start.X + end.X) / 2, (start.Y + end.Y) / 2, (start.Z + end.Z) / 2);
        }
        internal DocumentEditHistoryCompareWindow(Autodesk.Revit.UI.UIApplication uiApplication, View3D boundView)
        {
            // Document, snapshot directory and key are set before ReloadSnapshots, which reads
            // both.
            InitializeComponent(); _uiApplication = uiApplication; _document = uiApplication?.ActiveUIDocument?.Document;
            _boundViewIdValue = boundView?.Id.ToLongValue() ?? -1; _documentSettingsKey = DocumentEditHistoryService.GetDocumentIdentity(_document);
            _snapshotDirectory = DocumentEditHistoryService.GetSnapshotDirectoryForDocument(_document); _modelName = _document.Title;
            _oldSnapshotPathSettingsKey = "DocumentEditHistoryCompare.OldSnapshot." + _documentSettingsKey; _newSnapshotPathSettingsKey = "DocumentEditHistoryCompare.NewSnapshot." + _documentSettingsKey;
            // Workset options are loaded synchronously once here and sorted by display name; later
            // reloads go through the external event.
            ReloadSnapshots(); WorksetFilterListBox.ItemsSource = DocumentEditHistoryCompareService.LoadWorksetFilterOptions(_document).OrderBy(x => x.Value, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Records the revision this list was built for, so opening the popup does not reload
            // it until the document changes.
            _worksetFilterRevision = GetDocumentFilterRevision();
            // The external event must exist before any request is raised; results come back
            // through OnExternalEventCompleted.
            _handler = new DocumentEditHistoryCompareExternalEventHandler { Completed = OnExternalEventCompleted }; _externalEvent = ExternalEvent.Create(_handler);
            // Losing the licence closes the window; Window_Closed removes this subscription.
            Loaded += Window_Loaded; Closed += Window_Closed; DocumentEditHistoryService.LicenseUnavailable += Close;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a runtime operation scope the window stays unpopulated and does nothing
            // more.
            using var operation = TelretiaRuntime.EnterOperation();
            if (operation == null) return; if (!DocumentEditHistoryService.IsEnabled) { Close(); return; }
            // Settings, selections and the first refresh run with _isLoading set so list and text
            // handlers fired by the fill do not save partial state; the width is then pinned to
            // the collapsed size.
            _isLoading = true; LoadSettingsToControls(); InitializeSnapshotSelections(); RefreshAll(); _isLoading = false; Width = CollapsedWindowWidth; MaxWidth = CollapsedWindowWidth;
            ElementHistoryDock.Visibility = Visibility.Visible; ShowElementHistoryMessage(telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryNoSelection"));
            // The selection subscription starts only after the controls are filled, then a refresh
            // for this document is handed to the selection service.
            DocumentEditHistorySelectionService.SelectionChanged += OnRevitSelectionChanged; RequestElementHistoryRefresh();
            SetStatus(telretia.Core.i18n.GetString("DocumentEditHistoryCompare_StatusLoaded", _snapshots.Count));
        }
        private void Window_Closed(object sender, EventArgs e)
        {
            DocumentEditHistoryService.LicenseUnavailable -= Close;
            // Order matters: _isClosed is set before the external event is disposed so late
            // completions are ignored, the version bump voids any running search, and the closing
            // SaveSettingsFromControls skips its history refresh because the window is already
            // marked closed.
            _isClosed = true;
            _externalEvent.Dispose();
            DocumentEditHistorySelectionService.SelectionChanged -= OnRevitSelectionChanged; CancelElementHistorySearch(); _elementHistoryRequestVersion++; SaveSettingsFromControls();
        }

        private void LoadSettingsToControls()
        {
            // Shown in the current culture with up to three decimals, matching the current-culture
            // parse that ReadTolerance tries first.
            ToleranceTextBox.Text = Settings.DocumentEditHistoryCompareToleranceMm.Value.ToString("0.###", CultureInfo.CurrentCulture);
            CompareCurrentCheckBox.IsChecked = Settings.DocumentEditHistoryCompareToCurrentDocument.Value; ColorUnchangedCheckBox.IsChecked = Settings.DocumentEditHistoryCompareColorUnchangedElements.Value;
            ShowEditedCheckBox.IsChecked = Settings.DocumentEditHistoryCompareShowEditedElements.Value;
            ShowMovedCheckBox.IsChecked = Settings.DocumentEditHistoryCompareShowMovedElements.Value;
            // Both calendars start at the current month; InitializeSnapshotSelections and
            // RefreshAll then move them to a selected or clamped month.
            _oldCalendarMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _newCalendarMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            UpdateColorPreviews();
            UpdateTargetSelectorState();
        }

        /// <summary>
        /// Reads the snapshot list and derives the calendar date set, the month bounds for
        /// older-side navigation and the database status text. Callers run RefreshAll afterwards
        /// for the selectors to show the new list.
        /// </summary>
        private void ReloadSnapshots()
        {
            _snapshots = DocumentEditHistoryService.GetSnapshotInfos(_snapshotDirectory, _documentSettingsKey);
            _snapshotDates = new HashSet<DateTime>(_snapshots.Select(x => x.CreatedLocalDate));
            _oldestSnapshotMonth = _snapshots.Count == 0 ? (DateTime?)null : NormalizeMonth(_snapshots[0].CreatedLocalDate);
            _newestSnapshotMonth = _snapshots.Count == 0 ? (DateTime?)null : NormalizeMonth(_snapshots[_snapshots.Count - 1].CreatedLocalDate);
            // No snapshots gives the empty-database text; otherwise the count and the local time
            // of the newest snapshot.
            DatabaseStateTextBlock.Text = _snapshots.Count <= 0
                ? telretia.Core.i18n.GetString("DocumentEditHistory_DatabaseNone")
                : telretia.Core.i18n.GetString("DocumentEditHistory_DatabaseState", _snapshots.Count, _snapshots[_snapshots.Count - 1].CreatedUtc.ToLocalTime().ToString("g"));
        }

        /// <summary>
        /// Restores both selections from persisted paths, where paths missing from the current list
        /// count as absent. The older side falls back to GetDefaultOldSnapshot and stores the
        /// chosen path; the newer side falls back to the latest snapshot without storing it,
        /// leaving the final pick to EnsureTargetSelectionIsEligible during RefreshAll.
        /// </summary>
        private void InitializeSnapshotSelections()
        {
            var oldLastUsedPath = Settings.GetLastUsedPath(_oldSnapshotPathSettingsKey);
            var newLastUsedPath = Settings.GetLastUsedPath(_newSnapshotPathSettingsKey);

            var oldSnapshot = FindExistingSnapshot(oldLastUsedPath) ?? GetDefaultOldSnapshot();
            var newSnapshot = FindExistingSnapshot(newLastUsedPath);

            if (oldSnapshot != null)
            {
                _oldSelectedDate = oldSnapshot.CreatedLocalDate;
                _oldCalendarMonth = NormalizeMonth(oldSnapshot.CreatedLocalDate);
                Settings.SetLastUsedPath(_oldSnapshotPathSettingsKey, oldSnapshot.FilePath);
            }

            if (newSnapshot != null)
            {
                _newSelectedDate = newSnapshot.CreatedLocalDate;
                _newCalendarMonth = NormalizeMonth(newSnapshot.CreatedLocalDate);
                Settings.SetLastUsedPath(_newSnapshotPathSettingsKey, newSnapshot.FilePath);
            }
            else if (_snapshots.Count > 0)
            {
                var latestSnapshot = _snapshots[_snapshots.Count - 1];
                _newSelectedDate = latestSnapshot.CreatedLocalDate;
                _newCalendarMonth = NormalizeMonth(latestSnapshot.CreatedLocalDate);
            }
        }

        /// <summary>
        /// Finds a snapshot by file path, ignoring case; blank or unknown paths give null.
        /// </summary>
        private DocumentEditHistorySnapshotInfo FindExistingSnapshot(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return null;

            return _snapshots.FirstOrDefault(x => string.Equals(
                x.FilePath,
                filePath,
                StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Prefers the list box selection and falls back to the persisted path, since the list box
        /// is still empty before the first RefreshAll fills it.
        /// </summary>
        private DocumentEditHistorySnapshotInfo GetSelectedOldSnapshotInfo()
        {
            var selectedOldSnapshot = OldSnapshotListBox.SelectedItem
                as DocumentEditHistorySnapshotInfo;

            if (selectedOldSnapshot != null)
                return selectedOldSnapshot;

            return FindExistingSnapshot(
                Settings.GetLastUsedPath(_oldSnapshotPathSettingsKey));
        }

        /// <summary>
        /// Candidates are snapshots strictly newer than the older selection, oldest first; with no
        /// older selection the list is empty, leaving the newer calendar with no enabled days.
        /// </summary>
        private IReadOnlyList<DocumentEditHistorySnapshotInfo> GetTargetSnapshotCandidates()
        {
            var oldSnapshot = GetSelectedOldSnapshotInfo();

            if (oldSnapshot == null)
                return new List<DocumentEditHistorySnapshotInfo>();

            return _snapshots
                .Where(x => x.CreatedUtc > oldSnapshot.CreatedUtc)
                .OrderBy(x => x.CreatedUtc)
                .ToList();
        }

        /// <summary>
        /// Makes the newer selection name a candidate. It keeps the selected day if that day has
        /// candidates, preferring the persisted path there and else its earliest; then any
        /// candidate with the persisted path; then the earliest candidate. With an older pick on
        /// day 3, a newer day 2 and candidates only on day 5, day 2 has none, the stored path is no
        /// candidate, so day 5's earliest snapshot is chosen and stored.
        /// </summary>
        private void EnsureTargetSelectionIsEligible(
            IReadOnlyList<DocumentEditHistorySnapshotInfo> targetSnapshots)
        {
            // No candidates clears both date and stored path, so no stale newer snapshot stays
            // selected.
            if (targetSnapshots == null || targetSnapshots.Count == 0)
            {
                _newSelectedDate = null;

                Settings.SetLastUsedPath(
                    _newSnapshotPathSettingsKey,
                    string.Empty);

                return;
            }

            var selectedFilePath =
                Settings.GetLastUsedPath(_newSnapshotPathSettingsKey);

            if (_newSelectedDate != null)
            {
                var candidatesOnSelectedDay = targetSnapshots
                    .Where(x => x.CreatedLocalDate
                        == _newSelectedDate.Value.Date)
                    .OrderBy(x => x.CreatedUtc)
                    .ToList();

                if (candidatesOnSelectedDay.Count > 0)
                {
                    var selectedCandidate =
                        candidatesOnSelectedDay.FirstOrDefault(x =>
                            string.Equals(
                                x.FilePath,
                                selectedFilePath,
                                StringComparison.OrdinalIgnoreCase))
                        ?? candidatesOnSelectedDay[0];

                    _newSelectedDate =
                        selectedCandidate.CreatedLocalDate;

                    _newCalendarMonth =
                        NormalizeMonth(selectedCandidate.CreatedLocalDate);

                    Settings.SetLastUsedPath(
                        _newSnapshotPathSettingsKey,
                        selectedCandidate.FilePath);

                    return;
                }
            }

            var selectedTargetSnapshot =
                targetSnapshots.FirstOrDefault(x =>
                    string.Equals(
                        x.FilePath,
                        selectedFilePath,
                        StringComparison.OrdinalIgnoreCase));

            // The stored path already names this snapshot, so only date and month are updated.
            if (selectedTargetSnapshot != null)
            {
                _newSelectedDate =
                    selectedTargetSnapshot.CreatedLocalDate;

                _newCalendarMonth =
                    NormalizeMonth(selectedTargetSnapshot.CreatedLocalDate);

                return;
            }

            // Takes the candidate with the earliest creation time.
            var firstTargetSnapshot = targetSnapshots
                .OrderBy(x => x.CreatedUtc)
                .FirstOrDefault();

            if (firstTargetSnapshot == null)
            {
                _newSelectedDate = null;

                Settings.SetLastUsedPath(
                    _newSnapshotPathSettingsKey,
                    string.Empty);

                return;
            }

            _newSelectedDate =
                firstTargetSnapshot.CreatedLocalDate;

            _newCalendarMonth =
                NormalizeMonth(firstTargetSnapshot.CreatedLocalDate);

            Settings.SetLastUsedPath(
                _newSnapshotPathSettingsKey,
                firstTargetSnapshot.FilePath);
        }

        /// <summary>
        /// Default older snapshot: the earliest snapshot on the latest local day before today; with
        /// snapshots once on day 1 and twice on day 3, opened on day 4, the earlier of day 3's pair
        /// is chosen. If every snapshot is from today or later, the first list entry is used; an
        /// empty list gives null.
        /// </summary>
        private DocumentEditHistorySnapshotInfo GetDefaultOldSnapshot()
        {
            var today = DateTime.Now.Date;

            var earlierSnapshots = _snapshots
                .Where(x => x.CreatedLocalDate < today)
                .ToList();

            if (earlierSnapshots.Count == 0)
                return _snapshots.FirstOrDefault();

            var selectedDate = earlierSnapshots.Max(x => x.CreatedLocalDate);

            return earlierSnapshots
                .Where(x => x.CreatedLocalDate == selectedDate)
                .OrderBy(x => x.CreatedUtc)
                .FirstOrDefault();
        }

        /// <summary>
        /// Rebuilds both selectors in a fixed order. The older side goes first because its list box
        /// selection defines the target candidates; EnsureTargetSelectionIsEligible must run before
        /// the newer month is clamped and its list filled, so the newer calendar shows the
        /// corrected day. Months are clamped to the range that has snapshots.
        /// </summary>
        private void RefreshAll()
        {
            // Returns at once when already refreshing, because setting ItemsSource and
            // SelectedItem below raises handlers that call back into RefreshAll.
            if (_isRefreshing) return; _isRefreshing = true;
            try
            {
                _oldCalendarMonth = ClampSnapshotMonth(_oldCalendarMonth, _oldestSnapshotMonth, _newestSnapshotMonth);
                RefreshCalendar(OldMonthTextBlock, OldCalendarItemsControl, _oldCalendarMonth, _oldSelectedDate,
                    _snapshotDates);
                RefreshSnapshotList(OldSnapshotListBox, _snapshots, _oldSelectedDate,
                    Settings.GetLastUsedPath(_oldSnapshotPathSettingsKey));

                var targetSnapshots = GetTargetSnapshotCandidates();
                var targetSnapshotDates = CreateSnapshotDateSet(targetSnapshots);
                var oldestTargetSnapshotMonth = GetOldestSnapshotMonth(targetSnapshots);
                var newestTargetSnapshotMonth = GetNewestSnapshotMonth(targetSnapshots);

                EnsureTargetSelectionIsEligible(targetSnapshots);

                _newCalendarMonth = ClampSnapshotMonth(_newCalendarMonth, oldestTargetSnapshotMonth, newestTargetSnapshotMonth);
                RefreshCalendar(NewMonthTextBlock, NewCalendarItemsControl, _newCalendarMonth, _newSelectedDate,
                    targetSnapshotDates);
                RefreshSnapshotList(NewSnapshotListBox, targetSnapshots, _newSelectedDate,
                    Settings.GetLastUsedPath(_newSnapshotPathSettingsKey));
                // Older buttons use the bounds of the whole list, newer buttons the bounds of the
                // candidates.
                UpdateCalendarNavigationButtons(oldestTargetSnapshotMonth, newestTargetSnapshotMonth);
            }
            finally { _isRefreshing = false; }
        }

        private void RefreshCalendar(WpfTextBlock monthTextBlock, WpfItemsControl itemsControl,
            DateTime month, DateTime? selectedDate, HashSet<DateTime> availableDates)
        {
            monthTextBlock.Text = month.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
            itemsControl.ItemsSource = CreateCalendarDays(month, selectedDate, availableDates);
        }

        private List<DocumentEditHistoryCompareCalendarDay> CreateCalendarDays(
            DateTime month, DateTime? selectedDate, HashSet<DateTime> availableDates)
        {
            // A fixed 42-cell grid, six weeks of seven days, keeps the calendar height the same
            // for every month.
            var days = new List<DocumentEditHistoryCompareCalendarDay>(42);
            var firstDay = new DateTime(month.Year, month.Month, 1);
            // Maps Monday to 0 and Sunday to 6 for a Monday-first week; a month starting on a
            // Sunday gets six blank cells, one starting on a Monday none.
            var emptyDays = ((int)firstDay.DayOfWeek + 6) % 7;
            var lastDay = DateTime.DaysInMonth(month.Year, month.Month);

            for (int i = 0; i < emptyDays; i++)
                days.Add(new DocumentEditHistoryCompareCalendarDay());

            for (int dayNumber = 1; dayNumber <= lastDay; dayNumber++)
            {
                var date = new DateTime(month.Year, month.Month, dayNumber);
                // date carries no time part, so only date-only values in availableDates match; a
                // day is enabled and bold only on a match.
                var hasSnapshots = availableDates != null
                    && availableDates.Contains(date);

                days.Add(new DocumentEditHistoryCompareCalendarDay
                {
                    Date = date,
                    DayText = dayNumber.ToString(CultureInfo.CurrentCulture),
                    HasDate = true,
                    IsEnabled = hasSnapshots,
                    HasSnapshots = hasSnapshots,
                    IsSelected = selectedDate.HasValue
                        && selectedDate.Value.Date == date
                });
            }

            // Pads the tail with blank cells, which the template hides, until all 42 exist.
            while (days.Count < 42)
                days.Add(new DocumentEditHistoryCompareCalendarDay());

            return days;
        }

        /// <summary>
        /// Fills a list with the selected day's snapshots, oldest first; no day gives an empty
        /// list. It selects the entry with the given path, else the first, so a non-empty list
        /// always ends with a selection.
        /// </summary>
        private void RefreshSnapshotList(WpfListBox listBox,
            IEnumerable<DocumentEditHistorySnapshotInfo> snapshots, DateTime? selectedDate, string selectedFilePath)
        {
            var filtered = selectedDate == null
                ? new List<DocumentEditHistorySnapshotInfo>()
                : snapshots
                    .Where(x => x.CreatedLocalDate == selectedDate.Value.Date)
                    .OrderBy(x => x.CreatedUtc)
                    .ToList();

            listBox.ItemsSource = filtered;

            // Sets SelectedItem to null when no entry matches, which lets the fallback below pick
            // the first.
            if (!string.IsNullOrWhiteSpace(selectedFilePath))
                listBox.SelectedItem = filtered.FirstOrDefault(x =>
                    string.Equals(x.FilePath, selectedFilePath, StringComparison.OrdinalIgnoreCase));

            if (listBox.SelectedItem == null && filtered.Count > 0)
                listBox.SelectedItem = filtered[0];
        }

        /// <summary>
        /// Persists every control value and both selected paths, then refreshes the element
        /// history, since tolerance and snapshot choices feed it. Nearly every control handler ends
        /// here.
        /// </summary>
        private void SaveSettingsFromControls()
        {
            Settings.DocumentEditHistoryCompareToleranceMm.Value = ReadTolerance();
            Settings.DocumentEditHistoryCompareToCurrentDocument.Value = CompareCurrentCheckBox.IsChecked.GetValueOrDefault();
            Settings.DocumentEditHistoryCompareColorUnchangedElements.Value = ColorUnchangedCheckBox.IsChecked.GetValueOrDefault();
            Settings.DocumentEditHistoryCompareShowEditedElements.Value = ShowEditedCheckBox.IsChecked.GetValueOrDefault();
            Settings.DocumentEditHistoryCompareShowMovedElements.Value = ShowMovedCheckBox.IsChecked.GetValueOrDefault();

            if (OldSnapshotListBox.SelectedItem is DocumentEditHistorySnapshotInfo oldInfo)
                Settings.SetLastUsedPath(_oldSnapshotPathSettingsKey, oldInfo.FilePath);

            if (NewSnapshotListBox.SelectedItem is DocumentEditHistorySnapshotInfo newInfo)
                Settings.SetLastUsedPath(_newSnapshotPathSettingsKey, newInfo.FilePath);

            Settings.Save();
            RequestElementHistoryRefresh();
        }

        /// <summary>
        /// Parses the tolerance in millimetres, trying the current culture and then the invariant
        /// one and rejecting negatives; anything else gives 1.0. NumberStyles.Float allows no group
        /// separators, so in a comma-decimal culture "0.5" fails the first parse and gives 0.5 on
        /// the second, while "-2" and "abc" both give 1.0.
        /// </summary>
        private double ReadTolerance()
        {
            if (double.TryParse(ToleranceTextBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
                && value >= 0.0)
                return value;

            if (double.TryParse(ToleranceTextBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && value >= 0.0)
                return value;

            return 1.0;
        }

        /// <summary>
        /// Tries invariant then current culture; values outside 0 to 255 or non-numbers return the
        /// fallback.
        /// </summary>
        private byte ReadByte(WpfTextBox textBox, byte fallback)
        {
            if (byte.TryParse(textBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                return value;

            if (byte.TryParse(textBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
                return value;

            return fallback;
        }

        /// <summary>
        /// Stored channels are ints; 300 becomes 255 and -5 becomes 0.
        /// </summary>
        private byte ClampByte(int value)
        {
            if (value < 0) return 0;
            if (value > 255) return 255;
            return (byte)value;
        }

        /// <summary>
        /// Locks the newer-snapshot selector while the same document is compared with its current state.
        /// </summary>
        private void UpdateTargetSelectorState()
        {
            bool compareCurrent = CompareCurrentCheckBox.IsChecked.GetValueOrDefault();
            NewSnapshotSelectorGrid.IsEnabled = !compareCurrent;
            // Only the calendar and list inside the grid are disabled and dimmed; the check box
            // and the newer month buttons sit outside it.
            NewSnapshotSelectorGrid.Opacity = compareCurrent ? 0.35 : 1.0;
        }

        private void UpdateColorPreviews()
        {
            // With unchanged colouring off, that preview turns transparent and shows the slash
            // mark instead of the stored colour.
            FreezeColorPreview.Background = new WpfSolidColorBrush(GetFreezeColor()); ChangedColorPreview.Background = new WpfSolidColorBrush(GetChangedColor()); NewColorPreview.Background = new WpfSolidColorBrush(GetNewColor()); UnchangedColorPreview.Background = ColorUnchangedCheckBox.IsChecked.GetValueOrDefault() ? new WpfSolidColorBrush(GetUnchangedColor()) : System.Windows.Media.Brushes.Transparent; UnchangedNoColorMark.Visibility = ColorUnchangedCheckBox.IsChecked.GetValueOrDefault() ? Visibility.Collapsed : Visibility.Visible;
        }

        private WpfColor GetUnchangedColor() => WpfColor.FromRgb(ClampByte(Settings.DocumentEditHistoryCompareUnchangedColorRed.Value), ClampByte(Settings.DocumentEditHistoryCompareUnchangedColorGreen.Value), ClampByte(Settings.DocumentEditHistoryCompareUnchangedColorBlue.Value));

        private void ColorUnchangedCheckBox_Click(object sender, RoutedEventArgs e)
        {
            UpdateColorPreviews();
            SaveSettingsFromControls();
        }
        /// <summary>
        /// Edited and Moved filters are only stored; the next compare request carries them.
        /// </summary>
        private void ChangeTypeFilterCheckBox_Click(object sender, RoutedEventArgs e) => SaveSettingsFromControls();
        private void UnchangedColorPreview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Picking an unchanged colour also turns unchanged colouring on, then saves through
            // SaveSettingsFromControls so the check box state is stored with it.
            var dialog = new DocumentEditHistoryColorPickerWindow(GetUnchangedColor()) { Owner = this };
            if (!dialog.ShowDialog().GetValueOrDefault()) return;
            Settings.DocumentEditHistoryCompareUnchangedColorRed.Value = dialog.SelectedColor.R;
            Settings.DocumentEditHistoryCompareUnchangedColorGreen.Value = dialog.SelectedColor.G;
            Settings.DocumentEditHistoryCompareUnchangedColorBlue.Value = dialog.SelectedColor.B;
            ColorUnchangedCheckBox.IsChecked = true;
            UpdateColorPreviews();
            SaveSettingsFromControls();
        }

        private void ChangedColorPreview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            SelectChangedColor();
        }

        private void NewColorPreview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            SelectNewColor();
        }

        /// <summary>
        /// Changed and new colours are saved as soon as the picker confirms; this file recolours
        /// nothing in the model until the next compare request.
        /// </summary>
        private void SelectChangedColor()
        {
            var dialog = new DocumentEditHistoryColorPickerWindow(GetChangedColor());
            dialog.Owner = this;

            if (dialog.ShowDialog().GetValueOrDefault())
                SetChangedColor(dialog.SelectedColor);
        }

        private void SelectNewColor()
        {
            var dialog = new DocumentEditHistoryColorPickerWindow(GetNewColor());
            dialog.Owner = this;

            if (dialog.ShowDialog().GetValueOrDefault())
                SetNewColor(dialog.SelectedColor);
        }

        private WpfColor GetChangedColor()
        {
            return WpfColor.FromRgb(
                ClampByte(Settings.DocumentEditHistoryCompareChangedColorRed.Value),
                ClampByte(Settings.DocumentEditHistoryCompareChangedColorGreen.Value),
                ClampByte(Settings.DocumentEditHistoryCompareChangedColorBlue.Value));
        }

        private WpfColor GetNewColor()
        {
            return WpfColor.FromRgb(
                ClampByte(Settings.DocumentEditHistoryCompareNewColorRed.Value),
                ClampByte(Settings.DocumentEditHistoryCompareNewColorGreen.Value),
                ClampByte(Settings.DocumentEditHistoryCompareNewColorBlue.Value));
        }

        private void SetChangedColor(WpfColor color)
        {
            Settings.DocumentEditHistoryCompareChangedColorRed.Value = color.R;
            Settings.DocumentEditHistoryCompareChangedColorGreen.Value = color.G;
            Settings.DocumentEditHistoryCompareChangedColorBlue.Value = color.B;
            Settings.Save();
            UpdateColorPreviews();
        }

        private void SetNewColor(WpfColor color)
        {
            Settings.DocumentEditHistoryCompareNewColorRed.Value = color.R;
            Settings.DocumentEditHistoryCompareNewColorGreen.Value = color.G;
            Settings.DocumentEditHistoryCompareNewColorBlue.Value = color.B;
            Settings.Save();
            UpdateColorPreviews();
        }

        /// <summary>
        /// Returns the first day of the value's month; DateTime.MinValue is treated as no date and
        /// mapped to the current month.
        /// </summary>
        private DateTime NormalizeMonth(DateTime value)
        {
            if (value == DateTime.MinValue)
                return new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

            return new DateTime(value.Year, value.Month, 1);
        }

        /// <summary>
        /// Null input gives an empty set, leaving every day of the calendar disabled.
        /// </summary>
        private HashSet<DateTime> CreateSnapshotDateSet(
            IEnumerable<DocumentEditHistorySnapshotInfo> snapshots)
        {
            return new HashSet<DateTime>((snapshots ?? Enumerable.Empty<DocumentEditHistorySnapshotInfo>())
                .Select(x => x.CreatedLocalDate));
        }

        /// <summary>
        /// Picks the oldest snapshot by UTC time but takes its month from the local date, as the
        /// calendars show local days.
        /// </summary>
        private DateTime? GetOldestSnapshotMonth(
            IEnumerable<DocumentEditHistorySnapshotInfo> snapshots)
        {
            var oldestSnapshot = (snapshots ?? Enumerable.Empty<DocumentEditHistorySnapshotInfo>())
                .OrderBy(x => x.CreatedUtc)
                .FirstOrDefault();

            return oldestSnapshot == null
                ? (DateTime?)null
                : NormalizeMonth(oldestSnapshot.CreatedLocalDate);
        }

        private DateTime? GetNewestSnapshotMonth(
            IEnumerable<DocumentEditHistorySnapshotInfo> snapshots)
        {
            var newestSnapshot = (snapshots ?? Enumerable.Empty<DocumentEditHistorySnapshotInfo>())
                .OrderByDescending(x => x.CreatedUtc)
                .FirstOrDefault();

            return newestSnapshot == null
                ? (DateTime?)null
                : NormalizeMonth(newestSnapshot.CreatedLocalDate);
        }

        /// <summary>
        /// Clamps a month into the oldest to newest range; without bounds it is only normalized.
        /// With snapshots from March to May, January becomes March, July becomes May and April
        /// stays.
        /// </summary>
        private DateTime ClampSnapshotMonth(
            DateTime month,
            DateTime? oldestMonth,
            DateTime? newestMonth)
        {
            var normalizedMonth = NormalizeMonth(month);

            if (!oldestMonth.HasValue || !newestMonth.HasValue)
                return normalizedMonth;

            if (normalizedMonth < oldestMonth.Value)
                return oldestMonth.Value;

            if (normalizedMonth > newestMonth.Value)
                return newestMonth.Value;

            return normalizedMonth;
        }

        /// <summary>
        /// True only if the month before still lies within the bound; viewing March with the oldest
        /// month March disables the back button, and null bounds disable it too.
        /// </summary>
        private bool CanNavigateToPreviousSnapshotMonth(
            DateTime month,
            DateTime? oldestMonth)
        {
            return oldestMonth.HasValue
                && NormalizeMonth(month).AddMonths(-1) >= oldestMonth.Value;
        }

        /// <summary>
        /// Mirror of the check above for the month after; viewing May with the newest month May
        /// disables the forward button.
        /// </summary>
        private bool CanNavigateToNextSnapshotMonth(
            DateTime month,
            DateTime? newestMonth)
        {
            return newestMonth.HasValue
                && NormalizeMonth(month).AddMonths(1) <= newestMonth.Value;
        }

        private void UpdateCalendarNavigationButtons(
            DateTime? oldestTargetMonth,
            DateTime? newestTargetMonth)
        {
            OldPreviousMonthButton.IsEnabled =
                CanNavigateToPreviousSnapshotMonth(
                    _oldCalendarMonth,
                    _oldestSnapshotMonth);

            OldNextMonthButton.IsEnabled =
                CanNavigateToNextSnapshotMonth(
                    _oldCalendarMonth,
                    _newestSnapshotMonth);

            NewPreviousMonthButton.IsEnabled =
                CanNavigateToPreviousSnapshotMonth(
                    _newCalendarMonth,
                    oldestTargetMonth);

            NewNextMonthButton.IsEnabled =
                CanNavigateToNextSnapshotMonth(
                    _newCalendarMonth,
                    newestTargetMonth);
        }

        private void SetStatus(string text)
        {
            StatusTextBlock.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Disables the controls that start or change a request while one is pending; RaiseRequest
        /// and the import set it and the completion or import end clears it.
        /// </summary>
        private void SetBusy(bool isBusy)
        {
            _isBusy = isBusy;
            CompareButton.IsEnabled = !isBusy;
            LoadDatabaseButton.IsEnabled = !isBusy;
            ResetOverridesButton.IsEnabled = !isBusy;
            SnapshotSelectorsGrid.IsEnabled = !isBusy;
            UserFilterButton.IsEnabled = !isBusy;
            WorksetFilterListBox.IsEnabled = !isBusy;
            UserFilterListBox.IsEnabled = !isBusy;
        }

        /// <summary>
        /// Builds a request from the current control state. Compare and reset persist settings
        /// first; filter loads skip that and carry a copy of the snapshot list instead. Colours are
        /// read back from settings, so the request holds the clamped stored values.
        /// </summary>
        private DocumentEditHistoryCompareRequest CreateRequest(DocumentEditHistoryCompareAction action)
        {
            if (action != DocumentEditHistoryCompareAction.LoadFilterOptions)
                SaveSettingsFromControls();

            var oldInfo = OldSnapshotListBox.SelectedItem as DocumentEditHistorySnapshotInfo;
            var newInfo = NewSnapshotListBox.SelectedItem as DocumentEditHistorySnapshotInfo;
            var changedColor = GetChangedColor();
            var newColor = GetNewColor();
            var unchangedColor = GetUnchangedColor();
            var freezeColor = GetFreezeColor();

            // Workset ids come from the selected list keys; user names compare ignoring case.
            // Empty selections give empty sets.
            return new DocumentEditHistoryCompareRequest
            {
                Action = action,
                Document = _document,
                BoundViewIdValue = _boundViewIdValue,
                OldSnapshotFilePath = oldInfo?.FilePath ?? string.Empty,
                NewSnapshotFilePath = newInfo?.FilePath ?? string.Empty,
                CompareToCurrentDocument = CompareCurrentCheckBox.IsChecked.GetValueOrDefault(),
                ToleranceMillimeters = ReadTolerance(),
                FilterSnapshots = action == DocumentEditHistoryCompareAction.LoadFilterOptions ? _snapshots.ToArray() : null,
                ChangedColorRed = changedColor.R,
                ChangedColorGreen = changedColor.G,
                ChangedColorBlue = changedColor.B,
                NewColorRed = newColor.R,
                NewColorGreen = newColor.G,
                NewColorBlue = newColor.B,
                FreezeColorRed = freezeColor.R, FreezeColorGreen = freezeColor.G, FreezeColorBlue = freezeColor.B,
                ColorUnchangedElements = ColorUnchangedCheckBox.IsChecked.GetValueOrDefault(),
                ShowEditedElements = ShowEditedCheckBox.IsChecked.GetValueOrDefault(),
                ShowMovedElements = ShowMovedCheckBox.IsChecked.GetValueOrDefault(),
                UnchangedColorRed = unchangedColor.R, UnchangedColorGreen = unchangedColor.G, UnchangedColorBlue = unchangedColor.B,
                WorksetIds = new HashSet<int>(WorksetFilterListBox.SelectedItems.Cast<KeyValuePair<int, string>>().Select(x => x.Key)),
                UserNames = new HashSet<string>(UserFilterListBox.SelectedItems.Cast<KeyValuePair<string, string>>().Select(x => x.Key), StringComparer.OrdinalIgnoreCase)
            };
        }

        private void RaiseRequest(DocumentEditHistoryCompareRequest request)
        {
            // A disabled feature closes the window instead of raising anything.
            if (!DocumentEditHistoryService.IsEnabled)
            {
                Close();
                return;
            }

            if (_isBusy) return;
            // Filter loads capture the document revision now, so the completion records which
            // state the reloaded workset list reflects; they run without a working status.
            if (request.Action == DocumentEditHistoryCompareAction.LoadFilterOptions)
                _pendingWorksetFilterRevision = GetDocumentFilterRevision();
            SetBusy(true);
            if (request.Action != DocumentEditHistoryCompareAction.LoadFilterOptions)
                SetStatus(telretia.Core.i18n.GetString("DocumentEditHistoryCompare_StatusWorking"));
            // The request is placed on the handler before Raise, so it is in place when Revit runs
            // the handler.
            _handler.SetRequest(request);

            // Raise only queues the event; anything but Accepted means the handler will not run,
            // so the request is cleared and the window unlocked here.
            if (_externalEvent.Raise() != ExternalEventRequest.Accepted)
            {
                _handler.SetRequest(null);
                SetBusy(false);
                SetStatus(telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ErrorCompareFailed"));
                telretia.Core.Logger.Write($"Document edit history compare request was not accepted. Action: {request.Action}.", telretia.Core.LogLevel.Warning);
            }
        }
        private void OnExternalEventCompleted(DocumentEditHistoryCompareResult result)
        {
            // Queued onto the window's dispatcher so controls are touched on their own thread, and
            // ignored if the window closed meanwhile. A null or failed result only sets the
            // status; a result carrying worksets is a filter load; anything else is a compare or
            // reset summary.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isClosed) return;
                SetBusy(false);
                if (result == null)
                    SetStatus(telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ErrorCompareFailed"));
                else if (!result.Succeeded)
                    SetStatus(telretia.Core.i18n.GetString(result.MessageKey));
                else if (result.FilterWorksets != null)
                {
                    // Selections are keyed by workset id and reapplied after the list is replaced,
                    // because a new ItemsSource drops the selection.
                    var selectedWorksets = new HashSet<int>(WorksetFilterListBox.SelectedItems.Cast<KeyValuePair<int, string>>().Select(x => x.Key));
                    WorksetFilterListBox.ItemsSource = result.FilterWorksets.OrderBy(x => x.Value, StringComparer.CurrentCultureIgnoreCase).ToList();
                    foreach (KeyValuePair<int, string> item in WorksetFilterListBox.Items)
                        if (selectedWorksets.Contains(item.Key)) WorksetFilterListBox.SelectedItems.Add(item);
                    _worksetFilterRevision = _pendingWorksetFilterRevision;
                    if (result.FilterUsers != null)
                    {
                        // A changed key means the user list result is stale; if the popup is open
                        // the button handler runs again to raise a fresh load, and this result is
                        // dropped.
                        if (_pendingUserFilterKey != GetUserFilterCacheKey())
                        {
                            if (UserFilterPopup.IsOpen) UserFilterButton_Click(this, new RoutedEventArgs());
                            return;
                        }
                        var selectedUsers = new HashSet<string>(UserFilterListBox.SelectedItems.Cast<KeyValuePair<string, string>>().Select(x => x.Key), StringComparer.OrdinalIgnoreCase);
                        // The union keeps selected users listed even if the new result lacks them;
                        // an empty name is kept as its key and shown with the unknown-user label.
                        UserFilterListBox.ItemsSource = result.FilterUsers.Union(selectedUsers, StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                            .Select(x => new KeyValuePair<string, string>(x, string.IsNullOrEmpty(x) ? telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryUnknownUser") : x)).ToList();
                        foreach (KeyValuePair<string, string> item in UserFilterListBox.Items)
                            if (selectedUsers.Contains(item.Key)) UserFilterListBox.SelectedItems.Add(item);
                        _cachedUserFilterKey = _pendingUserFilterKey;
                    }
                    UpdateFilterLabels();
                }
                else
                {
                    // The message key picks the argument layout: reset shows only the reset count,
                    // the freeze variant adds the freeze change count, and the others show
                    // scanned, changed, new and reset counts.
                    SetStatus(result.MessageKey == "DocumentEditHistoryCompare_ResultReset"
                        ? telretia.Core.i18n.GetString(result.MessageKey, result.ResetElementCount)
                        : result.MessageKey == "DocumentEditHistoryCompare_ResultComparedWithFreezes"
                            ? telretia.Core.i18n.GetString(result.MessageKey, result.ScannedElementCount, result.FreezeChangedElementCount, result.ChangedElementCount, result.NewElementCount, result.ResetElementCount)
                            : telretia.Core.i18n.GetString(result.MessageKey, result.ScannedElementCount, result.ChangedElementCount, result.NewElementCount, result.ResetElementCount));
                    // Element failures append a partial-result note to the summary just set.
                    if (result.FailedElementCount > 0)
                        SetStatus(StatusTextBlock.Text + " " + telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ResultPartial", result.FailedElementCount));
                }
            }));
        }

        private void OldPreviousMonthButton_Click(object sender, RoutedEventArgs e)
        {
            // The same bound check as the button state guards the move, then RefreshAll rebuilds
            // and clamps and the settings are saved.
            if (!CanNavigateToPreviousSnapshotMonth(
                    _oldCalendarMonth,
                    _oldestSnapshotMonth))
            {
                return;
            }

            _oldCalendarMonth = _oldCalendarMonth.AddMonths(-1);
            RefreshAll();
            SaveSettingsFromControls();
        }

        private void OldNextMonthButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CanNavigateToNextSnapshotMonth(
                    _oldCalendarMonth,
                    _newestSnapshotMonth))
            {
                return;
            }

            _oldCalendarMonth = _oldCalendarMonth.AddMonths(1);
            RefreshAll();
            SaveSettingsFromControls();
        }

        private void NewPreviousMonthButton_Click(object sender, RoutedEventArgs e)
        {
            // Candidate bounds are recomputed per click because they depend on the current older
            // selection.
            var oldestTargetMonth = GetOldestSnapshotMonth(
                GetTargetSnapshotCandidates());

            if (!CanNavigateToPreviousSnapshotMonth(
                    _newCalendarMonth,
                    oldestTargetMonth))
            {
                return;
            }

            _newCalendarMonth = _newCalendarMonth.AddMonths(-1);
            RefreshAll();
            SaveSettingsFromControls();
        }

        private void NewNextMonthButton_Click(object sender, RoutedEventArgs e)
        {
            var newestTargetMonth = GetNewestSnapshotMonth(
                GetTargetSnapshotCandidates());

            if (!CanNavigateToNextSnapshotMonth(
                    _newCalendarMonth,
                    newestTargetMonth))
            {
                return;
            }

            _newCalendarMonth = _newCalendarMonth.AddMonths(1);
            RefreshAll();
            SaveSettingsFromControls();
        }

        private void OldCalendarDayButton_Click(object sender, RoutedEventArgs e)
        {
            // Tag carries the day's Date from the template; blank cells are hidden and days
            // without snapshots disabled, so only snapshot days reach here. RefreshAll then
            // selects the stored path or the day's first snapshot.
            if (sender is WpfButton button && button.Tag is DateTime date)
            {
                _oldSelectedDate = date.Date;
                RefreshAll();
                SaveSettingsFromControls();
            }
        }

        private void NewCalendarDayButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is WpfButton button && button.Tag is DateTime date)
            {
                _newSelectedDate = date.Date;
                RefreshAll();
                SaveSettingsFromControls();
            }
        }

        private void OldSnapshotListBox_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
        {
            // Ignored during code fills. A user pick is stored before RefreshAll, so
            // RefreshSnapshotList reselects it and the target candidates follow the new older
            // snapshot.
            if (_isLoading || _isRefreshing)
                return;

            if (OldSnapshotListBox.SelectedItem is DocumentEditHistorySnapshotInfo oldInfo)
                Settings.SetLastUsedPath(_oldSnapshotPathSettingsKey, oldInfo.FilePath);

            RefreshAll();
            SaveSettingsFromControls();
        }

        private void NewSnapshotListBox_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
        {
            // A newer pick changes no candidate set, so it is only persisted.
            if (!_isLoading)
                SaveSettingsFromControls();
        }

        private void AnySettingChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Tolerance edits are saved on each keystroke once loading is over.
            if (_isLoading)
                return;

            SaveSettingsFromControls();
        }

        private void CompareCurrentCheckBox_Click(object sender, RoutedEventArgs e)
        {
            UpdateTargetSelectorState();
            SaveSettingsFromControls();
        }

        private void WorksetFilterButton_Click(object sender, RoutedEventArgs e)
        {
            WorksetFilterPopup.IsOpen = true;
            // The popup opens at once; a reload is raised only when idle and the document has
            // changed since the list was built.
            if (_isBusy || _worksetFilterRevision == GetDocumentFilterRevision()) return;
            // LoadUserFilterOptions false limits the reload to worksets.
            var request = CreateRequest(DocumentEditHistoryCompareAction.LoadFilterOptions); request.LoadUserFilterOptions = false; RaiseRequest(request);
        }
        private void UserFilterButton_Click(object sender, RoutedEventArgs e)
        {
            UserFilterPopup.IsOpen = true;
            if (_isBusy) return;
            var key = GetUserFilterCacheKey();
            // Users reload only when the key differs from the one last loaded; the pending key
            // lets the completion tell whether its result still matches.
            if (_cachedUserFilterKey == key) return;
            _pendingUserFilterKey = key;
            RaiseRequest(CreateRequest(DocumentEditHistoryCompareAction.LoadFilterOptions));
        }
        /// <summary>
        /// Joins the tracked change count and the ticks of the last change; with no change time
        /// recorded the string ends after the colon, as in "3:".
        /// </summary>
        private string GetDocumentFilterRevision()
        {
            var snapshot = DocumentChangeTracker.GetSnapshot(_document);
            return snapshot.ChangeEventCount + ":" + snapshot.LastChangedAtUtc?.Ticks;
        }
        /// <summary>
        /// Document key and last import revision joined by a newline; before any import the
        /// revision part is empty, and an import with a new revision changes the key.
        /// </summary>
        private string GetUserFilterCacheKey()
        {
            return string.Join("\n", new[] { _documentSettingsKey, _lastSnapshotRevision });
        }
        private void ClearWorksetFilterButton_Click(object sender, RoutedEventArgs e) => WorksetFilterListBox.SelectedItems.Clear();
        private void ClearUserFilterButton_Click(object sender, RoutedEventArgs e) => UserFilterListBox.SelectedItems.Clear();
        /// <summary>
        /// Labels are updated only once the window is loaded; Clear and list picks both arrive here
        /// through SelectionChanged.
        /// </summary>
        private void FilterListBox_SelectionChanged(object sender, WpfSelectionChangedEventArgs e) { if (IsLoaded) UpdateFilterLabels(); }
        private void UpdateFilterLabels()
        {
            int worksetCount = WorksetFilterListBox.SelectedItems.Count; int userCount = UserFilterListBox.SelectedItems.Count;
            // Shows the all-worksets caption when nothing is selected, otherwise the count; the
            // user button follows the same rule.
            WorksetFilterButton.Content = worksetCount == 0 ? telretia.Core.i18n.GetString("DocumentEditHistoryCompare_AllWorksets") : telretia.Core.i18n.GetString("DocumentEditHistoryCompare_SelectedWorksets", worksetCount);
            UserFilterButton.Content = userCount == 0 ? telretia.Core.i18n.GetString("DocumentEditHistoryCompare_AllUsers") : telretia.Core.i18n.GetString("DocumentEditHistoryCompare_SelectedUsers", userCount);
        }

        /// <summary>
        /// Imports a chosen history database into the snapshot directory. The import and revision
        /// read run on a thread-pool task so the window stays responsive, while the runtime
        /// operation scope is held across the await. A window closed during the import stops all
        /// further work.
        /// </summary>
        private async void LoadDatabaseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            string source;
            // Dialog failures are reported through the helper and end the handler; an empty path
            // means the user cancelled.
            try { source = FileDialogHelper.GetOpenFilePath("DocumentEditHistory.Database", UIFileDialogType.HistoryDatabase, string.Empty, this, "DocumentEditHistory_LoadDatabase"); }
            catch (Exception ex) { FileDialogHelper.ReportSelectionFailure("DocumentEditHistory.Database", ex, this); return; }
            if (string.IsNullOrWhiteSpace(source)) return;
            using var operation = telretia.Core.TelretiaRuntime.EnterOperation();
            if (operation == null) return;
            var fileName = Path.GetFileName(source);
            SetBusy(true); SetStatus(telretia.Core.i18n.GetString("DocumentEditHistory_DatabaseLoading", fileName));
            DocumentEditHistoryDatabaseImport import; string revision;
            try
            {
                var work = await Task.Run(() => (import: DocumentEditHistoryDatabase.Import(source, _snapshotDirectory, _documentSettingsKey, _modelName),
                    revision: DocumentEditHistoryDatabase.GetRevision(_snapshotDirectory)));
                import = work.import; revision = work.revision;
            }
            catch (Exception ex) { telretia.Core.Logger.Write("History database could not be loaded. File: '" + source + "'.", telretia.Core.LogLevel.Error); telretia.Core.Logger.Write(ex, telretia.Core.LogLevel.Error); if (!_isClosed) { SetBusy(false); SetStatus(telretia.Core.i18n.GetString("DocumentEditHistory_DatabaseLoadFailed", fileName)); } return; }
            if (_isClosed) return; SetBusy(false);
            // An earlier format or another model name is refused with a warning and status; a
            // different model GUID still loads, with its own status text.
            if (import == DocumentEditHistoryDatabaseImport.EarlierFormat)
            {
                telretia.Core.Logger.Write("History database not loaded because it has an earlier format. File: '" + source + "'.", telretia.Core.LogLevel.Warning);
                SetStatus(telretia.Core.i18n.GetString("DocumentEditHistory_DatabaseEarlierFormat", fileName)); return;
            }
            if (import == DocumentEditHistoryDatabaseImport.OtherName)
            {
                telretia.Core.Logger.Write("History database not loaded because it belongs to a model with another name. File: '" + source + "'.", telretia.Core.LogLevel.Warning);
                SetStatus(telretia.Core.i18n.GetString("DocumentEditHistory_DatabaseOtherName", fileName, _modelName)); return;
            }
            telretia.Core.Logger.Write("History database loaded. File: '" + source + "'. Other model GUID: " + (import == DocumentEditHistoryDatabaseImport.OtherModel) + ".", telretia.Core.LogLevel.Info);
            // Stored so the user filter key changes and the user list reloads on next open.
            _lastSnapshotRevision = revision;
            // The reload runs with _isLoading set, so handlers neither save nor refresh
            // mid-rebuild; the running search is cancelled and the version bumped so a result from
            // the old list is dropped.
            _isLoading = true;
            try
            {
                ReloadSnapshots();
                InitializeSnapshotSelections();
                RefreshAll();
                CancelElementHistorySearch();
                _elementHistoryRequestVersion++;
            }
            finally { _isLoading = false; }
            SetStatus(telretia.Core.i18n.GetString(import == DocumentEditHistoryDatabaseImport.OtherModel
                ? "DocumentEditHistory_DatabaseLoadedOtherModel" : "DocumentEditHistory_DatabaseLoaded", _snapshots.Count));
            // One history refresh for the new list, after _isLoading is cleared so it is not
            // skipped.
            RequestElementHistoryRefresh();
        }

        private void CompareButton_Click(object sender, RoutedEventArgs e)
        {
            // Validates before raising: a missing older path is passed on unchanged for the
            // handler to answer, while a snapshot target must be selected and strictly newer than
            // the older pick. Comparing with the current model skips both target checks.
            var request = CreateRequest(DocumentEditHistoryCompareAction.Compare);

            if (string.IsNullOrWhiteSpace(request.OldSnapshotFilePath))
            {
                RaiseRequest(request);
                return;
            }

            if (!request.CompareToCurrentDocument
                && string.IsNullOrWhiteSpace(request.NewSnapshotFilePath))
            {
                SetStatus(telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ErrorNewSnapshotMissing"));
                return;
            }

            if (!request.CompareToCurrentDocument
                && !IsTargetSnapshotEligible(request.NewSnapshotFilePath))
            {
                SetStatus(telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ErrorNewSnapshotMustBeNewerThanOldSnapshot"));
                return;
            }

            RaiseRequest(request);
        }

        /// <summary>
        /// Determines whether a target file is newer than the selected old file and is
        /// therefore eligible for comparison.
        /// </summary>
        private bool IsTargetSnapshotEligible(string filePath)
        {
            // A blank path is never eligible; otherwise the path must match a current candidate,
            // ignoring case.
            if (string.IsNullOrWhiteSpace(filePath))
                return false;

            return GetTargetSnapshotCandidates().Any(x => string.Equals(
                x.FilePath,
                filePath,
                StringComparison.OrdinalIgnoreCase));
        }

        private void ResetOverridesButton_Click(object sender, RoutedEventArgs e)
        {
            // Reset goes through the same request path, so settings are persisted first and busy
            // state applies.
            RaiseRequest(CreateRequest(DocumentEditHistoryCompareAction.ResetOverrides));
        }

        private void ElementHistoryToggleButton_Click(object sender, RoutedEventArgs e)
        {
            SetElementHistoryExpanded(!_elementHistoryExpanded);
        }

        private void OnRevitSelectionChanged(Document document, ISet<ElementId> selectedElementIds)
        {
            // Rebuilds the element history when the Revit selection changes in this document. No
            // or several selected elements give a message; one element is captured with geometry
            // and its freezes shown at once, while the snapshot history is built on a background
            // task.
            if (!DocumentEditHistoryService.IsEnabled) { Close(); return; }
            if (_isClosed || document == null || !document.Equals(_document)) return;
            // The search is cancelled and the version bumped before any check, so even a
            // message-only outcome voids older results.
            CancelElementHistorySearch(); var requestVersion = ++_elementHistoryRequestVersion;
            if (selectedElementIds == null || selectedElementIds.Count == 0) { ShowElementHistoryMessage(telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryNoSelection")); return; }
            if (selectedElementIds.Count != 1) { ShowElementHistoryMessage(telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryMultipleSelection")); return; }
            try
            {
                var element = document.GetElement(selectedElementIds.First());
                var current = DocumentEditHistoryService.CaptureElementSnapshot(document, element, includeLocalChanges: true);
                if (current == null) { ShowElementHistoryMessage(telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryUnsupportedElement")); return; }
                var tolerance = ReadTolerance(); ShowFreezeHistory(document, current, tolerance);
                // The snapshot list is copied and control values read here on the UI thread; the
                // task uses only these locals.
                var snapshots = _snapshots.ToList(); var oldInfo = OldSnapshotListBox.SelectedItem as DocumentEditHistorySnapshotInfo; var compareCurrent = CompareCurrentCheckBox.IsChecked.GetValueOrDefault(); var targetInfo = compareCurrent ? null : NewSnapshotListBox.SelectedItem as DocumentEditHistorySnapshotInfo;
                var oldPath = oldInfo?.FilePath; var targetPath = targetInfo?.FilePath;
                ElementHistoryElementTextBlock.Text = telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryElementHeader", current.CategoryName ?? string.Empty, current.ElementId);
                ElementHistoryCreatedByTextBlock.Text = string.IsNullOrWhiteSpace(current.CreatedBy) ? string.Empty : telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryCreatedBy", current.CreatedBy);
                ElementHistoryCreatedByTextBlock.Visibility = string.IsNullOrEmpty(ElementHistoryCreatedByTextBlock.Text) ? Visibility.Collapsed : Visibility.Visible;
                ElementHistorySummaryTextBlock.Text = telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryLoading"); ElementHistoryItemsControl.ItemsSource = null;
                _elementHistoryCancellationTokenSource = new CancellationTokenSource(); var token = _elementHistoryCancellationTokenSource.Token;
                // The captured snapshot is always passed last and, before it, only when comparing
                // with the current model, else null. The token given to Task.Run also marks the
                // task canceled if cancelled before it starts.
                var search = Task.Run(() => DocumentEditHistoryElementHistoryService.Build(snapshots, current.UniqueId, tolerance, token, oldPath, targetPath,
                    compareCurrent ? current : null, current), token).ContinueWith(task =>
                    Dispatcher.BeginInvoke(new Action(() => { if (!TelretiaRuntime.IsActive || _isClosed || requestVersion != _elementHistoryRequestVersion || task.IsCanceled) return;
                        // Results are dropped when the runtime is inactive, the window closed, the
                        // version moved on or the task was canceled; faults are logged and shown
                        // as failed.
                        if (task.Exception != null) { telretia.Core.Logger.Write(task.Exception, telretia.Core.LogLevel.Error); ElementHistorySummaryTextBlock.Text = telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryFailed"); ElementHistoryItemsControl.ItemsSource = null; return; }
                        ApplyElementHistory(task.Result, oldInfo, targetInfo);
                    })));
                // Tracked with the runtime so the search is known while it runs.
                TelretiaRuntime.Track(search);
            }
            catch (Exception ex) { telretia.Core.Logger.Write(ex, telretia.Core.LogLevel.Warning);
                // Capture or setup errors are logged as warnings and shown as a failed history.
                ShowElementHistoryMessage(telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryFailed")); }
        }
        private void RequestElementHistoryRefresh()
        {
            // Skipped while closed, loading or refreshing; otherwise any running search is voided
            // and a refresh for this document is handed to the selection service.
            if (_isClosed || _isLoading || _isRefreshing) return;
            CancelElementHistorySearch(); _elementHistoryRequestVersion++; DocumentEditHistorySelectionService.RequestRefresh(_document);
        }
        private void CancelElementHistorySearch()
        {
            if (_elementHistoryCancellationTokenSource == null) return;
            // Cancel can throw ObjectDisposedException on a disposed source, which is ignored; the
            // source is then disposed and cleared so the next selection makes a new one.
            try { _elementHistoryCancellationTokenSource.Cancel(); }
            catch (ObjectDisposedException) { }
            _elementHistoryCancellationTokenSource.Dispose(); _elementHistoryCancellationTokenSource = null;
        }
        private void ApplyElementHistory(DocumentEditHistoryElementHistoryResult result, DocumentEditHistorySnapshotInfo oldInfo, DocumentEditHistorySnapshotInfo targetInfo)
        {
            // Null means no history; otherwise the summary gives entry count, moved count and
            // total movement, with a note on unreadable sources when some could not be read.
            if (result == null) { ElementHistorySummaryTextBlock.Text = telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryNoHistory"); ElementHistoryItemsControl.ItemsSource = null; return; }
            var movement = result.TotalMovementMillimeters.ToString("0.##", CultureInfo.CurrentCulture);
            ElementHistorySummaryTextBlock.Text = result.Entries.Count == 0
                ? telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryNoHistory")
                : telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistorySummary", result.Entries.Count, result.MovedCount, movement);
            if (result.HasReadFailures)
                ElementHistorySummaryTextBlock.Text += Environment.NewLine + telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryIncomplete",
                    result.UnreadableSourceCount.ToString(CultureInfo.CurrentCulture), result.UnreadableSources);
            ElementHistoryItemsControl.ItemsSource = CreateElementHistoryDisplayItems(result.Entries, oldInfo, targetInfo);
        }
        private List<ElementHistoryDisplayItem> CreateElementHistoryDisplayItems(IEnumerable<DocumentEditHistoryElementHistoryEntry> history,
            DocumentEditHistorySnapshotInfo oldInfo, DocumentEditHistorySnapshotInfo targetInfo)
        {
            // Current entry first, then newest first. With an older snapshot selected the list
            // splits at its time: entries after it and the current one sit under the target
            // header, entries at or before it under the older header. With an older snapshot at
            // 10:00, an 11:00 entry lands in the first section and 10:00 or 09:00 entries in the
            // second.
            var orderedHistory = history.OrderByDescending(x => x.IsCurrent).ThenByDescending(x => x.CreatedUtc).ToList();
            var items = new List<ElementHistoryDisplayItem>(); if (oldInfo == null || orderedHistory.Count == 0) { AddGroupedElementHistoryItems(items, orderedHistory); return items; }
            // The target header shows the target snapshot's local time, or the current label when
            // comparing with the live model.
            var targetDate = targetInfo?.CreatedUtc.ToLocalTime().ToString("G", CultureInfo.CurrentCulture) ?? telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryCurrent");
            items.Add(CreateElementHistorySeparator(telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryTargetSeparator", targetDate)));
            AddGroupedElementHistoryItems(items, orderedHistory.Where(x => x.IsCurrent || x.CreatedUtc > oldInfo.CreatedUtc).ToList());
            items.Add(CreateElementHistorySeparator(telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryOldSeparator",
                oldInfo.CreatedUtc.ToLocalTime().ToString("G", CultureInfo.CurrentCulture))));
            AddGroupedElementHistoryItems(items, orderedHistory.Where(x => !x.IsCurrent && x.CreatedUtc <= oldInfo.CreatedUtc).ToList());
            return items;
        }
        private static ElementHistoryDisplayItem CreateElementHistorySeparator(string text)
        {
            return new ElementHistoryDisplayItem { IsSeparator = true, ChangeText = text, MovementVisibility = Visibility.Collapsed };
        }
        private void AddGroupedElementHistoryItems(List<ElementHistoryDisplayItem> items, List<DocumentEditHistoryElementHistoryEntry> entries)
        {
            // Collapses each run of consecutive groupable entries into one parent whose children
            // are the run's entries; single entries stay flat. Three identical moves become one
            // parent with count 3 and a period from the first, newest, entry to the last, oldest
            // one.
            for (int index = 0; index < entries.Count;)
            {
                int next = index + 1;
                while (next < entries.Count && CanGroupElementHistoryEntries(entries[index], entries[next])) next++;
                var item = CreateElementHistoryDisplayItem(entries[index]);
                if (next - index > 1)
                {
                    item.ChangeText = telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryGroup", item.ChangeText, next - index);
                    item.TimeText = telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryGroupPeriod",
                        entries[index].CreatedUtc.ToLocalTime().ToString("G", CultureInfo.CurrentCulture),
                        entries[next - 1].CreatedUtc.ToLocalTime().ToString("G", CultureInfo.CurrentCulture));
                    item.Entries.AddRange(entries.Skip(index).Take(next - index).Select(CreateElementHistoryDisplayItem));
                }
                items.Add(item); index = next;
            }
        }
        private static bool CanGroupElementHistoryEntries(DocumentEditHistoryElementHistoryEntry first, DocumentEditHistoryElementHistoryEntry next)
        {
            // Entries group only when current flag, change kind, user (ordinal, null as empty) and
            // every movement value match exactly; two nulls count as equal, while 0.1 and
            // 0.10000001 do not.
            return first.IsCurrent == next.IsCurrent && first.ChangeKind == next.ChangeKind
                && string.Equals(first.LastChangedBy ?? string.Empty, next.LastChangedBy ?? string.Empty, StringComparison.Ordinal)
                && first.DeltaXMillimeters == next.DeltaXMillimeters && first.DeltaYMillimeters == next.DeltaYMillimeters
                && first.DeltaZMillimeters == next.DeltaZMillimeters && first.DistanceMillimeters == next.DistanceMillimeters;
        }
        private ElementHistoryDisplayItem CreateElementHistoryDisplayItem(DocumentEditHistoryElementHistoryEntry entry)
        {
            string changeText;
            // Kinds not listed here show the first-recorded text.
            switch (entry.ChangeKind)
            {
                case DocumentEditHistoryElementHistoryChangeKind.Created: changeText = telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryChangeCreated"); break;
                case DocumentEditHistoryElementHistoryChangeKind.Moved: changeText = telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryChangeMoved"); break;
                case DocumentEditHistoryElementHistoryChangeKind.Edited: changeText = telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryChangeEdited"); break;
                default: changeText = telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryChangeFirstRecorded"); break;
            }

            var user = string.IsNullOrWhiteSpace(entry.LastChangedBy)
                ? telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryUnknownUser")
                : entry.LastChangedBy;
            var movement = string.Empty;

            // Movement text appears only when a distance is present; missing axis deltas are shown
            // as 0.
            if (entry.DistanceMillimeters.HasValue)
            {
                var deltaX = (entry.DeltaXMillimeters ?? 0.0).ToString("+0.##;-0.##;0", CultureInfo.CurrentCulture);
                var deltaY = (entry.DeltaYMillimeters ?? 0.0).ToString("+0.##;-0.##;0", CultureInfo.CurrentCulture);
                var deltaZ = (entry.DeltaZMillimeters ?? 0.0).ToString("+0.##;-0.##;0", CultureInfo.CurrentCulture);
                var distance = (entry.DistanceMillimeters ?? 0.0).ToString("0.##", CultureInfo.CurrentCulture);
                movement = telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryMovement", deltaX, deltaY, deltaZ, distance);
            }

            // Time text is the current label, the cloud version label with time, version and
            // syncing user, or the plain local time, in that order of precedence.
            return new ElementHistoryDisplayItem
            {
                TimeText = entry.IsCurrent ? telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryCurrent") : entry.CloudVersion.HasValue ? telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryCloudVersion", entry.CreatedUtc.ToLocalTime().ToString("G", CultureInfo.CurrentCulture), entry.CloudVersion.Value, entry.SyncedBy) : entry.CreatedUtc.ToLocalTime().ToString("G", CultureInfo.CurrentCulture),
                ChangeText = changeText,
                UserText = telretia.Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryLastChangedBy", user),
                MovementText = movement,
                MovementVisibility = string.IsNullOrWhiteSpace(movement) ? Visibility.Collapsed : Visibility.Visible
            };
        }
        private void ShowElementHistoryMessage(string message)
        {
            // Resets header, creator, freeze section and tree, and shows the message in the
            // summary.
            ElementHistoryFreezesItemsControl.ItemsSource = null; ElementHistoryFreezesPanel.Visibility = Visibility.Collapsed; ElementHistoryElementTextBlock.Text = string.Empty; ElementHistoryCreatedByTextBlock.Text = string.Empty; ElementHistoryCreatedByTextBlock.Visibility = Visibility.Collapsed; ElementHistorySummaryTextBlock.Text = message ?? string.Empty; ElementHistoryItemsControl.ItemsSource = null;
        }
        private void SetElementHistoryExpanded(bool expanded)
        {
            if (_elementHistoryExpanded == expanded)
                return;

            // Limits are set so the minimum never exceeds the maximum at any step: expanding
            // raises MaxWidth before MinWidth and Width, collapsing lowers MinWidth before Width
            // and MaxWidth.
            if (expanded)
            {
                ElementHistoryPanel.Visibility = Visibility.Visible;
                ElementHistoryToggleButton.Content = "\uE76B";
                MaxWidth = ExpandedWindowWidth;
                MinWidth = ExpandedWindowWidth;
                Width = ExpandedWindowWidth;
            }
            else
            {
                ElementHistoryPanel.Visibility = Visibility.Collapsed;
                ElementHistoryToggleButton.Content = "\uE76C";
                MinWidth = CollapsedWindowWidth;
                Width = CollapsedWindowWidth;
                MaxWidth = CollapsedWindowWidth;
            }

            _elementHistoryExpanded = expanded;
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// One freeze entry for the freezes list; Header and Details bind to its two text blocks.
        /// </summary>
        public sealed class FreezeHistoryDisplayItem
        {
            public string Header { get; set; }
            public string Details { get; set; }
        }

        /// <summary>
        /// One row in the history tree; separators show only ChangeText in grey, and Entries holds
        /// the children of a grouped run, empty for single entries.
        /// </summary>
        public sealed class ElementHistoryDisplayItem
        {
            public bool IsSeparator { get; set; }
            public Visibility SeparatorVisibility => IsSeparator ? Visibility.Visible : Visibility.Collapsed;
            public Visibility ContentVisibility => IsSeparator ? Visibility.Collapsed : Visibility.Visible;
            public Visibility MovementVisibility { get; set; }
            public List<ElementHistoryDisplayItem> Entries { get; } = new List<ElementHistoryDisplayItem>();
            public string TimeText { get; set; } = string.Empty;
            public string ChangeText { get; set; } = string.Empty;
            public string UserText { get; set; } = string.Empty;
            public string MovementText { get; set; } = string.Empty;
        }
    }
}
