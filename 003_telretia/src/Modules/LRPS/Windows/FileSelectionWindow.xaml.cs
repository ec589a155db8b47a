/*
 * Manages the reference files stored in a Revit document and starts the apply. The list is loaded
 * through LrpsJsonApplyService. Toggling or reordering a file saves the new state through an
 * injected callback right away. Add, export, remove, apply, preview and automation first put the
 * window into a processing state and then hand the work to their callbacks. Outside code reports
 * back through the internal methods. Each of these re-invokes itself on the dispatcher when called
 * from another thread. _isProcessing gates almost every handler and is cleared only by a later
 * SetProcessingState(false), which this class never makes itself.
 */
using telretia.Core;
using telretia.Core.Helper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using NativeWindow = System.Windows.Window;

namespace telretia.Modules.LRPS.Windows
{
    /// <summary>
    /// Modal reference-file management and explicit apply dialog for LRPS.
    /// </summary>
    public partial class FileSelectionWindow : NativeWindow
    {
        /// <summary>
        /// Revit document whose stored reference files and automation flag are read here; exposed
        /// unchanged through TargetDocument.
        /// </summary>
        private readonly Autodesk.Revit.DB.Document _doc;
        /// <summary>
        /// Injected actions; every handler checks for null before invoking one, and returns instead
        /// of throwing when it is missing.
        /// </summary>
        private readonly Action _startApply;
        private readonly Action<LrpsReferenceFileViewModel> _removeReferenceFile;
        private readonly Action<LrpsReferenceFileViewModel> _exportReferenceFile;

        /// <summary>
        /// While true, the file list, add, move, toggle, start, apply options, automation and
        /// preview are all disabled or ignored.
        /// </summary>
        private bool _isProcessing;
        /// <summary>
        /// Started at construction, so a non-forced FlushUi within the first 50 ms is skipped; it
        /// is restarted only when a flush actually happens.
        /// </summary>
        private readonly Stopwatch _uiRefreshStopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Minimum gap between throttled flushes; forced flushes ignore it.
        /// </summary>
        private const int UiRefreshIntervalMilliseconds = 50;

        private readonly Action<IReadOnlyList<string>> _addReferenceFilePaths;
        private readonly Action<IReadOnlyList<LrpsReferenceFileState>> _saveReferenceFileState;
        private readonly Action<bool> _setAutomationEnabled;
        /// <summary>
        /// Mirror of the persisted automation flag; Automation_Click sends its negation to the
        /// callback but only SetAutomationEnabled changes it.
        /// </summary>
        private bool _isAutomationEnabled;
        private readonly Action _togglePreview;
        /// <summary>
        /// Last preview state reported through SetPreviewState, kept so SetProcessingState and
        /// ReloadReferenceFiles can redraw the preview controls without new input.
        /// </summary>
        private bool _isPreviewRequested;
        private bool _isPreviewBuilding;
        /// <summary>
        /// Created per apply in Start_Click, handed out through CreateApplyOptions, cancelled when
        /// the window closes, and disposed and nulled when processing ends.
        /// </summary>
        private System.Threading.CancellationTokenSource _applyCancellation;

        /// <summary>
        /// Stored reference files with their active state for the current Revit document.
        /// </summary>
        public ObservableCollection<LrpsReferenceFileViewModel> ReferenceFiles { get; } =
            new ObservableCollection<LrpsReferenceFileViewModel>();

        internal Autodesk.Revit.DB.Document TargetDocument => _doc;

        internal FileSelectionWindow(
            Autodesk.Revit.DB.Document doc,
            Action startApply,
            Action<IReadOnlyList<string>> addReferenceFilePaths,
            Action<LrpsReferenceFileViewModel> removeReferenceFile,
            Action<LrpsReferenceFileViewModel> exportReferenceFile,
            Action<IReadOnlyList<LrpsReferenceFileState>> saveReferenceFileState,
            Action<bool> setAutomationEnabled,
            Action togglePreview)
        {
            _doc = doc;
            _startApply = startApply;
            _addReferenceFilePaths = addReferenceFilePaths;
            _removeReferenceFile = removeReferenceFile;
            _exportReferenceFile = exportReferenceFile;
            _saveReferenceFileState = saveReferenceFileState;
            _setAutomationEnabled = setAutomationEnabled;
            _togglePreview = togglePreview;

            // Signals cancellation on whatever token CreateApplyOptions has handed out; null when
            // no apply is pending, so closing then does nothing extra.
            Closed += (sender, args) =>
            {
                _applyCancellation?.Cancel();
            };

            // InitializeComponent must come first because the calls below touch named controls,
            // and DataContext = this lets the ListBox binding to ReferenceFiles resolve.
            InitializeComponent();
            DataContext = this;
            SetWindowOwner();
            // The collection is still empty here, so no earlier states carry over and every file
            // keeps the IsActive value that storage returned.
            ReloadReferenceFiles();
            _isAutomationEnabled = LrpsAutomationStorage.LoadEnabled(_doc);
            UpdateAutomationButtonState();
            Logger.Write("LRPS file selection window initialized.", LogLevel.Debug);
        }

