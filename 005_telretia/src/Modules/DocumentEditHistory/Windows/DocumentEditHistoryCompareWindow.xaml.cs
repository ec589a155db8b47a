/*
 * Lets the user pick an old snapshot and a strictly newer target snapshot, or the live model, from
 * two month calendars and per-day lists built from the document's snapshot inventory, then hands
 * compare, reset and filter-loading work to Revit through an external event. Selection clicks
 * update the date and month fields, call RefreshAll, then SaveSettingsFromControls; the chosen
 * file paths live in per-document last-used-path settings that RefreshAll reads back.
 * CreateRequest and RaiseRequest send one request at a time under _isBusy, and
 * OnExternalEventCompleted applies the answer on the UI thread. Database import runs on a worker
 * thread, then rebuilds inventory and selections.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Helper.Revit;
using telretia.Core.Settings;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace telretia.Modules.DocumentEditHistory.Windows
{
    /// <summary>
    /// Shows local edit-history snapshots and persistent overrides for the current Revit model.
    /// </summary>
    public partial class DocumentEditHistoryCompareWindow : Window
    {
        /// <summary>
        /// Width of the normal settings view before the embedded element-history panel is opened.
        /// </summary>
        private const double CollapsedWindowWidth = 860.0;

        /// <summary>
        /// Revit application used to get document and active-view context.
        /// </summary>
        private readonly UIApplication _uiApplication;

        /// <summary>
        /// Revit document matching this window.
        /// </summary>
        private readonly Document _document;

        /// <summary>
        /// Id value of the active 3D view where persistent overrides are applied.
        /// </summary>
        private readonly long _boundViewIdValue;

        /// <summary>
        /// Settings key used to store per-document comparison settings.
        /// </summary>
        private readonly string _documentSettingsKey;

        /// <summary>
        /// External-event implementation that performs Revit database writes.
        /// </summary>
        private readonly DocumentEditHistoryCompareExternalEventHandler _handler;

        /// <summary>
        /// Revit external event that owns command requests from the snapshot-comparison window.
        /// </summary>
        private readonly ExternalEvent _externalEvent;

        /// <summary>
        /// Sorted snapshot inventory shown in the snapshot selectors.
        /// </summary>
        private IReadOnlyList<DocumentEditHistorySnapshotInfo> _snapshots;

        /// <summary>
        /// Local snapshot dates used to mark calendar days that can be selected.
        /// </summary>
        private HashSet<DateTime> _snapshotDates;

        /// <summary>
        /// First day of the month currently shown for the old-snapshot calendar.
        /// </summary>
        private DateTime _oldCalendarMonth;

        /// <summary>
        /// First day of the month currently shown for the new-snapshot calendar.
        /// </summary>
        private DateTime _newCalendarMonth;

        /// <summary>
        /// Currently selected old-snapshot date.
        /// </summary>
        private DateTime? _oldSelectedDate;

        /// <summary>
        /// Currently selected new-snapshot date.
        /// </summary>
        private DateTime? _newSelectedDate;

        /// <summary>
        /// Suppresses settings writes while child controls are initialized.
        /// </summary>
        private bool _isLoading;

        /// <summary>
        /// Settings key storing the last manually selected old snapshot path.
        /// </summary>
        private readonly string _oldSnapshotPathSettingsKey;

        /// <summary>
        /// Settings key storing the last manually selected new snapshot path.
        /// </summary>
        private readonly string _newSnapshotPathSettingsKey;

        /// <summary>
        /// Earliest selectable calendar month for the current snapshot inventory.
        /// </summary>
        private DateTime? _oldestSnapshotMonth;

        /// <summary>
        /// Latest selectable calendar month for the current snapshot inventory.
        /// </summary>
        private DateTime? _newestSnapshotMonth;

        /// <summary>
        /// Prevents recursive selection handling while the UI is being refreshed.
        /// </summary>
        private bool _isRefreshing;

        /// <summary>
        /// Prevents late background-worker callbacks from touching a closed window.
        /// </summary>
        private bool _isClosed;

        /// <summary>
        /// Directory containing the snapshots available for this document.
        /// </summary>
        private readonly string _snapshotDirectory;

        /// <summary>
        /// Revit model title used when importing a history database.
        /// </summary>
        private readonly string _modelName;

        /// <summary>
        /// Last loaded database content identity.
        /// </summary>
        private string _lastSnapshotRevision;

        /// <summary>
        /// Prevents overlapping external-event requests.
        /// </summary>
        private bool _isBusy;

        /// <summary>
        /// Key of the state used to build the user-filter list.
        /// </summary>
        private string _cachedUserFilterKey;

        /// <summary>
        /// Key of the state currently being loaded for the user-filter list.
        /// </summary>
        private string _pendingUserFilterKey;

        /// <summary>
        /// Document state used to build the workset-filter list.
        /// </summary>
        private string _worksetFilterRevision;

        /// <summary>
        /// Document state currently being loaded for the workset-filter list.
        /// </summary>
        private string _pendingWorksetFilterRevision;

        /// <summary>
        /// Read the configured freeze color.
        /// </summary>
        private Color GetFreezeColor()
        {
            // Each channel setting is an int clamped to 0–255, so a stored 300 shows as 255 and -5
            // as 0 instead of wrapping when cast to a byte.
            return Color.FromRgb(
                ClampByte(Settings.DocumentEditHistoryCompareFreezeColorRed.Value),
                ClampByte(Settings.DocumentEditHistoryCompareFreezeColorGreen.Value),
                ClampByte(Settings.DocumentEditHistoryCompareFreezeColorBlue.Value));
        }

        /// <summary>
        /// Open the color picker for the freeze color.
        /// </summary>
        private void FreezeColorPreview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Marking the mouse-up handled stops it from bubbling further up the element tree once
            // the swatch has been clicked.
            e.Handled = true;
            // The picker starts from the stored colour and is owned by this window, so it stays in
            // front of it while shown as a modal dialog.
            var colorWindow = new DocumentEditHistoryColorPickerWindow(GetFreezeColor()) { Owner = this };
            // Cancelling or closing the picker without confirming leaves settings and the swatch
            // untouched.
            if (colorWindow.ShowDialog() != true) return;

            // All three channels are written before Settings.Save so the saved state holds the
            // whole colour; UpdateColorPreviews then reads them back from settings rather than
            // from the picker.
            Settings.DocumentEditHistoryCompareFreezeColorRed.Value = colorWindow.SelectedColor.R;
            Settings.DocumentEditHistoryCompareFreezeColorGreen.Value = colorWindow.SelectedColor.G;
            Settings.DocumentEditHistoryCompareFreezeColorBlue.Value = colorWindow.SelectedColor.B;
            Settings.Save();
            UpdateColorPreviews();
        }

        /// <summary>
        /// Show all freezes containing the element and how it changed since each freeze.
        /// </summary>
        private void ShowFreezeHistory(
            Document document,
            DocumentEditHistoryElementSnapshot current,
            double toleranceMillimeters)
        {
            // Builds one display item per stored freeze that contains the element; freezes without
            // the element add nothing.
            var items = new List<FreezeHistoryDisplayItem>();
            var freezes = DocumentEditHistoryFreezeStorage.Load(document);
            foreach (var freeze in freezes)
            {
                // Freeze entries are matched to the live element by UniqueId, so the first entry
                // with the same UniqueId is the one compared.
                var element = freeze.Elements.FirstOrDefault(x => x.Snapshot.UniqueId == current.UniqueId);
                if (element == null) continue;

                // The tolerance arrives in millimetres while the compare works in feet, so it is
                // clamped at zero and divided by 304.8: 1 mm becomes about 0.00328 ft and a
                // negative entry becomes 0.
                var moved = DocumentEditHistoryCompareService.IsGeometryChanged(
                    element.Snapshot,
                    current,
                    Math.Max(0, toleranceMillimeters) / 304.8);
                // Geometry counts as available when either side has it; when neither has, the
                // state line reads as unavailable even if the compare reported a move, because
                // that test comes first in the conditional below.
                var geometryAvailable = DocumentEditHistoryFreezeService.HasGeometry(element.Snapshot)
                    || DocumentEditHistoryFreezeService.HasGeometry(current);
                // The first line gives the freeze's creation time in local short format with its
                // creator; the second is one of the unavailable, changed or unchanged texts.
                var details = new List<string>
                {
                    Core.i18n.GetString(
                        "DocumentEditHistoryFreeze_Created",
                        freeze.CreatedUtc.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture),
                        freeze.CreatedBy),
                    Core.i18n.GetString(
                        !geometryAvailable ? "DocumentEditHistoryFreeze_Unavailable"
                            : moved ? "DocumentEditHistoryFreeze_Changed"
                            : "DocumentEditHistoryFreeze_Unchanged")
                };
                // Position, size and rotation details are added just for elements the compare
                // reported as moved.
                if (moved)
                {
                    AddFreezeGeometryDetails(details, element.Snapshot.Location, current.Location);
                }
                // Membership counts come back through out parameters for this freeze entry.
                DocumentEditHistoryFreezeService.GetMembershipChanges(
                    document,
                    element,
                    out int addedMemberCount,
                    out int removedMemberCount);
                // A membership line appears only when at least one member was added or removed, so
                // counts of 0 and 0 add nothing.
                if (addedMemberCount + removedMemberCount > 0)
                {
                    details.Add(Core.i18n.GetString(
                        "DocumentEditHistoryFreeze_Membership",
                        addedMemberCount,
                        removedMemberCount));
                }
                // Details are joined with line breaks so each observation shows on its own line
                // under the freeze name.
                items.Add(new FreezeHistoryDisplayItem
                {
                    Header = freeze.Name,
                    Details = string.Join(Environment.NewLine, details)
                });
            }
            // The panel collapses when no freeze holds the element, so no empty heading area is
            // shown.
            ElementHistoryFreezesItemsControl.ItemsSource = items;
            ElementHistoryFreezesPanel.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Add the separate freeze/current geometry observations as displayed in millimeter.
        /// </summary>
        private static void AddFreezeGeometryDetails(
            List<string> details,
            DocumentEditHistoryLocationSnapshot baseline,
            DocumentEditHistoryLocationSnapshot current)
        {
            // Converts feet to millimetres with an explicit sign: 0.01 ft prints as +3.05, -0.02
            // ft as -6.1, and exactly 0 as plain 0.
            string Format(double feet) => (feet * 304.8).ToString("+0.##;-0.##;0", System.Globalization.CultureInfo.CurrentCulture);

            // Movement is measured between reference points; if either location yields none, the
            // movement line is skipped and the size and rotation checks still run.
            var baselinePoint = GetFreezeReferencePoint(baseline);
            var currentPoint = GetFreezeReferencePoint(current);
            if (baselinePoint != null && currentPoint != null)
            {
                // Deltas are current minus freeze, in feet; the last argument is the straight-line
                // distance, e.g. dx 0.3 ft and dy 0.4 ft give 0.5 ft, printed as 152.4 mm.
                var dx = currentPoint.X - baselinePoint.X;
                var dy = currentPoint.Y - baselinePoint.Y;
                var dz = currentPoint.Z - baselinePoint.Z;
                details.Add(Core.i18n.GetString(
                    "DocumentEditHistoryCompare_ElementHistoryMovement",
                    Format(dx),
                    Format(dy),
                    Format(dz),
                    (Math.Sqrt(dx * dx + dy * dy + dz * dz) * 304.8).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)));
            }

            // Size change compares bounding-box extents per axis, so a pure move with unchanged
            // size prints 0 for all three axes.
            var baselineBounds = baseline?.BoundingBox;
            var currentBounds = current?.BoundingBox;
            if (baselineBounds?.Min != null && baselineBounds.Max != null
                && currentBounds?.Min != null && currentBounds.Max != null)
            {
                // Each value is current extent minus freeze extent; a box that grows from 2 ft to
                // 2.5 ft along X prints +152.4.
                details.Add(Core.i18n.GetString(
                    "DocumentEditHistoryFreeze_Dimensions",
                    Format((currentBounds.Max.X - currentBounds.Min.X) - (baselineBounds.Max.X - baselineBounds.Min.X)),
                    Format((currentBounds.Max.Y - currentBounds.Min.Y) - (baselineBounds.Max.Y - baselineBounds.Min.Y)),
                    Format((currentBounds.Max.Z - currentBounds.Min.Z) - (baselineBounds.Max.Z - baselineBounds.Min.Z))));
            }

            // Rotation needs a value on both sides; without one the method ends after the position
            // and size lines.
            if (baseline?.Rotation == null || current?.Rotation == null)
            {
                return;
            }

            // Atan2 of the sine and cosine folds the raw difference into the range -180 to +180
            // degrees, so a freeze angle of 350° and a current angle of 10° (stored in radians)
            // report +20 rather than -340.
            var delta = current.Rotation.Value - baseline.Rotation.Value;
            details.Add(Core.i18n.GetString(
                "DocumentEditHistoryFreeze_Rotation",
                (Math.Atan2(Math.Sin(delta), Math.Cos(delta)) * 180.0 / Math.PI).ToString("+0.##;-0.##;0", System.Globalization.CultureInfo.CurrentCulture)));
        }

        /// <summary>
        /// Select a flat origin, curve endpoint midpoint, or bounding-box center for freeze differences.
        /// </summary>
        private static DocumentEditHistoryXyzSnapshot GetFreezeReferencePoint(DocumentEditHistoryLocationSnapshot location)
        {
            // Point-based locations are used as they are; all other cases take a midpoint.
            if (location?.Point != null)
            {
                return location.Point;
            }
            // Curve endpoints take priority over the bounding box, falling back per end, so a
            // straight curve from (0,0,0) to (10,0,0) gives (5,0,0) and a box from (0,0,0) to
            // (2,2,4) gives (1,1,2).
            var start = location?.CurveStart ?? location?.BoundingBox?.Min;
            var end = location?.CurveEnd ?? location?.BoundingBox?.Max;
            // Null when a side has no point, curve end or box corner, which makes the caller skip
            // the movement line.
            if (start == null || end == null)
            {
                return null;
            }
            return new DocumentEditHistoryXyzSnapshot(
                (start.X + end.X) / 2.0,
                (start.Y + end.Y) / 2.0,
                (start.Z + end.Z) / 2.0);
        }

        /// <summary>
        /// Initializes comparison state and loads local snapshot choices for the supplied model.
        /// </summary>
        /// <param name="uiApplication">Original Revit UI application whose active document and view are compared.</param>
        /// <param name="boundView">Original active 3D view where result overrides are applied.</param>
        internal DocumentEditHistoryCompareWindow(UIApplication uiApplication, View3D boundView)
        {
            // InitializeComponent runs first because ReloadSnapshots writes DatabaseStateTextBlock
            // and the workset list box is filled further down.
            InitializeComponent();

            _uiApplication = uiApplication;
            _document = uiApplication?.ActiveUIDocument?.Document;
            // A missing bound view is recorded as -1, and that value is sent with every request as
            // the view id.
            _boundViewIdValue = boundView?.Id.ToLongValue() ?? -1;
            // The document identity feeds the snapshot lookup and both last-used-path keys, so
            // each model keeps its own old and new snapshot choices.
            _documentSettingsKey = DocumentEditHistoryService.GetDocumentIdentity(_document);
            _snapshotDirectory = DocumentEditHistoryService.GetSnapshotDirectoryForDocument(_document);
            _modelName = _document.Title;
            _oldSnapshotPathSettingsKey = "DocumentEditHistoryCompare.OldSnapshot." + _documentSettingsKey;
            _newSnapshotPathSettingsKey = "DocumentEditHistoryCompare.NewSnapshot." + _documentSettingsKey;
            // Loading the inventory here sets _snapshots before Window_Loaded or any handler reads
            // it.
            ReloadSnapshots();
            // The first workset list is read straight from the document and sorted by display name
            // ignoring case; the revision stamped right after marks it as current, so the first
            // opening of the workset popup does not ask Revit to reload it.
            WorksetFilterListBox.ItemsSource = DocumentEditHistoryCompareService
                .LoadWorksetFilterOptions(_document)
                .OrderBy(x => x.Value, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            _worksetFilterRevision = GetDocumentFilterRevision();
            // The completion callback is attached before ExternalEvent.Create, so the handler has
            // it before any request can be raised.
            _handler = new DocumentEditHistoryCompareExternalEventHandler();
            _handler.Completed = OnExternalEventCompleted;
            _externalEvent = ExternalEvent.Create(_handler);
            Loaded += Window_Loaded;
            Closed += Window_Closed;
            // Losing the license closes the window; Window_Closed removes this subscription again.
            DocumentEditHistoryService.LicenseUnavailable += Close;
        }

        /// <summary>
        /// Performs Window_Loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            using (var runtimeOperation = TelretiaRuntime.EnterOperation())
            {
                // When EnterOperation yields null the window stays without loaded settings,
                // selections or status.
                if (runtimeOperation == null) return;
                // A disabled edit-history service closes the window before any settings are read.
                if (!DocumentEditHistoryService.IsEnabled)
                {
                    Close();
                    return;
                }

                // _isLoading stays set while controls are filled so AnySettingChanged and the list
                // handlers do not write half-set values back; the order matters, since
                // InitializeSnapshotSelections overrides the current-month defaults set in
                // LoadSettingsToControls and RefreshAll then draws calendars and lists from the
                // result.
                _isLoading = true;
                LoadSettingsToControls();
                InitializeSnapshotSelections();
                RefreshAll();
                _isLoading = false;
                // Width and MaxWidth are fixed to the collapsed size and the element-history dock
                // is hidden, so the window opens with the settings view alone.
                Width = CollapsedWindowWidth;
                MaxWidth = CollapsedWindowWidth;
                ElementHistoryDock.Visibility = Visibility.Collapsed;
                // The loaded status reports how many snapshots the inventory holds.
                SetStatus(Core.i18n.GetString("DocumentEditHistoryCompare_StatusLoaded", _snapshots.Count));
            }
        }

        /// <summary>
        /// Performs Window_Closed.
        /// </summary>
        private void Window_Closed(object sender, System.EventArgs e)
        {
            // The handler is removed first so the service no longer references this window or
            // tries to close it again.
            DocumentEditHistoryService.LicenseUnavailable -= Close;
            // _isClosed is set before the event is disposed, so dispatcher callbacks and awaited
            // imports that finish later return without touching controls.
            _isClosed = true;
            _externalEvent.Dispose();
            // Settings are written once more on close so the last tolerance, checkbox states and
            // list selections persist.
            SaveSettingsFromControls();
        }

        /// <summary>
        /// Loads persisted comparison settings into the UI.
        /// </summary>
        private void LoadSettingsToControls()
        {
            // Tolerance is shown in the current culture with up to three decimals: 1.25 stays 1.25
            // and 2 shows as 2.
            ToleranceTextBox.Text = Settings.DocumentEditHistoryCompareToleranceMm.Value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
            CompareCurrentCheckBox.IsChecked = Settings.DocumentEditHistoryCompareToCurrentDocument.Value;
            ColorUnchangedCheckBox.IsChecked = Settings.DocumentEditHistoryCompareColorUnchangedElements.Value;
            ShowEditedCheckBox.IsChecked = Settings.DocumentEditHistoryCompareShowEditedElements.Value;
            ShowMovedCheckBox.IsChecked = Settings.DocumentEditHistoryCompareShowMovedElements.Value;
            // Both calendars start on the first day of the current month;
            // InitializeSnapshotSelections and RefreshAll move them to snapshot months afterwards.
            _oldCalendarMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _newCalendarMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            UpdateColorPreviews();
            UpdateTargetSelectorState();
        }

        /// <summary>
        /// Reloads the readable snapshot inventory from disk.
        /// </summary>
        private void ReloadSnapshots()
        {
            // The inventory is treated as ordered oldest first: its first and last entries set the
            // calendar bounds and the database status line.
            _snapshots = DocumentEditHistoryService.GetSnapshotInfos(
                _snapshotDirectory,
                _documentSettingsKey);
            // The set of local dates decides which old-calendar days are bold and clickable.
            _snapshotDates = new HashSet<DateTime>(_snapshots.Select(x => x.CreatedLocalDate));
            // With no snapshots both bounds are null, which makes ClampSnapshotMonth pass months
            // through unchanged and disables the month buttons.
            _oldestSnapshotMonth = _snapshots.Count > 0 ? NormalizeMonth(_snapshots[0].CreatedLocalDate) : (DateTime?)null;
            _newestSnapshotMonth = _snapshots.Count > 0 ? NormalizeMonth(_snapshots[_snapshots.Count - 1].CreatedLocalDate) : (DateTime?)null;
            // The status line shows either the no-database text or the snapshot count with the
            // newest snapshot's local time.
            DatabaseStateTextBlock.Text = _snapshots.Count == 0
                ? Core.i18n.GetString("DocumentEditHistory_DatabaseNone")
                : Core.i18n.GetString(
                    "DocumentEditHistory_DatabaseState",
                    _snapshots.Count,
                    _snapshots[_snapshots.Count - 1].CreatedUtc.ToLocalTime().ToString("g"));
        }

        /// <summary>
        /// Restores the saved old and new snapshots or selects defaults as initial comparison inputs.
        /// </summary>
        private void InitializeSnapshotSelections()
        {
            // Stored paths are honoured only when they still match an inventory entry; otherwise
            // the old side falls back to GetDefaultOldSnapshot.
            var oldPath = Settings.GetLastUsedPath(_oldSnapshotPathSettingsKey);
            var newPath = Settings.GetLastUsedPath(_newSnapshotPathSettingsKey);
            var oldSnapshot = FindExistingSnapshot(oldPath) ?? GetDefaultOldSnapshot();
            var newSnapshot = FindExistingSnapshot(newPath);
            if (oldSnapshot != null)
            {
                _oldSelectedDate = oldSnapshot.CreatedLocalDate;
                _oldCalendarMonth = NormalizeMonth(oldSnapshot.CreatedLocalDate);
                // Writing the resolved path back replaces a stale stored path with the snapshot
                // actually chosen.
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
                var latest = _snapshots[_snapshots.Count - 1];
                _newSelectedDate = latest.CreatedLocalDate;
                _newCalendarMonth = NormalizeMonth(latest.CreatedLocalDate);
            }
        }

        /// <summary>
        /// Finds an inventory snapshot by file path.
        /// </summary>
        private DocumentEditHistorySnapshotInfo FindExistingSnapshot(string filePath)
        {
            // Blank paths match nothing; paths compare ordinally ignoring case, so two paths that
            // differ only in letter case name the same snapshot.
            if (string.IsNullOrWhiteSpace(filePath)) return null;
            return _snapshots.FirstOrDefault(x => string.Equals(
                x.FilePath,
                filePath,
                System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the currently selected old-snapshot metadata.
        /// </summary>
        private DocumentEditHistorySnapshotInfo GetSelectedOldSnapshotInfo()
        {
            // The list selection wins; before the list is filled, or when its day has no entry,
            // the stored old path is used instead.
            var selected = OldSnapshotListBox.SelectedItem as DocumentEditHistorySnapshotInfo;
            if (selected != null) return selected;

            var oldPath = Settings.GetLastUsedPath(_oldSnapshotPathSettingsKey);
            return FindExistingSnapshot(oldPath);
        }

        /// <summary>
        /// Returns valid target snapshots newer than the selected old snapshot.
        /// </summary>
        private IReadOnlyList<DocumentEditHistorySnapshotInfo> GetTargetSnapshotCandidates()
        {
            // Targets are snapshots strictly newer in UTC than the old one, so one taken at the
            // same instant is excluded; with no old snapshot the result is empty, which empties
            // the new calendar and list.
            var oldInfo = GetSelectedOldSnapshotInfo();
            if (oldInfo == null) return new List<DocumentEditHistorySnapshotInfo>();
            return _snapshots
                .Where(x => x.CreatedUtc > oldInfo.CreatedUtc)
                .OrderBy(x => x.CreatedUtc)
                .ToList();
        }

        /// <summary>
        /// Keeps target selection within the valid newer-snapshot inventory.
        /// </summary>
        private void EnsureTargetSelectionIsEligible(IReadOnlyList<DocumentEditHistorySnapshotInfo> targetSnapshots)
        {
            // No eligible target clears both the selected date and the stored path, so the list
            // shows nothing and Compare later reports a missing target.
            if (targetSnapshots == null || targetSnapshots.Count == 0)
            {
                _newSelectedDate = null;
                Settings.SetLastUsedPath(_newSnapshotPathSettingsKey, string.Empty);
                return;
            }

            // Resolution order: a target on the currently selected day (the stored one if it is on
            // that day, else the earliest), then the stored target anywhere among the candidates,
            // then the earliest candidate.
            var selectedFilePath = Settings.GetLastUsedPath(_newSnapshotPathSettingsKey);
            if (_newSelectedDate != null)
            {
                // E.g. if the selected day holds targets at 09:00 and 15:00 and the stored path
                // names the 15:00 one, it is kept; if the stored path lies on another day, 09:00
                // is chosen.
                var sameDayCandidates = targetSnapshots
                    .Where(x => x.CreatedLocalDate == _newSelectedDate.Value.Date)
                    .OrderBy(x => x.CreatedUtc)
                    .ToList();
                if (sameDayCandidates.Count > 0)
                {
                    var sameDaySelection = sameDayCandidates.FirstOrDefault(x => string.Equals(
                        x.FilePath,
                        selectedFilePath,
                        System.StringComparison.OrdinalIgnoreCase)) ?? sameDayCandidates[0];
                    _newSelectedDate = sameDaySelection.CreatedLocalDate;
                    _newCalendarMonth = NormalizeMonth(sameDaySelection.CreatedLocalDate);
                    Settings.SetLastUsedPath(_newSnapshotPathSettingsKey, sameDaySelection.FilePath);
                    return;
                }
            }

            var selected = targetSnapshots.FirstOrDefault(x => string.Equals(
                x.FilePath,
                selectedFilePath,
                System.StringComparison.OrdinalIgnoreCase));
            // The stored path already names this snapshot, so only the date and month move to it.
            if (selected != null)
            {
                _newSelectedDate = selected.CreatedLocalDate;
                _newCalendarMonth = NormalizeMonth(selected.CreatedLocalDate);
            }
            else
            {
                // Falls back to the earliest eligible target and stores its path.
                var firstEligible = targetSnapshots.OrderBy(x => x.CreatedUtc).FirstOrDefault();
                if (firstEligible == null)
                {
                    _newSelectedDate = null;
                    Settings.SetLastUsedPath(_newSnapshotPathSettingsKey, string.Empty);
                    return;
                }
                _newSelectedDate = firstEligible.CreatedLocalDate;
                _newCalendarMonth = NormalizeMonth(firstEligible.CreatedLocalDate);
                Settings.SetLastUsedPath(_newSnapshotPathSettingsKey, firstEligible.FilePath);
            }
        }

        /// <summary>
        /// Chooses a default old snapshot: the first snapshot of the latest completed day.
        /// </summary>
        private DocumentEditHistorySnapshotInfo GetDefaultOldSnapshot()
        {
            // E.g. with snapshots on the 8th, twice on the 9th and some from today, the completed
            // days are the 8th and 9th, and the earlier snapshot of the 9th is returned.
            var today = DateTime.Now.Date;
            var completedDaySnapshots = _snapshots.Where(x => x.CreatedLocalDate < today).ToList();
            // When every snapshot is from today the first inventory entry is returned, and with an
            // empty inventory null.
            if (completedDaySnapshots.Count == 0) return _snapshots.FirstOrDefault();
            var selectedDate = completedDaySnapshots.Max(x => x.CreatedLocalDate);
            return completedDaySnapshots
                .Where(x => x.CreatedLocalDate == selectedDate)
                .OrderBy(x => x.CreatedUtc)
                .FirstOrDefault();
        }

        /// <summary>
        /// Updates calendars, lists, and navigation buttons from the current month and selected dates.
        /// </summary>
        private void RefreshAll()
        {
            // Setting ItemsSource and SelectedItem below raises SelectionChanged; the flag stops
            // OldSnapshotListBox_SelectionChanged from re-entering this method, and finally clears
            // it even if a step throws.
            if (_isRefreshing) return;
            _isRefreshing = true;
            try
            {
                // The old calendar is kept within the months spanned by the whole inventory.
                _oldCalendarMonth = ClampSnapshotMonth(_oldCalendarMonth, _oldestSnapshotMonth, _newestSnapshotMonth);
                RefreshCalendar(
                    OldMonthTextBlock,
                    OldCalendarItemsControl,
                    _oldCalendarMonth,
                    _oldSelectedDate,
                    _snapshotDates);
                // The old list is refreshed before the target candidates are computed, because
                // GetTargetSnapshotCandidates reads its selected item.
                RefreshSnapshotList(
                    OldSnapshotListBox,
                    _snapshots,
                    _oldSelectedDate,
                    Settings.GetLastUsedPath(_oldSnapshotPathSettingsKey));

                var targetSnapshots = GetTargetSnapshotCandidates();
                var targetDates = CreateSnapshotDateSet(targetSnapshots);
                var oldestTargetMonth = GetOldestSnapshotMonth(targetSnapshots);
                var newestTargetMonth = GetNewestSnapshotMonth(targetSnapshots);
                // Target eligibility is settled before the new month is clamped and drawn, since
                // it can move the selected target date and month.
                EnsureTargetSelectionIsEligible(targetSnapshots);
                _newCalendarMonth = ClampSnapshotMonth(_newCalendarMonth, oldestTargetMonth, newestTargetMonth);
                RefreshCalendar(
                    NewMonthTextBlock,
                    NewCalendarItemsControl,
                    _newCalendarMonth,
                    _newSelectedDate,
                    targetDates);
                RefreshSnapshotList(
                    NewSnapshotListBox,
                    targetSnapshots,
                    _newSelectedDate,
                    Settings.GetLastUsedPath(_newSnapshotPathSettingsKey));
                // Navigation buttons are updated last, from the already clamped months.
                UpdateCalendarNavigationButtons(oldestTargetMonth, newestTargetMonth);
            }
            finally
            {
                _isRefreshing = false;
            }
        }

        /// <summary>
        /// Refreshes one calendar title and its day cells.
        /// </summary>
        private void RefreshCalendar(
            TextBlock monthTextBlock,
            ItemsControl itemsControl,
            DateTime month,
            DateTime? selectedDate,
            HashSet<DateTime> availableDates)
        {
            // The title shows the full month name and year in the current culture; a fresh day
            // list replaces the old one each time.
            monthTextBlock.Text = month.ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
            itemsControl.ItemsSource = CreateCalendarDays(month, selectedDate, availableDates);
        }

        /// <summary>
        /// Creates a Monday-first day grid for the supplied month.
        /// </summary>
        private List<DocumentEditHistoryCompareCalendarDay> CreateCalendarDays(
            DateTime month,
            DateTime? selectedDate,
            HashSet<DateTime> availableDates)
        {
            // 42 cells fill the 7-column, 6-row grid of the template; a 31-day month starting on a
            // Sunday needs 6 + 31 = 37 cells, and the remaining 5 are blank.
            var days = new List<DocumentEditHistoryCompareCalendarDay>(42);
            var first = new DateTime(month.Year, month.Month, 1);
            // DayOfWeek counts from Sunday as 0, so adding 6 modulo 7 gives Monday 0 leading
            // blanks, Wednesday 2 and Sunday 6, matching the Mo–Su header.
            var leadingBlankDays = ((int)first.DayOfWeek + 6) % 7;
            var daysInMonth = DateTime.DaysInMonth(month.Year, month.Month);
            for (var i = 0; i < leadingBlankDays; i++)
            {
                // Blank cells keep HasDate false, which hides their buttons through the template
                // trigger.
                days.Add(new DocumentEditHistoryCompareCalendarDay());
            }

            for (var day = 1; day <= daysInMonth; day++)
            {
                var date = new DateTime(month.Year, month.Month, day);
                // Days without a snapshot stay visible but disabled; a null date set enables no
                // day.
                var hasSnapshots = availableDates != null && availableDates.Contains(date);
                days.Add(new DocumentEditHistoryCompareCalendarDay
                {
                    Date = date,
                    DayText = day.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    HasDate = true,
                    IsEnabled = hasSnapshots,
                    HasSnapshots = hasSnapshots,
                    IsSelected = selectedDate.HasValue && selectedDate.Value.Date == date
                });
            }

            // Pads to exactly 42 so the grid keeps six full rows in every month.
            while (days.Count < 42)
            {
                days.Add(new DocumentEditHistoryCompareCalendarDay());
            }

            return days;
        }

        /// <summary>
        /// Populates a snapshot-selection list for the selected calendar day.
        /// </summary>
        private void RefreshSnapshotList(
            ListBox listBox,
            IEnumerable<DocumentEditHistorySnapshotInfo> snapshots,
            DateTime? selectedDate,
            string selectedFilePath)
        {
            // Entries of the selected day are sorted by UTC time; no selected day gives an empty
            // list.
            var daySnapshots = selectedDate == null
                ? new List<DocumentEditHistorySnapshotInfo>()
                : snapshots.Where(x => x.CreatedLocalDate == selectedDate.Value.Date)
                    .OrderBy(x => x.CreatedUtc)
                    .ToList();
            listBox.ItemsSource = daySnapshots;

            // The stored path selects its entry when it lies on this day; otherwise the selection
            // becomes null and the first entry of the day is chosen below.
            if (!string.IsNullOrWhiteSpace(selectedFilePath))
            {
                listBox.SelectedItem = daySnapshots.FirstOrDefault(x => string.Equals(
                    x.FilePath,
                    selectedFilePath,
                    System.StringComparison.OrdinalIgnoreCase));
            }

            if (listBox.SelectedItem == null && daySnapshots.Count > 0)
            {
                listBox.SelectedItem = daySnapshots[0];
            }
        }

        /// <summary>
        /// Saves the current settings-page values.
        /// </summary>
        private void SaveSettingsFromControls()
        {
            // Because of ReadTolerance's fallback, an unparseable entry is saved as 1 mm.
            Settings.DocumentEditHistoryCompareToleranceMm.Value = ReadTolerance();
            Settings.DocumentEditHistoryCompareToCurrentDocument.Value = CompareCurrentCheckBox.IsChecked == true;
            Settings.DocumentEditHistoryCompareColorUnchangedElements.Value = ColorUnchangedCheckBox.IsChecked == true;
            Settings.DocumentEditHistoryCompareShowEditedElements.Value = ShowEditedCheckBox.IsChecked == true;
            Settings.DocumentEditHistoryCompareShowMovedElements.Value = ShowMovedCheckBox.IsChecked == true;
            // Paths are written only when a list has a selection, so an empty day list keeps the
            // previously stored path.
            var selectedOld = OldSnapshotListBox.SelectedItem as DocumentEditHistorySnapshotInfo;
            if (selectedOld != null)
            {
                Settings.SetLastUsedPath(_oldSnapshotPathSettingsKey, selectedOld.FilePath);
            }
            var selectedNew = NewSnapshotListBox.SelectedItem as DocumentEditHistorySnapshotInfo;
            if (selectedNew != null)
            {
                Settings.SetLastUsedPath(_newSnapshotPathSettingsKey, selectedNew.FilePath);
            }
            Settings.Save();
        }

        /// <summary>
        /// Parses the millimeter tolerance using current or invariant culture.
        /// </summary>
        private double ReadTolerance()
        {
            double value;
            // The current culture is tried first, then invariant; under a comma-decimal culture
            // '1,5' parses at once as 1.5, while '1.5' fails there and parses as 1.5 in the
            // invariant pass, because the Float style allows no group separators.
            if (double.TryParse(ToleranceTextBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value) && value >= 0)
            {
                return value;
            }

            if (double.TryParse(ToleranceTextBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) && value >= 0)
            {
                return value;
            }

            // Negative, empty or unparseable text falls back to 1 mm.
            return 1.0;
        }

        /// <summary>
        /// Parses an RGB channel using invariant or current culture.
        /// </summary>
        private byte ReadByte(TextBox textBox, byte fallback)
        {
            // Invariant culture is tried before the current one; text outside 0–255 fails both and
            // returns the fallback.
            byte value;
            if (byte.TryParse(textBox.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            if (byte.TryParse(textBox.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out value))
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// Clamps a channel value to the <see cref="byte"/> range.
        /// </summary>
        private byte ClampByte(int value)
        {
            // E.g. 300 becomes 255 and -5 becomes 0.
            if (value < 0) return 0;
            if (value > 255) return 255;
            return (byte)value;
        }

        /// <summary>
        /// Updates available target controls when comparing to the live current model.
        /// </summary>
        private void UpdateTargetSelectorState()
        {
            // Comparing with the live model dims and disables the target day grid and list; the
            // stored target path is left as it is.
            var compareCurrent = CompareCurrentCheckBox.IsChecked == true;
            NewSnapshotSelectorGrid.IsEnabled = !compareCurrent;
            NewSnapshotSelectorGrid.Opacity = compareCurrent ? 0.35 : 1.0;
        }

        /// <summary>
        /// Updates the color preview brushes from persisted settings.
        /// </summary>
        private void UpdateColorPreviews()
        {
            // Each swatch gets a fresh brush built from the clamped settings values.
            FreezeColorPreview.Background = new SolidColorBrush(GetFreezeColor());
            ChangedColorPreview.Background = new SolidColorBrush(GetChangedColor());
            NewColorPreview.Background = new SolidColorBrush(GetNewColor());
            // When unchanged elements are not coloured, the swatch turns transparent and the ×
            // mark shows instead.
            UnchangedColorPreview.Background = ColorUnchangedCheckBox.IsChecked == true
                ? new SolidColorBrush(GetUnchangedColor())
                : System.Windows.Media.Brushes.Transparent;
            UnchangedNoColorMark.Visibility = ColorUnchangedCheckBox.IsChecked == true
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Reads the neutral unchanged-element color from settings.
        /// </summary>
        private Color GetUnchangedColor()
        {
            return Color.FromRgb(
                ClampByte(Settings.DocumentEditHistoryCompareUnchangedColorRed.Value),
                ClampByte(Settings.DocumentEditHistoryCompareUnchangedColorGreen.Value),
                ClampByte(Settings.DocumentEditHistoryCompareUnchangedColorBlue.Value));
        }

        /// <summary>
        /// Toggles the settings-page unchanged colors and saves the checkbox state.
        /// </summary>
        private void ColorUnchangedCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The swatch is refreshed before saving because it reads the checkbox, not the
            // setting.
            UpdateColorPreviews();
            SaveSettingsFromControls();
        }

        /// <summary>
        /// Saves filter-type checkbox state.
        /// </summary>
        private void ChangeTypeFilterCheckBox_Click(object sender, RoutedEventArgs e)
        {
            SaveSettingsFromControls();
        }

        /// <summary>
        /// Opens the custom color picker for the neutral unchanged-element color.
        /// </summary>
        private void UnchangedColorPreview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Starts the picker from the stored unchanged colour; cancelling changes nothing.
            var colorWindow = new DocumentEditHistoryColorPickerWindow(GetUnchangedColor()) { Owner = this };
            if (colorWindow.ShowDialog() != true) return;

            Settings.DocumentEditHistoryCompareUnchangedColorRed.Value = colorWindow.SelectedColor.R;
            Settings.DocumentEditHistoryCompareUnchangedColorGreen.Value = colorWindow.SelectedColor.G;
            Settings.DocumentEditHistoryCompareUnchangedColorBlue.Value = colorWindow.SelectedColor.B;
            // Choosing an unchanged colour also turns colouring of unchanged elements on, and
            // SaveSettingsFromControls then saves the channels together with the checkbox.
            ColorUnchangedCheckBox.IsChecked = true;
            UpdateColorPreviews();
            SaveSettingsFromControls();
        }

        /// <summary>
        /// Opens the custom color picker for the changed-element color.
        /// </summary>
        private void ChangedColorPreview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            SelectChangedColor();
        }

        /// <summary>
        /// Opens the custom color picker for the new-element color.
        /// </summary>
        private void NewColorPreview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            SelectNewColor();
        }

        /// <summary>
        /// Opens the changed-element color picker.
        /// </summary>
        private void SelectChangedColor()
        {
            // Cancelling the picker leaves the changed colour as it was.
            var colorWindow = new DocumentEditHistoryColorPickerWindow(GetChangedColor()) { Owner = this };
            if (colorWindow.ShowDialog() == true)
            {
                SetChangedColor(colorWindow.SelectedColor);
            }
        }

        /// <summary>
        /// Opens the new-element color picker.
        /// </summary>
        private void SelectNewColor()
        {
            // Cancelling the picker leaves the new-element colour as it was.
            var colorWindow = new DocumentEditHistoryColorPickerWindow(GetNewColor()) { Owner = this };
            if (colorWindow.ShowDialog() == true)
            {
                SetNewColor(colorWindow.SelectedColor);
            }
        }

        /// <summary>
        /// Reads the changed-element color from settings.
        /// </summary>
        private Color GetChangedColor()
        {
            return Color.FromRgb(
                ClampByte(Settings.DocumentEditHistoryCompareChangedColorRed.Value),
                ClampByte(Settings.DocumentEditHistoryCompareChangedColorGreen.Value),
                ClampByte(Settings.DocumentEditHistoryCompareChangedColorBlue.Value));
        }

        /// <summary>
        /// Reads the new-element color from settings.
        /// </summary>
        private Color GetNewColor()
        {
            return Color.FromRgb(
                ClampByte(Settings.DocumentEditHistoryCompareNewColorRed.Value),
                ClampByte(Settings.DocumentEditHistoryCompareNewColorGreen.Value),
                ClampByte(Settings.DocumentEditHistoryCompareNewColorBlue.Value));
        }

        /// <summary>
        /// Writes the changed-element color and refreshes the color preview.
        /// </summary>
        private void SetChangedColor(Color color)
        {
            // Saved immediately through Settings.Save, whereas the unchanged colour is saved
            // through SaveSettingsFromControls.
            Settings.DocumentEditHistoryCompareChangedColorRed.Value = color.R;
            Settings.DocumentEditHistoryCompareChangedColorGreen.Value = color.G;
            Settings.DocumentEditHistoryCompareChangedColorBlue.Value = color.B;
            Settings.Save();
            UpdateColorPreviews();
        }

        /// <summary>
        /// Writes the new-element color and refreshes the color preview.
        /// </summary>
        private void SetNewColor(Color color)
        {
            // Saved immediately, then the swatches are redrawn from the stored channels.
            Settings.DocumentEditHistoryCompareNewColorRed.Value = color.R;
            Settings.DocumentEditHistoryCompareNewColorGreen.Value = color.G;
            Settings.DocumentEditHistoryCompareNewColorBlue.Value = color.B;
            Settings.Save();
            UpdateColorPreviews();
        }

        /// <summary>
        /// Converts an invalid calendar default into the current month.
        /// </summary>
        private DateTime NormalizeMonth(DateTime value)
        {
            // DateTime.MinValue, the default of an unset date, maps to the current month; any
            // other value drops day and time, so the 17th at 14:30 becomes the 1st at midnight.
            if (value == DateTime.MinValue) return new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            return new DateTime(value.Year, value.Month, 1);
        }

        /// <summary>
        /// Builds a distinct set of local snapshot dates.
        /// </summary>
        private HashSet<DateTime> CreateSnapshotDateSet(IEnumerable<DocumentEditHistorySnapshotInfo> snapshots)
        {
            // A null sequence gives an empty set; duplicate dates collapse into one entry.
            return new HashSet<DateTime>((snapshots ?? Enumerable.Empty<DocumentEditHistorySnapshotInfo>()).Select(x => x.CreatedLocalDate));
        }

        /// <summary>
        /// Returns the first month that contains any available snapshot date.
        /// </summary>
        private DateTime? GetOldestSnapshotMonth(IEnumerable<DocumentEditHistorySnapshotInfo> snapshots)
        {
            // Ordered by UTC instead of relying on list order, so any candidate list works; an
            // empty or null list gives null.
            var oldest = (snapshots ?? Enumerable.Empty<DocumentEditHistorySnapshotInfo>())
                .OrderBy(x => x.CreatedUtc)
                .FirstOrDefault();
            return oldest == null ? (DateTime?)null : NormalizeMonth(oldest.CreatedLocalDate);
        }

        /// <summary>
        /// Returns the last month that contains any available snapshot date.
        /// </summary>
        private DateTime? GetNewestSnapshotMonth(IEnumerable<DocumentEditHistorySnapshotInfo> snapshots)
        {
            var newest = (snapshots ?? Enumerable.Empty<DocumentEditHistorySnapshotInfo>())
                .OrderByDescending(x => x.CreatedUtc)
                .FirstOrDefault();
            return newest == null ? (DateTime?)null : NormalizeMonth(newest.CreatedLocalDate);
        }

        /// <summary>
        /// Limits a calendar month to the range covered by available snapshots.
        /// </summary>
        private DateTime ClampSnapshotMonth(DateTime month, DateTime? oldestMonth, DateTime? newestMonth)
        {
            // E.g. with snapshots from March to June, August is pulled back to June and January
            // forward to March; without bounds the month passes through normalised.
            var normalized = NormalizeMonth(month);
            if (oldestMonth == null || newestMonth == null) return normalized;
            if (normalized < oldestMonth.Value) return oldestMonth.Value;
            if (normalized > newestMonth.Value) return newestMonth.Value;
            return normalized;
        }

        /// <summary>
        /// Determines whether the calendar can move to the previous snapshot month.
        /// </summary>
        private bool CanNavigateToPreviousSnapshotMonth(DateTime month, DateTime? oldestMonth)
        {
            // E.g. viewing April with March as the oldest month allows one step back; viewing
            // March does not, and no bound at all disables the step.
            return oldestMonth != null && NormalizeMonth(month).AddMonths(-1) >= oldestMonth.Value;
        }

        /// <summary>
        /// Determines whether the calendar can move to the next snapshot month.
        /// </summary>
        private bool CanNavigateToNextSnapshotMonth(DateTime month, DateTime? newestMonth)
        {
            return newestMonth != null && NormalizeMonth(month).AddMonths(1) <= newestMonth.Value;
        }

        /// <summary>
        /// Disables month buttons whenever the corresponding calendar has no earlier or later snapshot month.
        /// </summary>
        private void UpdateCalendarNavigationButtons(DateTime? oldestTargetMonth, DateTime? newestTargetMonth)
        {
            // The old calendar is bounded by the whole inventory, the new one by the targets newer
            // than the old snapshot.
            OldPreviousMonthButton.IsEnabled = CanNavigateToPreviousSnapshotMonth(_oldCalendarMonth, _oldestSnapshotMonth);
            OldNextMonthButton.IsEnabled = CanNavigateToNextSnapshotMonth(_oldCalendarMonth, _newestSnapshotMonth);
            NewPreviousMonthButton.IsEnabled = CanNavigateToPreviousSnapshotMonth(_newCalendarMonth, oldestTargetMonth);
            NewNextMonthButton.IsEnabled = CanNavigateToNextSnapshotMonth(_newCalendarMonth, newestTargetMonth);
        }

        /// <summary>
        /// Shows comparison and element-history status text.
        /// </summary>
        private void SetStatus(string text)
        {
            StatusTextBlock.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Enables result actions only while no external-event request is active.
        /// </summary>
        private void SetBusy(bool isBusy)
        {
            // Disables the actions and inputs that would start or alter a request while Revit is
            // processing one.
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
        /// Captures the current UI into an external-event command request.
        /// </summary>
        private DocumentEditHistoryCompareRequest CreateRequest(
            DocumentEditHistoryCompareAction action)
        {
            // Filter-loading requests skip saving, so opening a filter popup does not write
            // settings.
            if (action != DocumentEditHistoryCompareAction.LoadFilterOptions)
            {
                SaveSettingsFromControls();
            }
            // File paths come from the list selections; an empty string is sent when a list has no
            // selection.
            var oldInfo = OldSnapshotListBox.SelectedItem as DocumentEditHistorySnapshotInfo;
            var newInfo = NewSnapshotListBox.SelectedItem as DocumentEditHistorySnapshotInfo;
            var changedColor = GetChangedColor();
            var newColor = GetNewColor();
            var unchangedColor = GetUnchangedColor();
            var freezeColor = GetFreezeColor();
            // Colours travel as separate bytes and FilterSnapshots is filled only for filter
            // loads; empty filter sets match the all-worksets and all-users labels, and user names
            // compare ignoring case.
            return new DocumentEditHistoryCompareRequest
            {
                Action = action,
                Document = _document,
                BoundViewIdValue = _boundViewIdValue,
                OldSnapshotFilePath = oldInfo?.FilePath ?? string.Empty,
                NewSnapshotFilePath = newInfo?.FilePath ?? string.Empty,
                CompareToCurrentDocument = CompareCurrentCheckBox.IsChecked == true,
                ToleranceMillimeters = ReadTolerance(),
                FilterSnapshots = action == DocumentEditHistoryCompareAction.LoadFilterOptions
                    ? _snapshots.ToArray()
                    : null,
                ChangedColorRed = changedColor.R,
                ChangedColorGreen = changedColor.G,
                ChangedColorBlue = changedColor.B,
                NewColorRed = newColor.R,
                NewColorGreen = newColor.G,
                NewColorBlue = newColor.B,
                FreezeColorRed = freezeColor.R,
                FreezeColorGreen = freezeColor.G,
                FreezeColorBlue = freezeColor.B,
                ColorUnchangedElements = ColorUnchangedCheckBox.IsChecked == true,
                ShowEditedElements = ShowEditedCheckBox.IsChecked == true,
                ShowMovedElements = ShowMovedCheckBox.IsChecked == true,
                UnchangedColorRed = unchangedColor.R,
                UnchangedColorGreen = unchangedColor.G,
                UnchangedColorBlue = unchangedColor.B,
                WorksetIds = new HashSet<int>(WorksetFilterListBox.SelectedItems.Cast<KeyValuePair<int, string>>().Select(x => x.Key)),
                UserNames = new HashSet<string>(UserFilterListBox.SelectedItems.Cast<KeyValuePair<string, string>>().Select(x => x.Key), StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Stores the request and raises the Revit external event.
        /// </summary>
        private void RaiseRequest(DocumentEditHistoryCompareRequest request)
        {
            // A disabled service closes the window instead of raising the event.
            if (!DocumentEditHistoryService.IsEnabled)
            {
                Close();
                return;
            }

            // A request made while another is pending is dropped without a message.
            if (_isBusy) return;

            // The document revision is captured now, so completion records the revision the
            // reloaded list reflects even if the model changes meanwhile.
            if (request.Action == DocumentEditHistoryCompareAction.LoadFilterOptions)
            {
                _pendingWorksetFilterRevision = GetDocumentFilterRevision();
            }
            SetBusy(true);
            // Filter loads keep the current status text; other actions show the working message.
            if (request.Action != DocumentEditHistoryCompareAction.LoadFilterOptions)
            {
                SetStatus(Core.i18n.GetString("DocumentEditHistoryCompare_StatusWorking"));
            }
            // The request is stored on the handler before Raise, because Revit runs the handler
            // later in its own API context.
            _handler.SetRequest(request);
            var result = _externalEvent.Raise();
            // Any answer other than Accepted clears the stored request, re-enables the UI, shows
            // the failure status and logs the action.
            if (result != ExternalEventRequest.Accepted)
            {
                _handler.SetRequest(null);
                SetBusy(false);
                SetStatus(Core.i18n.GetString("DocumentEditHistoryCompare_ErrorCompareFailed"));
                Logger.Write(
                    string.Format("Document edit history compare request was not accepted. Action: {0}.", request.Action),
                    LogLevel.Warning);
            }
        }

        /// <summary>
        /// Publishes external-event worker completion back to the UI thread.
        /// </summary>
        private void OnExternalEventCompleted(DocumentEditHistoryCompareResult result)
        {
            // Updates are queued through the dispatcher so they run on this window's thread; a
            // closed window ignores them.
            Dispatcher.BeginInvoke((System.Action)(() =>
            {
                if (_isClosed) return;
                SetBusy(false);
                // A null or failed result ends in a status message; a failure uses the result's
                // own message key.
                if (result == null)
                {
                    SetStatus(Core.i18n.GetString("DocumentEditHistoryCompare_ErrorCompareFailed"));
                    return;
                }

                if (!result.Succeeded)
                {
                    SetStatus(Core.i18n.GetString(result.MessageKey));
                    return;
                }
                // A non-null workset list marks a filter-loading answer; this branch updates lists
                // and labels and returns without changing the status line.
                if (result.FilterWorksets != null)
                {
                    // The previous selection is captured by key before ItemsSource is replaced and
                    // then re-applied to matching new entries, so chosen worksets survive a reload
                    // and vanished ones drop out.
                    var selectedWorksets = new HashSet<int>(WorksetFilterListBox.SelectedItems.Cast<KeyValuePair<int, string>>().Select(x => x.Key));
                    WorksetFilterListBox.ItemsSource = result.FilterWorksets.OrderBy(x => x.Value, StringComparer.CurrentCultureIgnoreCase).ToList();
                    foreach (var workset in WorksetFilterListBox.Items.Cast<KeyValuePair<int, string>>())
                    {
                        if (selectedWorksets.Contains(workset.Key))
                        {
                            WorksetFilterListBox.SelectedItems.Add(workset);
                        }
                    }
                    // Stamping the pending revision lets WorksetFilterButton_Click skip reloads
                    // until the document changes again.
                    _worksetFilterRevision = _pendingWorksetFilterRevision;
                    if (result.FilterUsers != null)
                    {
                        // If a database import changed the cache key after the request was made,
                        // the user answer is stale: it is discarded and, while the popup is open,
                        // the click handler runs again to request names for the newer state.
                        if (_pendingUserFilterKey != GetUserFilterCacheKey())
                        {
                            if (UserFilterPopup.IsOpen)
                            {
                                UserFilterButton_Click(this, new RoutedEventArgs());
                            }
                            return;
                        }
                        var selectedUsers = new HashSet<string>(UserFilterListBox.SelectedItems.Cast<KeyValuePair<string, string>>().Select(x => x.Key), StringComparer.OrdinalIgnoreCase);
                        // Selected users are unioned in so a current choice stays listed even if
                        // the new answer lacks it; two returned names plus one selected name not
                        // among them yield three entries, and an empty name shows under the
                        // unknown-user label.
                        UserFilterListBox.ItemsSource = result.FilterUsers
                            .Union(selectedUsers, StringComparer.OrdinalIgnoreCase)
                            .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                            .Select(x => new KeyValuePair<string, string>(
                                x,
                                string.IsNullOrEmpty(x) ? Core.i18n.GetString("DocumentEditHistoryCompare_ElementHistoryUnknownUser") : x))
                            .ToList();
                        foreach (var user in UserFilterListBox.Items.Cast<KeyValuePair<string, string>>())
                        {
                            if (selectedUsers.Contains(user.Key))
                            {
                                UserFilterListBox.SelectedItems.Add(user);
                            }
                        }
                        // Stamping the key makes later clicks on the user button reuse this list
                        // without asking Revit.
                        _cachedUserFilterKey = _pendingUserFilterKey;
                    }
                    UpdateFilterLabels();
                    return;
                }
                // The message key picks the argument list: reset shows the reset count, the freeze
                // variant five counts, and other keys the scanned, changed, new and reset counts.
                if (result.MessageKey == "DocumentEditHistoryCompare_ResultReset")
                {
                    SetStatus(Core.i18n.GetString(result.MessageKey, result.ResetElementCount));
                }
                else if (result.MessageKey == "DocumentEditHistoryCompare_ResultComparedWithFreezes")
                {
                    SetStatus(Core.i18n.GetString(
                        result.MessageKey,
                        result.ScannedElementCount,
                        result.FreezeChangedElementCount,
                        result.ChangedElementCount,
                        result.NewElementCount,
                        result.ResetElementCount));
                }
                else
                {
                    SetStatus(Core.i18n.GetString(result.MessageKey, result.ScannedElementCount, result.ChangedElementCount, result.NewElementCount, result.ResetElementCount));
                }
                // Partial failures are appended to whichever message was just set.
                if (result.FailedElementCount > 0)
                {
                    SetStatus(StatusTextBlock.Text + " " + Core.i18n.GetString("DocumentEditHistoryCompare_ResultPartial", result.FailedElementCount));
                }
            }), null);
        }

        /// <summary>
        /// Moves the old-snapshot calendar backward one month.
        /// </summary>
        private void OldPreviousMonthButton_Click(object sender, RoutedEventArgs e)
        {
            // The guard repeats the button's enabled rule, so the month cannot leave the inventory
            // range even if the button state is out of date.
            if (!CanNavigateToPreviousSnapshotMonth(_oldCalendarMonth, _oldestSnapshotMonth)) return;
            _oldCalendarMonth = _oldCalendarMonth.AddMonths(-1);
            RefreshAll();
            SaveSettingsFromControls();
        }

        /// <summary>
        /// Moves the old-snapshot calendar forward one month.
        /// </summary>
        private void OldNextMonthButton_Click(object sender, RoutedEventArgs e)
        {
            // Same bound check forward, against the newest inventory month.
            if (!CanNavigateToNextSnapshotMonth(_oldCalendarMonth, _newestSnapshotMonth)) return;
            _oldCalendarMonth = _oldCalendarMonth.AddMonths(1);
            RefreshAll();
            SaveSettingsFromControls();
        }

        /// <summary>
        /// Moves the new-snapshot calendar backward one month.
        /// </summary>
        private void NewPreviousMonthButton_Click(object sender, RoutedEventArgs e)
        {
            // Target bounds are recomputed from the current old selection, matching what
            // RefreshAll used to enable this button.
            var oldestTargetMonth = GetOldestSnapshotMonth(GetTargetSnapshotCandidates());
            if (!CanNavigateToPreviousSnapshotMonth(_newCalendarMonth, oldestTargetMonth)) return;
            _newCalendarMonth = _newCalendarMonth.AddMonths(-1);
            RefreshAll();
            SaveSettingsFromControls();
        }

        /// <summary>
        /// Moves the new-snapshot calendar forward one month.
        /// </summary>
        private void NewNextMonthButton_Click(object sender, RoutedEventArgs e)
        {
            // Same bound check forward, against the newest target month.
            var newestTargetMonth = GetNewestSnapshotMonth(GetTargetSnapshotCandidates());
            if (!CanNavigateToNextSnapshotMonth(_newCalendarMonth, newestTargetMonth)) return;
            _newCalendarMonth = _newCalendarMonth.AddMonths(1);
            RefreshAll();
            SaveSettingsFromControls();
        }

        /// <summary>
        /// Selects a day in the old-snapshot calendar.
        /// </summary>
        private void OldCalendarDayButton_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the cell's bound Date; a missing or non-date tag ends the click without
            // changes.
            var button = sender as Button;
            if (button == null) return;
            var date = button.Tag as DateTime?;
            if (date == null) return;
            // Only the day changes here; RefreshAll picks the stored snapshot when it lies on that
            // day, else the earliest one, and the save stores that choice.
            _oldSelectedDate = date.Value.Date;
            RefreshAll();
            SaveSettingsFromControls();
        }

        /// <summary>
        /// Selects a day in the new-snapshot calendar.
        /// </summary>
        private void NewCalendarDayButton_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;
            var date = button.Tag as DateTime?;
            if (date == null) return;
            // EnsureTargetSelectionIsEligible inside RefreshAll maps the chosen day to one of its
            // target snapshots.
            _newSelectedDate = date.Value.Date;
            RefreshAll();
            SaveSettingsFromControls();
        }

        /// <summary>
        /// Persists a different old snapshot and recalculates target availability.
        /// </summary>
        private void OldSnapshotListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored during loading and refresh, where selections come from code; a user choice
            // is stored first because RefreshAll and the target candidates read the stored path.
            if (_isLoading || _isRefreshing) return;
            var selected = OldSnapshotListBox.SelectedItem as DocumentEditHistorySnapshotInfo;
            if (selected != null)
            {
                Settings.SetLastUsedPath(_oldSnapshotPathSettingsKey, selected.FilePath);
            }
            RefreshAll();
            SaveSettingsFromControls();
        }

        /// <summary>
        /// Persists a changed target selection.
        /// </summary>
        private void NewSnapshotListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A target change only needs saving, since nothing else depends on it until Compare.
            if (_isLoading) return;
            SaveSettingsFromControls();
        }

        /// <summary>
        /// Toggles target controls when the comparison target changes.
        /// </summary>
        private void CompareCurrentCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The selector state follows the checkbox at once, and the new target mode is
            // persisted.
            UpdateTargetSelectorState();
            SaveSettingsFromControls();
        }

        /// <summary>
        /// Saves ordinary setting-control changes.
        /// </summary>
        private void AnySettingChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on each keystroke in the tolerance box; while loading, the text set by
            // LoadSettingsToControls is not written back.
            if (_isLoading) return;
            SaveSettingsFromControls();
        }

        /// <summary>
        /// Opens the workset popup at once and reloads its options only when the document revision
        /// differs from the one the list was built for; the request asks for worksets alone.
        /// </summary>
        private void WorksetFilterButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            WorksetFilterPopup.IsOpen = true;
            if (_isBusy || _worksetFilterRevision == GetDocumentFilterRevision()) return;
            var request = CreateRequest(
                DocumentEditHistoryCompareAction.LoadFilterOptions);
            request.LoadUserFilterOptions = false;
            RaiseRequest(request);
        }

        /// <summary>
        /// Opens the user popup and asks Revit for user names when the cache key differs from the
        /// last built list; the first click always asks, because no key is cached yet.
        /// </summary>
        private void UserFilterButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            UserFilterPopup.IsOpen = true;
            if (_isBusy) return;
            var key = GetUserFilterCacheKey();
            if (_cachedUserFilterKey == key) return;
            // The key is remembered so OnExternalEventCompleted can tell whether the answer still
            // matches.
            _pendingUserFilterKey = key;
            RaiseRequest(CreateRequest(DocumentEditHistoryCompareAction.LoadFilterOptions));
        }

        /// <summary>
        /// Identifies the document's change state as event count and last change ticks; 12 events
        /// with no recorded time give '12:', because a null ticks value adds nothing to the string.
        /// </summary>
        private string GetDocumentFilterRevision()
        {
            var snapshot = DocumentChangeTracker.GetSnapshot(_document);
            return snapshot.ChangeEventCount
                + ":" + snapshot.LastChangedAtUtc?.Ticks;
        }

        /// <summary>
        /// Joins document identity and last imported database revision with a newline; before any
        /// import the revision is null and string.Join treats it as empty.
        /// </summary>
        private string GetUserFilterCacheKey()
        {
            return string.Join("\n", new[] { _documentSettingsKey, _lastSnapshotRevision });
        }

        /// <summary>
        /// Clearing raises SelectionChanged, which resets the button label to all worksets.
        /// </summary>
        private void ClearWorksetFilterButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            WorksetFilterListBox.SelectedItems.Clear();
        }

        /// <summary>
        /// Clearing raises SelectionChanged, which resets the button label to all users.
        /// </summary>
        private void ClearUserFilterButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            UserFilterListBox.SelectedItems.Clear();
        }

        /// <summary>
        /// Skips label updates before the window is loaded, while list contents are still being set
        /// up.
        /// </summary>
        private void FilterListBox_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (IsLoaded) UpdateFilterLabels();
        }

        /// <summary>
        /// Zero selected items means no filter and is labelled as all; otherwise the label shows
        /// the count.
        /// </summary>
        private void UpdateFilterLabels()
        {
            var workset = WorksetFilterListBox.SelectedItems.Count;
            var user = UserFilterListBox.SelectedItems.Count;
            WorksetFilterButton.Content = workset == 0
                ? Core.i18n.GetString("DocumentEditHistoryCompare_AllWorksets")
                : Core.i18n.GetString("DocumentEditHistoryCompare_SelectedWorksets", workset);
            UserFilterButton.Content = user == 0
                ? Core.i18n.GetString("DocumentEditHistoryCompare_AllUsers")
                : Core.i18n.GetString("DocumentEditHistoryCompare_SelectedUsers", user);
        }

        /// <summary>
        /// Imports a history database the user picks into this document's snapshot directory, then
        /// rebuilds the inventory and selections.
        /// </summary>
        private async void LoadDatabaseButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_isBusy) return;
            string source;
            try
            {
                // Dialog failures are reported through the helper and end the click; an empty
                // choice counts as cancel.
                source = FileDialogHelper.GetOpenFilePath(
                    "DocumentEditHistory.Database",
                    FileDialogType.HistoryDatabase,
                    string.Empty,
                    this,
                    Core.i18n.GetString("DocumentEditHistory_LoadDatabase"));
            }
            catch (System.Exception ex)
            {
                FileDialogHelper.ReportSelectionFailure("DocumentEditHistory.Database", ex, this);
                return;
            }
            if (string.IsNullOrWhiteSpace(source)) return;
            // The runtime operation stays entered across the await until import and refresh
            // finish.
            using (var runtimeOperation = TelretiaRuntime.EnterOperation())
            {
                if (runtimeOperation == null) return;
                var fileName = System.IO.Path.GetFileName(source);
                // The window is marked busy before the worker starts, so Compare and a second
                // import are blocked meanwhile.
                SetBusy(true);
                SetStatus(Core.i18n.GetString(
                    "DocumentEditHistory_DatabaseLoading",
                    fileName));
                DocumentEditHistoryDatabaseImport import;
                string revision;
                // Import and the revision read run together on a thread-pool thread; the await
                // resumes on the UI thread, so controls can be used after it.
                try
                {
                    (import, revision) = await System.Threading.Tasks.Task.Run(() =>
                        (
                            DocumentEditHistoryDatabase.Import(
                                source,
                                _snapshotDirectory,
                                _documentSettingsKey,
                                _modelName),
                            DocumentEditHistoryDatabase.GetRevision(
                                _snapshotDirectory)));
                }
                catch (System.Exception ex)
                {
                    // Failures are logged with the file path; the UI is updated only if the window
                    // is still open.
                    Logger.Write(
                        "History database could not be loaded. File: '" + source + "'.",
                        LogLevel.Error);
                    Logger.Write(ex, LogLevel.Error);
                    if (!_isClosed)
                    {
                        SetBusy(false);
                        SetStatus(Core.i18n.GetString(
                            "DocumentEditHistory_DatabaseLoadFailed",
                            fileName));
                    }
                    return;
                }
                // The window may have closed during the import; then nothing further is done.
                if (_isClosed) return;
                SetBusy(false);
                // An earlier format or a model with another name returns with a status message and
                // the inventory is not reloaded.
                if (import == DocumentEditHistoryDatabaseImport.EarlierFormat)
                {
                    Logger.Write(
                        "History database not loaded because it has an earlier format. File: '" + source + "'.",
                        LogLevel.Warning);
                    SetStatus(Core.i18n.GetString(
                        "DocumentEditHistory_DatabaseEarlierFormat",
                        fileName));
                    return;
                }
                if (import == DocumentEditHistoryDatabaseImport.OtherName)
                {
                    Logger.Write(
                        "History database not loaded because it belongs to a model with another name. File: '" + source + "'.",
                        LogLevel.Warning);
                    SetStatus(Core.i18n.GetString(
                        "DocumentEditHistory_DatabaseOtherName",
                        fileName,
                        _modelName));
                    return;
                }
                Logger.Write(
                    string.Format(
                        "History database loaded. File: '{0}'. Other model GUID: {1}.",
                        source,
                        import == DocumentEditHistoryDatabaseImport.OtherModel),
                    LogLevel.Info);
                // Storing the new revision changes the user-filter cache key, so the next user
                // popup reloads names.
                _lastSnapshotRevision = revision;
                // Reload runs with _isLoading set so selection handlers stay quiet, and finally
                // clears it even if a step throws; stored paths that still match are kept, others
                // fall back to defaults.
                _isLoading = true;
                try
                {
                    ReloadSnapshots();
                    InitializeSnapshotSelections();
                    RefreshAll();
                }
                finally
                {
                    _isLoading = false;
                }
                // A database from another model is loaded but reported with its own message.
                var resultKey = import == DocumentEditHistoryDatabaseImport.OtherModel
                    ? "DocumentEditHistory_DatabaseLoadedOtherModel"
                    : "DocumentEditHistory_DatabaseLoaded";
                SetStatus(Core.i18n.GetString(resultKey, _snapshots.Count));
            }
        }

        /// <summary>
        /// Requests comparison and persistent override application.
        /// </summary>
        private void CompareButton_Click(object sender, RoutedEventArgs e)
        {
            // CreateRequest also saves the current settings before the checks below.
            var request = CreateRequest(DocumentEditHistoryCompareAction.Compare);
            // With no old snapshot the request is raised as it is, without the target checks; the
            // handler's result then sets the status.
            if (string.IsNullOrWhiteSpace(request.OldSnapshotFilePath))
            {
                RaiseRequest(request);
                return;
            }
            // Snapshot-to-snapshot comparison needs a target that exists and is strictly newer
            // than the old snapshot; comparing with the live model skips both checks.
            if (!request.CompareToCurrentDocument && string.IsNullOrWhiteSpace(request.NewSnapshotFilePath))
            {
                SetStatus(Core.i18n.GetString("DocumentEditHistoryCompare_ErrorNewSnapshotMissing"));
                return;
            }

            if (!request.CompareToCurrentDocument && !IsTargetSnapshotEligible(request.NewSnapshotFilePath))
            {
                SetStatus(Core.i18n.GetString("DocumentEditHistoryCompare_ErrorNewSnapshotMustBeNewerThanOldSnapshot"));
                return;
            }

            RaiseRequest(request);
        }

        /// <summary>
        /// Determines whether a target file is newer than the currently selected old snapshot.
        /// </summary>
        private bool IsTargetSnapshotEligible(string filePath)
        {
            // Recomputes candidates from the current old selection, so a target that is no longer
            // newer fails.
            if (string.IsNullOrWhiteSpace(filePath)) return false;
            return GetTargetSnapshotCandidates().Any(x => string.Equals(
                x.FilePath,
                filePath,
                System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sends a reset request; the completion status reports how many elements were reset.
        /// </summary>
        private void ResetOverridesButton_Click(object sender, RoutedEventArgs e)
        {
            RaiseRequest(CreateRequest(DocumentEditHistoryCompareAction.ResetOverrides));
        }

        private void ElementHistoryToggleButton_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Closing runs Window_Closed, which saves settings and disposes the external event.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// One freeze entry in the selected-element history panel.
        /// </summary>
        public sealed class FreezeHistoryDisplayItem
        {
            /// <summary>Gets or sets the freeze name shown as the heading.</summary>
            public string Header { get; set; }

            /// <summary>Gets or sets the creation and current element-change details.</summary>
            public string Details { get; set; }
        }

        /// <summary>
        /// One browsable entry in the selected-element history panel.
        /// </summary>
        public sealed class ElementHistoryDisplayItem
        {
            /// <summary>Gets or sets whether this row is a spacer between history item styles.</summary>
            public bool IsSeparator { get; set; }

            /// <summary>Gets the native control visibility for a spacer row.</summary>
            public Visibility SeparatorVisibility => IsSeparator ? Visibility.Visible : Visibility.Collapsed;

            /// <summary>Gets the native control visibility for an actual history row.</summary>
            public Visibility ContentVisibility => IsSeparator ? Visibility.Collapsed : Visibility.Visible;

            /// <summary>Gets or sets the formatted creation time.</summary>
            public string TimeText { get; set; } = string.Empty;

            /// <summary>Gets or sets the general change-type text.</summary>
            public string ChangeText { get; set; } = string.Empty;

            /// <summary>Gets the nested history entries.</summary>
            public List<ElementHistoryDisplayItem> Entries { get; } = new List<ElementHistoryDisplayItem>();

            /// <summary>Gets or sets the editing user text.</summary>
            public string UserText { get; set; } = string.Empty;

            /// <summary>Gets or sets the movement/geometry result shown after the compare.</summary>
            public string MovementText { get; set; } = string.Empty;

            /// <summary>
            /// Gets or sets whether the movement text is visible.
            /// </summary>
            public Visibility MovementVisibility { get; set; } = Visibility.Collapsed;
        }
    }
}