        /// <summary>
        /// Refreshes the automation button after the persisted setting was updated externally.
        /// </summary>
        internal void SetAutomationEnabled(bool enabled)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Invoke is synchronous, so the calling thread waits until the button has been
                // redrawn on the UI thread.
                Dispatcher.Invoke(() => SetAutomationEnabled(enabled));
                return;
            }

            // This is the only place the local flag changes, so the button label flips only after
            // the external save reports the new value.
            _isAutomationEnabled = enabled;
            UpdateAutomationButtonState();
        }

        /// <summary>
        /// Toggles the document automation through the Revit main thread because it saves extensible storage.
        /// </summary>
        private void Automation_Click(object sender, RoutedEventArgs e)
        {
            // Clicks during processing are swallowed, so a second toggle cannot be queued before
            // the first one reports back.
            if (_isProcessing || _setAutomationEnabled == null)
            {
                e.Handled = true;
                return;
            }

            // Entering processing disables this button until both SetAutomationEnabled and
            // SetProcessingState(false) arrive.
            SetProcessingState(true);
            _setAutomationEnabled(!_isAutomationEnabled);
            e.Handled = true;
        }

        /// <summary>
        /// Updates automation button text, state, and tooltip from the current automation state.
        /// </summary>
        private void UpdateAutomationButtonState()
        {
            // Named controls are null until InitializeComponent has run.
            if (AutomationButton == null)
            {
                return;
            }

            AutomationButton.Content = telretia.Core.i18n.GetString(
                _isAutomationEnabled ? "LRPS_FileSelectionWindowAutomationDisableButton" : "LRPS_FileSelectionWindowAutomationEnableButton");
            AutomationButton.ToolTip = telretia.Core.i18n.GetString(
                _isAutomationEnabled ? "LRPS_FileSelectionWindowAutomationDisableToolTip" : "LRPS_FileSelectionWindowAutomationEnableToolTip");
            // The button stays disabled for the whole processing phase, whichever operation
            // started it.
            AutomationButton.IsEnabled = !_isProcessing;
        }

        /// <summary>
        /// Creates the currently selected apply options, including the ordered active reference files.
        /// </summary>
        internal LrpsApplyOptions CreateApplyOptions()
        {
            // Reads the checkboxes, so it must run on the UI thread, since WPF throws when a
            // control's properties are read from another thread. Example: files [A active, B
            // inactive, C active] give ReferenceFilePaths [A, C]. With no source, or after
            // processing ended, the token is CancellationToken.None and can never be cancelled.
            return new LrpsApplyOptions
            {
                ReferenceFilePaths = GetActiveReferenceFileOrder(),
                LimitToReferenceFilePaths = true,
                IncludeGroups = true,
                CreateMissingSharedParameters = true,
                OverwriteExistingValues = OverwriteExistingValuesCheckBox.IsChecked == true,
                OnlyActiveView = OnlyActiveViewCheckBox.IsChecked == true,
                Cancellation = _applyCancellation?.Token ?? System.Threading.CancellationToken.None
            };
        }

        /// <summary>
        /// Toggles the temporary element preview through the external event dispatcher.
        /// </summary>
        private void Preview_Click(object sender, RoutedEventArgs e)
        {
            // Clicks during processing are ignored, as is a missing toggle action.
            if (_isProcessing || _togglePreview == null)
            {
                return;
            }

            // The button label changes only when SetPreviewState later reports the new requested
            // state.
            SetProcessingState(true);
            _togglePreview();
            e.Handled = true;
        }

        /// <summary>
        /// Updates the preview button label and enabled state from the current preview state.
        /// </summary>
        internal void SetPreviewState(bool requested, bool building)
        {
            // Unlike the other internal methods, this one does not switch to the dispatcher, so it
            // must be called on the UI thread.
            _isPreviewRequested = requested;
            _isPreviewBuilding = building;
            // During processing the tooltip is left alone because SetProcessingState has already
            // set the busy text.
            if (!_isProcessing)
            {
                StatusProgressBar.ToolTip = telretia.Core.i18n.GetString(
                    building ? "LRPS_PreviewBuilding" : "LRPS_ProgressBusy");
            }
            PreviewButton.Content = telretia.Core.i18n.GetString(
                requested ? "LRPS_PreviewHideButton" : "LRPS_PreviewShowButton");
            // A shown preview can always be hidden, even after every file was deactivated. Showing
            // one needs at least one active file.
            PreviewButton.IsEnabled =
                !_isProcessing && (requested || ReferenceFiles.Any(file => file.IsActive));
            // The busy animation runs while either processing or a preview build is in progress.
            StatusProgressBar.IsIndeterminate = _isProcessing || building;
        }

        /// <summary>
        /// Reloads known reference files and keeps their current active state.
        /// </summary>
        internal void ReloadReferenceFiles()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(ReloadReferenceFiles);
                return;
            }

            // Names and flags are captured before the reload because storage may return different
            // IsActive values. Names match ignoring case, the first match wins for duplicates, and
            // blank names are never captured.
            var activeStates = ReferenceFiles
                .Where(referenceFile => !string.IsNullOrWhiteSpace(referenceFile.FileName))
                .Select(referenceFile => new
                {
                    referenceFile.FileName,
                    referenceFile.IsActive
                })
                .ToList();
            var storedReferenceFiles = LrpsJsonApplyService.GetReferenceFiles(_doc);
            // Clearing the collection also clears the ListBox selection, so UpdateMoveButtonsState
            // below disables both arrows.
            ReferenceFiles.Clear();
            foreach (var referenceFile in storedReferenceFiles)
            {
                var previousState = activeStates.FirstOrDefault(item =>
                    string.Equals(item.FileName, referenceFile.FileName, StringComparison.OrdinalIgnoreCase));
                if (previousState != null)
                {
                    // Files seen for the first time keep the IsActive value from storage.
                    referenceFile.IsActive = previousState.IsActive;
                }
                ReferenceFiles.Add(referenceFile);
            }

            // The set of active files may have changed, so Start, the arrows and Preview are
            // re-evaluated together.
            UpdateStartButtonState();
            UpdateMoveButtonsState();
            SetPreviewState(_isPreviewRequested, _isPreviewBuilding);
        }

        /// <summary>
        /// Updates arrow button availability for the selected reference file.
        /// </summary>
        private void ReferenceFileListBox_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            UpdateMoveButtonsState();
        }

        /// <summary>
        /// Moves the selected reference file one position earlier.
        /// </summary>
        private void MoveReferenceFileUp_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedReferenceFile(-1);
            e.Handled = true;
        }

        /// <summary>
        /// Moves the selected reference file one position later.
        /// </summary>
        private void MoveReferenceFileDown_Click(object sender, RoutedEventArgs e)
        {
            MoveSelectedReferenceFile(1);
            e.Handled = true;
        }

        /// <summary>
        /// Moves the selected reference file by one list position.
        /// </summary>
        private void MoveSelectedReferenceFile(int offset)
        {
            // Ignored during processing or when nothing is selected.
            if (_isProcessing || !(ReferenceFileListBox.SelectedItem is LrpsReferenceFileViewModel selectedReferenceFile))
            {
                return;
            }

            int oldIndex = ReferenceFiles.IndexOf(selectedReferenceFile);
            int targetIndex = oldIndex + offset;
            // Keeps the move within bounds. Example: with 3 files, index 0 with offset -1 gives -1
            // and is rejected; index 1 with offset +1 gives 2 and is moved.
            if (oldIndex < 0 || targetIndex < 0 || targetIndex >= ReferenceFiles.Count)
            {
                return;
            }

            ReferenceFiles.Move(oldIndex, targetIndex);
            // Selecting and showing the moved item again means repeated arrow clicks keep moving
            // the same file.
            ReferenceFileListBox.SelectedItem = selectedReferenceFile;
            ReferenceFileListBox.ScrollIntoView(selectedReferenceFile);
            UpdateMoveButtonsState();
            // The order is saved after every move because GetActiveReferenceFileOrder uses list
            // order as the apply order.
            _saveReferenceFileState?.Invoke(GetReferenceFileStates());
            Logger.Write(
                $"LRPS reference file moved from index {oldIndex} to {targetIndex}: {selectedReferenceFile.FileName}",
                LogLevel.Debug);
        }

        /// <summary>
        /// Toggles whether a stored reference file is used by apply and persists the state.
        /// </summary>
        private void ToggleReferenceFileActive_Click(object sender, RoutedEventArgs e)
        {
            // The sender is the row button from the item template, whose DataContext is that row's
            // view model.
            if (_isProcessing || !(sender is FrameworkElement element)
                || !(element.DataContext is LrpsReferenceFileViewModel referenceFile))
            {
                e.Handled = true;
                return;
            }

            // The bound CheckBox is OneWay and not hit-testable, so clicking this button is the
            // only way the UI changes the flag.
            referenceFile.IsActive = !referenceFile.IsActive;
            UpdateStartButtonState();
            _saveReferenceFileState?.Invoke(GetReferenceFileStates());
            Logger.Write(
                $"LRPS reference file active state changed to {referenceFile.IsActive}: {referenceFile.FileName}",
                LogLevel.Debug);
            e.Handled = true;
        }

        /// <summary>
        /// Returns active reference files in their current UI order.
        /// </summary>
        private IReadOnlyList<string> GetActiveReferenceFileOrder()
        {
            // Empty or whitespace names are dropped after filtering on IsActive, so the result can
            // be shorter than the count of active rows.
            return ReferenceFiles
                .Where(referenceFile => referenceFile.IsActive)
                .Select(referenceFile => referenceFile.FileName)
                .Where(fileName => !string.IsNullOrWhiteSpace(fileName))
                .ToList();
        }

        /// <summary>
        /// Returns all reference files with their current active state in UI order.
        /// </summary>
        private IReadOnlyList<LrpsReferenceFileState> GetReferenceFileStates()
        {
            // Inactive files are included so the saved state keeps the full order together with
            // each flag.
            return ReferenceFiles
                .Select(referenceFile => new LrpsReferenceFileState
                {
                    FileName = referenceFile.FileName,
                    IsActive = referenceFile.IsActive
                })
                .Where(referenceFileState => !string.IsNullOrWhiteSpace(referenceFileState.FileName))
                .ToList();
        }

        /// <summary>
        /// Updates arrow button availability for the selected reference file.
        /// </summary>
        private void UpdateMoveButtonsState()
        {
            if (MoveReferenceFileUpButton == null || MoveReferenceFileDownButton == null)
            {
                return;
            }

            // A value of -1 means nothing is selected and disables both arrows. Example: with 3
            // files and index 2 selected, Up is enabled (2 > 0) and Down is disabled (2 < 2 is
            // false).
            int selectedIndex = -1;
            if (ReferenceFileListBox.SelectedItem is LrpsReferenceFileViewModel selectedReferenceFile)
            {
                selectedIndex = ReferenceFiles.IndexOf(selectedReferenceFile);
            }

            MoveReferenceFileUpButton.IsEnabled = !_isProcessing && selectedIndex > 0;
            MoveReferenceFileDownButton.IsEnabled = !_isProcessing
                && selectedIndex >= 0 && selectedIndex < ReferenceFiles.Count - 1;
        }


        /// <summary>
        /// Visual kind of an LRPS status message. The enum values stay UI-focused so the
        /// dialog-specific color mapping lives in <see cref="GetStatusMessageBrush"/>.
        /// </summary>
        internal enum LrpsStatusMessageKind
        {
            /// <summary>Default white text. Used while no specific severity applies.</summary>
            Neutral,
            /// <summary>Informational status such as start/queued/progress messages.</summary>
            Info,
            /// <summary>Successful completion message.</summary>
            Success,
            /// <summary>Soft warning such as a missing optional value or a non-fatal collision.</summary>
            Warning,
            /// <summary>Failure that aborted an operation.</summary>
            Error
        }

        /// <summary>
        /// Appends a status message to the rolling log. The caller chooses the message kind so
        /// the dialog can color success/warning/error output distinctly from running progress.
        /// </summary>
        /// <param name="message">Plain text status line.</param>
        /// <param name="messageKind">Severity used for the status color.</param>
        internal void AppendStatus(string message, LrpsStatusMessageKind messageKind)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Invoke is synchronous, so a worker thread waits until the line is added and
                // painted.
                Dispatcher.Invoke(() => AppendStatus(message, messageKind));
                return;
            }

            // Blank messages are dropped without a trace.
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            // A zero margin stacks the lines without the default spacing between paragraphs.
            var paragraph = new Paragraph
            {
                Margin = new Thickness(0)
            };
            // Trailing CR and LF are trimmed so a message ending in a newline adds no empty line
            // inside its paragraph.
            paragraph.Inlines.Add(new Run(message.TrimEnd('\r', '\n'))
            {
                Foreground = GetStatusMessageBrush(messageKind)
            });
            StatusTextBox.Document.Blocks.Add(paragraph);
            StatusTextBox.ScrollToEnd();
            // Forced, so every status line paints at once regardless of the 50 ms throttle.
            FlushUi(true);
        }

        /// <summary>
        /// Maps a status severity to its text brush. The mapping is centralized here so the
        /// progress panel stays readable while the dialog gets clearly visible highlight colors.
        /// </summary>
        private static System.Windows.Media.Brush GetStatusMessageBrush(LrpsStatusMessageKind messageKind)
        {
            // Neutral and any value not listed here fall through to white.
            switch (messageKind)
            {
                case LrpsStatusMessageKind.Success:
                    return System.Windows.Media.Brushes.LightGreen;

                case LrpsStatusMessageKind.Warning:
                    return System.Windows.Media.Brushes.Gold;

                case LrpsStatusMessageKind.Error:
                    return System.Windows.Media.Brushes.IndianRed;

                case LrpsStatusMessageKind.Info:
                    return System.Windows.Media.Brushes.LightSkyBlue;

                default:
                    return System.Windows.Media.Brushes.White;
            }
        }

        /// <summary>
        /// Enables or disables controls while the external event is running.
        /// </summary>
        internal void SetProcessingState(bool isProcessing)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetProcessingState(isProcessing));
                return;
            }

            _isProcessing = isProcessing;
            StatusProgressBar.ToolTip = telretia.Core.i18n.GetString(
                _isPreviewBuilding && !isProcessing ? "LRPS_PreviewBuilding" : "LRPS_ProgressBusy");
            // Turning off hit testing also blocks the per-row toggle, Export and Delete buttons.
            // The Export and Delete handlers do not check _isProcessing themselves.
            ReferenceFileListBox.IsHitTestVisible = !isProcessing;
            AddReferenceFileButton.IsEnabled = !isProcessing;
            // Disabling the panel also disables PreviewButton inside it, on top of the check in
            // SetPreviewState.
            ApplyOptionsPanel.IsEnabled = !isProcessing;
            StartButton.IsEnabled = !isProcessing && ReferenceFiles.Any(referenceFile => referenceFile.IsActive);
            StatusProgressBar.IsIndeterminate = isProcessing || _isPreviewBuilding;

            // Leaving processing drops the cancellation source. A later CreateApplyOptions then
            // gets CancellationToken.None, and the Closed handler has nothing to cancel.
            if (!isProcessing)
            {
                _applyCancellation?.Dispose();
                _applyCancellation = null;
                StatusProgressBar.IsIndeterminate = _isPreviewBuilding;
                UpdateStartButtonState();
            }
            // Each of these reads _isProcessing, so they must run after the flag has changed.
            UpdateMoveButtonsState();
            UpdateAutomationButtonState();
            SetPreviewState(_isPreviewRequested, _isPreviewBuilding);
            // Forced so the enabled or disabled controls show at once.
            FlushUi(true);
        }

        /// <summary>
        /// Sets a determinate value on the segmented progress bar.
        /// </summary>
        internal void SetProgressValue(double value)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetProgressValue(value));
                return;
            }

            // Example: with a range of 0 to 100, 150 becomes 100 and -5 becomes 0.
            double clampedValue = Math.Max(StatusProgressBar.Minimum, Math.Min(StatusProgressBar.Maximum, value));
            // A determinate value stops the busy animation until SetProcessingState or
            // SetPreviewState turns it back on.
            StatusProgressBar.IsIndeterminate = false;
            StatusProgressBar.Value = clampedValue;
            // Only the two endpoints force a paint. Values in between are stored immediately but
            // may be skipped by the 50 ms throttle, so many quick updates redraw only about once
            // per interval.
            FlushUi(forceImmediatePaint: clampedValue <= StatusProgressBar.Minimum
                || clampedValue >= StatusProgressBar.Maximum);
        }

        /// <summary>
        /// Ensures UI changes are handled within a throttled time window so the dialog stays responsive.
        /// </summary>
        private void FlushUi(bool forceImmediatePaint)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => FlushUi(forceImmediatePaint));
                return;
            }

            // Throttle updates unless an explicit immediate paint is requested.
            // This keeps the UI responsive during long Revit transactions without spamming the dispatcher.
            if (!forceImmediatePaint && _uiRefreshStopwatch.ElapsedMilliseconds < UiRefreshIntervalMilliseconds)
            {
                return;
            }
            // Restarted only when a flush really happens, so the throttle measures time since the
            // last actual repaint.
            _uiRefreshStopwatch.Restart();

            // These layout flushes apply pending visual changes before we yield to the dispatcher.
            // That guarantees the status bar and log text are visible during long external event processing.
            StatusProgressBar.UpdateLayout();
            StatusTextBox.UpdateLayout();

            // A render-priority dispatcher yield gives the UI one more frame to repaint before Revit continues.
            // Without this, the external event thread can keep running without visible updates.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        }


        /// <summary>
        /// Starts the explicit LRPS apply for all reference files.
        /// </summary>
        private void Start_Click(object sender, RoutedEventArgs e)
        {
            // Checked again although the button is disabled without active files, because
            // Window_KeyDown also calls this handler.
            if (!ReferenceFiles.Any(referenceFile => referenceFile.IsActive))
            {
                Logger.Write("LRPS apply start was blocked because no active stored reference file is available.", LogLevel.Debug);
                e.Handled = true;
                return;
            }

            if (_startApply == null)
            {
                Logger.Write("LRPS apply start was blocked because no start action is available.", LogLevel.Warning);
                e.Handled = true;
                return;
            }

            // A leftover source from an earlier run is disposed first. The new token exists before
            // _startApply runs, so every CreateApplyOptions call from then on carries it.
            _applyCancellation?.Dispose();
            _applyCancellation = new System.Threading.CancellationTokenSource();
            // Resetting to 0 forces a paint and turns off indeterminate mode. SetProcessingState
            // then turns the animation back on before the queued message is added and the action
            // runs.
            SetProgressValue(0);
            SetProcessingState(true);
            AppendStatus(telretia.Core.i18n.GetString("LRPS_FileSelectionWindowStatusQueued"), LrpsStatusMessageKind.Info);
            _startApply();
            e.Handled = true;
        }

        /// <summary>
        /// Adds one or more LRPS exports through the externally gated Revit main thread.
        /// </summary>
        private void AddReferenceFile_Click(object sender, RoutedEventArgs e)
        {
            // If the file dialog fails, the failure is reported and the handler returns without
            // entering processing.
            IReadOnlyList<string> filePaths;
            try
            {
                filePaths = FileDialogHelper.GetOpenFilePaths(
                    "LRPS.ImportLrpsPath",
                    FileDialogType.JsonFile,
                    string.Empty,
                    this,
                    "LRPS_FileSelectionWindowOpenDialogTitle");
            }
            catch (Exception ex)
            {
                FileDialogHelper.ReportSelectionFailure("LRPS.ImportLrpsPath", ex, this);
                return;
            }

            // A null or empty result is treated as a cancelled dialog.
            if (filePaths == null || filePaths.Count == 0)
            {
                Logger.Write("LRPS reference file selection was cancelled by user.", LogLevel.Debug);
                e.Handled = true;
                return;
            }

            if (_addReferenceFilePaths == null)
            {
                Logger.Write("LRPS reference file add was blocked because no add action is available.", LogLevel.Warning);
                e.Handled = true;
                return;
            }

            // Example: ["a.json", "", "  "] becomes ["a.json"]; if nothing is left, nothing is
            // queued.
            var selectedFilePaths = filePaths
                .Where(filePath => !string.IsNullOrWhiteSpace(filePath))
                .ToList();
            if (selectedFilePaths.Count == 0)
            {
                Logger.Write("LRPS reference file add was blocked because no valid file path was selected.", LogLevel.Warning);
                e.Handled = true;
                return;
            }

            // Same queue sequence as Start_Click, but no cancellation source is created.
            SetProgressValue(0);
            SetProcessingState(true);
            AppendStatus(
                telretia.Core.i18n.GetString("LRPS_FileSelectionWindowStatusQueued"),
                LrpsStatusMessageKind.Info);
            _addReferenceFilePaths(selectedFilePaths);
            e.Handled = true;
        }

        /// <summary>
        /// Exports a stored reference file through the externally gated Revit main thread.
        /// </summary>
        private void ExportReferenceFile_Click(object sender, RoutedEventArgs e)
        {
            // Like Delete, this row button is unreachable during processing only because the list
            // stops hit testing.
            if (!(sender is FrameworkElement element)
                || !(element.DataContext is LrpsReferenceFileViewModel referenceFile))
            {
                e.Handled = true;
                return;
            }

            if (_exportReferenceFile == null)
            {
                Logger.Write("LRPS reference file export was blocked because no export action is available.", LogLevel.Warning);
                e.Handled = true;
                return;
            }

            SetProgressValue(0);
            SetProcessingState(true);
            AppendStatus(
                telretia.Core.i18n.GetString("LRPS_FileSelectionWindowStatusQueued"),
                LrpsStatusMessageKind.Info);
            // The row's view model is passed, not just its file name.
            _exportReferenceFile(referenceFile);
            e.Handled = true;
        }

        /// <summary>
        /// Removes a stored reference file through the externally gated Revit main thread.
        /// </summary>
        private void DeleteReferenceFile_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement element)
                || !(element.DataContext is LrpsReferenceFileViewModel referenceFile))
            {
                e.Handled = true;
                return;
            }

            if (_removeReferenceFile == null)
            {
                Logger.Write("LRPS reference file removal was blocked because no remove action is available.", LogLevel.Warning);
                e.Handled = true;
                return;
            }

            SetProgressValue(0);
            SetProcessingState(true);
            AppendStatus(
                telretia.Core.i18n.GetString("LRPS_FileSelectionWindowStatusQueued"),
                LrpsStatusMessageKind.Info);
            // Nothing is removed from ReferenceFiles here; the list changes only when
            // ReloadReferenceFiles is called.
            _removeReferenceFile(referenceFile);
            e.Handled = true;
        }

        /// <summary>
        /// Closes the modal apply window.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Reached only from Window_KeyDown. Closing raises Closed, which cancels a pending
            // apply token.
            e.Handled = true;
            Close();
        }

        /// <summary>
        /// Keyboard-Shortcuts für die Aktionsleiste.
        /// Enter triggert <see cref="Start_Click"/> (entspricht dem Start-Button).
        /// Escape triggert <see cref="Cancel_Click"/> und schließt das Fenster.
        /// Start ist nur wirksam, wenn der Start-Button gerade aktiv ist — Escape darf immer greifen.
        /// </summary>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (StartButton.IsEnabled)
                    Start_Click(sender, e);
                // Enter is marked handled even when Start is disabled and nothing runs.
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                // This also works during processing, so Escape closes the window in the middle of
                // an operation.
                Cancel_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Updates Start enabled state based on file availability and current processing state.
        /// </summary>
        private void UpdateStartButtonState()
        {
            // Same rule that SetProcessingState uses: at least one active file and no processing.
            StartButton.IsEnabled = !_isProcessing && ReferenceFiles.Any(referenceFile => referenceFile.IsActive);
        }

        /// <summary>
        /// Sets the current Revit UI window as the owner of this modal WPF window.
        /// </summary>
        private void SetWindowOwner()
        {
            // Without a Revit main window handle the dialog opens with no owner.
            if (Globals.MainWindowHandle == IntPtr.Zero)
            {
                return;
            }

            // Making Revit's main window the Win32 owner keeps the dialog above it.
            new WindowInteropHelper(this).Owner = Globals.MainWindowHandle;
        }
    }
}
