/*
 * Shows the document's stored reference files and passes every action that changes the model or
 * its storage to delegates supplied by the caller. The constructor stores those delegates, builds
 * the controls, binds the list to itself and loads the list and automation flag. Each click
 * handler follows the same path: it checks the busy flag, locks the UI with
 * SetProcessingState(true), logs a queued line and calls its delegate. The window never clears the
 * busy state by itself; it stays locked until SetProcessingState(false) is called. Most internal
 * methods may be called from any thread and marshal synchronously to the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using telretia.Core;
using telretia.Core.Helper;
using telretia.UI.UserControls;

namespace telretia.Modules.LRPS.Windows
{
	public partial class FileSelectionWindow : Window
	{
		/// <summary>
		/// Selects the colour of a status line in GetStatusMessageBrush; Neutral and any unlisted
		/// value are drawn white.
		/// </summary>
		internal enum LrpsStatusMessageKind
		{
			Neutral,
			Info,
			Success,
			Warning,
			Error
		}

		internal Document TargetDocument { get { return _doc; } }

		private readonly Document _doc;
		/// <summary>
		/// Start_Click creates a fresh cancellation source before calling this, so any
		/// CreateApplyOptions call made after that point carries a live token.
		/// </summary>
		private readonly Action _startApply;
		//Reference file actions
		private readonly Action<IReadOnlyList<string>> _addReferenceFilePaths;
		private readonly Action<LrpsReferenceFileViewModel> _removeReferenceFile;
		private readonly Action<LrpsReferenceFileViewModel> _exportReferenceFile;
		/// <summary>
		/// Receives the whole ordered list with active flags after each move or toggle, including
		/// inactive entries; entries with blank file names are left out.
		/// </summary>
		private readonly Action<IReadOnlyList<LrpsReferenceFileState>> _saveReferenceFileState;
		/// <summary>
		/// Automation_Click passes the negation of the current flag; the window's own flag changes
		/// only when SetAutomationEnabled is called back.
		/// </summary>
		private readonly Action<bool> _setAutomationEnabled;
		private readonly Action _togglePreview;
		/// <summary>
		/// Starts timing at construction, so a non-forced FlushUi within the first 50 ms is
		/// skipped.
		/// </summary>
		private readonly Stopwatch _uiRefreshStopwatch = Stopwatch.StartNew();

		/// <summary>
		/// Set only by SetProcessingState; while true, the handlers return early and the list, add,
		/// move, start, automation, preview and option controls are disabled.
		/// </summary>
		private bool _isProcessing;
		private bool _isAutomationEnabled;
		/// <summary>
		/// Both preview flags are kept so SetProcessingState and ReloadReferenceFiles can reapply
		/// the preview button and progress bar state.
		/// </summary>
		private bool _isPreviewRequested;
		private bool _isPreviewBuilding;
		/// <summary>
		/// One source per Start_Click; it is disposed and set to null when processing ends, and
		/// cancelled if the window closes first.
		/// </summary>
		private CancellationTokenSource _applyCancellation;

		//20 redraws/s keep the log visibly responsive while limiting dispatcher work
		private const int UiRefreshIntervalMilliseconds = 50;
		//Public ObservableCollection can never be null and need no separate default
		public System.Collections.ObjectModel.ObservableCollection<LrpsReferenceFileViewModel> ReferenceFiles { get; } = new System.Collections.ObjectModel.ObservableCollection<LrpsReferenceFileViewModel>();

		/// <summary>
		/// Any delegate may be null; the matching handler then logs or ignores the click instead of
		/// invoking it.
		/// </summary>
		internal FileSelectionWindow(
			Document doc,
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
			// Closing the window through Escape or any other route cancels a running apply via the
			// token handed out by CreateApplyOptions; with no apply running the source is null and
			// nothing happens.
			Closed += delegate { _applyCancellation?.Cancel(); };
			
			//Install UI components before the first progress or status update can fire
			this.InitializeComponent();
			
			// The list's ItemsSource binding resolves ReferenceFiles on this window.
			this.DataContext = this;
			
			SetWindowOwner();
			
			// Runs after InitializeComponent because it updates the start, move and preview
			// controls.
			ReloadReferenceFiles();
			_isAutomationEnabled = LrpsAutomationStorage.LoadEnabled(_doc);
			UpdateAutomationButtonState();
			Logger.Write("LRPS file selection window initialized.");
		}

		internal void SetAutomationEnabled(bool enabled)
		{
			// Invoke is synchronous, so the calling thread waits until the button reflects the new
			// flag.
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.Invoke(new Action(() => SetAutomationEnabled(enabled)));
				return;
			}

			_isAutomationEnabled = enabled;
			UpdateAutomationButtonState();
		}

		private void Automation_Click(object sender, RoutedEventArgs e)
		{
			if (_isProcessing || _setAutomationEnabled == null)
			{
				e.Handled = true;
				return;
			}

			// Locks the UI before the delegate runs; nothing here unlocks it again.
			SetProcessingState(true);
			_setAutomationEnabled(!_isAutomationEnabled);
			e.Handled = true;
		}

		private void UpdateAutomationButtonState()
		{
			// Skips the update when the named controls do not exist yet.
			if (this.AutomationButton == null)
				return;

			// The button names the action a click will perform, so an enabled automation shows the
			// disable text.
			this.AutomationButton.Content = i18n.GetString(_isAutomationEnabled ? "LRPS_FileSelectionWindowAutomationDisableButton" : "LRPS_FileSelectionWindowAutomationEnableButton");
			this.AutomationButton.ToolTip = i18n.GetString(_isAutomationEnabled ? "LRPS_FileSelectionWindowAutomationDisableToolTip" : "LRPS_FileSelectionWindowAutomationEnableToolTip");
			this.AutomationButton.IsEnabled = !_isProcessing;
		}

		/// <summary>
		/// Paths are the active file names in list order; for A active, B inactive and C active the
		/// list is [A, C]. The token is CancellationToken.None when no apply has been started or
		/// processing has already ended.
		/// </summary>
		internal LrpsApplyOptions CreateApplyOptions()
		{
			return new LrpsApplyOptions
			{
				ReferenceFilePaths = GetActiveReferenceFileOrder(),
				LimitToReferenceFilePaths = true,
				IncludeGroups = true,
				CreateMissingSharedParameters = true,
				OverwriteExistingValues = this.OverwriteExistingValuesCheckBox.IsChecked == true,
				OnlyActiveView = this.OnlyActiveViewCheckBox.IsChecked == true,
				Cancellation = _applyCancellation?.Token ?? CancellationToken.None,
			};
		}

		private void Preview_Click(object sender, RoutedEventArgs e)
		{
			if (_isProcessing || _togglePreview == null)
				return;

			SetProcessingState(true);
			_togglePreview();
			e.Handled = true;
		}

		internal void SetPreviewState(bool requested, bool building)
		{
			_isPreviewRequested = requested;
			_isPreviewBuilding = building;

			// While busy the tooltip belongs to SetProcessingState and is not overwritten here.
			if (!_isProcessing)
				this.StatusProgressBar.ToolTip = i18n.GetString(building ? "LRPS_PreviewBuilding" : "LRPS_ProgressBusy");

			this.PreviewButton.Content = i18n.GetString(requested ? "LRPS_PreviewHideButton" : "LRPS_PreviewShowButton");
			// Hiding a shown preview stays possible with no active files, but showing one needs at
			// least one active file.
			this.PreviewButton.IsEnabled = !_isProcessing && (requested || ReferenceFiles.Any(file => file.IsActive));
			// The bar spins while any action is busy or a preview is being built.
			this.StatusProgressBar.IsIndeterminate = _isProcessing || building;
		}

		//========================================================
		//= Reference file actions
		//========================================================
		internal void ReloadReferenceFiles()
		{
			//A direct Apply-completion reload must stay in order behind preceding read-action marshals
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.Invoke(new Action(ReloadReferenceFiles));
				return;
			}

			//Keep checkbox state while the stored reference file list is rebuilt
			var activeByFileName = ReferenceFiles
				.Where(referenceFile => !string.IsNullOrWhiteSpace(referenceFile.FileName))
				.Select(referenceFile => new { referenceFile.FileName, referenceFile.IsActive })
				.ToList();
			// Returns new view models from document storage; their IsActive is overwritten from
			// the snapshot whenever a name matches.
			var referenceFiles = LrpsJsonApplyService.GetReferenceFiles(_doc);

			ReferenceFiles.Clear();

			foreach (var referenceFile in referenceFiles)
			{
				// Names match case-insensitively, so an active "Doors.json" stays active if it
				// returns as "DOORS.JSON"; with duplicate names the first snapshot entry wins, and
				// new files keep the IsActive the service gave them.
				var activeState = activeByFileName.FirstOrDefault(item => string.Equals(item.FileName, referenceFile.FileName, StringComparison.OrdinalIgnoreCase));

				if (activeState != null)
					referenceFile.IsActive = activeState.IsActive;

				ReferenceFiles.Add(referenceFile);
			}

			UpdateStartButtonState();
			UpdateMoveButtonsState();
			// The active set may have changed, so the preview button's enabled state is
			// recomputed.
			SetPreviewState(_isPreviewRequested, _isPreviewBuilding);
		}

		private void ReferenceFileListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateMoveButtonsState();
		}

		private void MoveReferenceFileUp_Click(object sender, RoutedEventArgs e)
		{
			MoveSelectedReferenceFile(-1);
			e.Handled = true;
		}

		private void MoveReferenceFileDown_Click(object sender, RoutedEventArgs e)
		{
			MoveSelectedReferenceFile(1);
			e.Handled = true;
		}

		private void MoveSelectedReferenceFile(int offset)
		{
			if (_isProcessing)
				return;

			var selectedReferenceFile = ReferenceFileListBox.SelectedItem as LrpsReferenceFileViewModel;
			if (selectedReferenceFile == null)
				return;

			var oldIndex = ReferenceFiles.IndexOf(selectedReferenceFile);
			var newIndex = oldIndex + offset;

			// Rejects moves past either end: moving the first item up gives 0 - 1 = -1 and moving
			// the last down gives Count, and both are ignored.
			if (oldIndex < 0 || newIndex < 0 || newIndex >= ReferenceFiles.Count)
				return;

			ReferenceFiles.Move(oldIndex, newIndex);
			// Selection is reassigned after Move so the moved row stays highlighted and scrolled
			// into view.
			ReferenceFileListBox.SelectedItem = selectedReferenceFile;
			ReferenceFileListBox.ScrollIntoView(selectedReferenceFile);
			UpdateMoveButtonsState();
			// Persists the new order together with every file's active flag.
			_saveReferenceFileState?.Invoke(GetReferenceFileStates());
			Logger.Write(string.Format("LRPS reference file moved from index {0} to {1}: {2}", oldIndex, newIndex, selectedReferenceFile.FileName));
		}

		private void ToggleReferenceFileActive_Click(object sender, RoutedEventArgs e)
		{
			if (_isProcessing)
			{
				e.Handled = true;
				return;
			}

			// The checkbox button sits inside the item template, so its DataContext is the row's
			// view model.
			var referenceFile = (sender as FrameworkElement)?.DataContext as LrpsReferenceFileViewModel;
			if (referenceFile == null)
			{
				e.Handled = true;
				return;
			}

			referenceFile.IsActive = !referenceFile.IsActive;
			UpdateStartButtonState();
			_saveReferenceFileState?.Invoke(GetReferenceFileStates());
			Logger.Write(string.Format("LRPS reference file active state changed to {0}: {1}", referenceFile.IsActive, referenceFile.FileName));
			e.Handled = true;
		}

		/// <summary>
		/// Apply follows this list order, so moving a row changes the order in which files are
		/// applied.
		/// </summary>
		private IReadOnlyList<string> GetActiveReferenceFileOrder()
		{
			return ReferenceFiles
				.Where(referenceFile => referenceFile.IsActive)
				.Select(referenceFile => referenceFile.FileName)
				.Where(fileName => !string.IsNullOrWhiteSpace(fileName))
				.ToList();
		}

		private IReadOnlyList<LrpsReferenceFileState> GetReferenceFileStates()
		{
			return ReferenceFiles
				.Select(referenceFile => new LrpsReferenceFileState
				{
					FileName = referenceFile.FileName,
					IsActive = referenceFile.IsActive,
				})
				.Where(referenceFileState => !string.IsNullOrWhiteSpace(referenceFileState.FileName))
				.ToList();
		}

		private void UpdateMoveButtonsState()
		{
			if (MoveReferenceFileUpButton == null || MoveReferenceFileDownButton == null)
				return;

			var selectedIndex = -1;
			var selectedReferenceFile = ReferenceFileListBox.SelectedItem as LrpsReferenceFileViewModel;
			if (selectedReferenceFile != null)
				selectedIndex = ReferenceFiles.IndexOf(selectedReferenceFile);

			// Up needs an index above 0 and Down an index below Count - 1; with no selection the
			// index is -1 and both stay disabled.
			MoveReferenceFileUpButton.IsEnabled = !_isProcessing && selectedIndex > 0;
			MoveReferenceFileDownButton.IsEnabled = !_isProcessing && selectedIndex >= 0 && selectedIndex < ReferenceFiles.Count - 1;
		}

		//========================================================
		//= Status and actions
		//========================================================
		internal void AppendStatus(string message, LrpsStatusMessageKind messageKind)
		{
			//AppendStatus is reached from Apply, reference file and Auto-Update work, all of which may run off the UI thread
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.Invoke(new Action(() => AppendStatus(message, messageKind)));
				return;
			}

			// Blank messages are dropped after marshaling, so they never add empty lines.
			if (string.IsNullOrWhiteSpace(message))
				return;

			// A zero margin keeps successive messages packed without paragraph spacing.
			var paragraph = new Paragraph { Margin = new Thickness(0) };
			// Trailing line breaks are trimmed because each message already gets its own
			// paragraph.
			paragraph.Inlines.Add(new Run(message.TrimEnd('\r', '\n'))
			{
				Foreground = GetStatusMessageBrush(messageKind),
			});
			StatusTextBox.Document.Blocks.Add(paragraph);
			StatusTextBox.ScrollToEnd();
			// Forced, so every status line is drawn at once regardless of the 50 ms throttle.
			FlushUi(force: true);
		}

		private static Brush GetStatusMessageBrush(LrpsStatusMessageKind messageKind)
		{
			switch (messageKind)
			{
				case LrpsStatusMessageKind.Success:
					return Brushes.LightGreen;
				case LrpsStatusMessageKind.Warning:
					return Brushes.Gold;
				case LrpsStatusMessageKind.Error:
					return Brushes.IndianRed;
				case LrpsStatusMessageKind.Info:
					return Brushes.LightSkyBlue;
				default:
					return Brushes.White;
			}
		}
		internal void SetProcessingState(bool isProcessing)
		{
			//Auto-Update can lock AutomationButton from its own scheduler thread while an Apply handoff is still in flight
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.Invoke(new Action(() => SetProcessingState(isProcessing)));
				return;
			}

			//Store busy state and keep file actions disabled until apply finishes
			_isProcessing = isProcessing;
			// The preview-building tooltip is shown only when no action is busy.
			this.StatusProgressBar.ToolTip = i18n.GetString(_isPreviewBuilding && !isProcessing ? "LRPS_PreviewBuilding" : "LRPS_ProgressBusy");
			ReferenceFileListBox.IsHitTestVisible = !isProcessing;
			AddReferenceFileButton.IsEnabled = !isProcessing;
			ApplyOptionsPanel.IsEnabled = !isProcessing;
			StartButton.IsEnabled = !isProcessing && ReferenceFiles.Any(referenceFile => referenceFile.IsActive);
			StatusProgressBar.IsIndeterminate = isProcessing || _isPreviewBuilding;

			if (!isProcessing)
			{
				// Disposing here means a later CreateApplyOptions returns CancellationToken.None
				// and a later close finds no source to cancel.
				_applyCancellation?.Dispose();
				_applyCancellation = null;
				StatusProgressBar.IsIndeterminate = _isPreviewBuilding;
				UpdateStartButtonState();
			}

			//Match the normal restored disabled state when leaving busy UI
			UpdateMoveButtonsState();
			UpdateAutomationButtonState();
			// The preview button depends on the busy flag, so it is recomputed on both
			// transitions.
			SetPreviewState(_isPreviewRequested, _isPreviewBuilding);
			FlushUi(force: true);
		}

		internal void SetProgressValue(double value)
		{
			//Progress visuals are UI-thread only, while apply calls arrive from background threads
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.Invoke(new Action(() => SetProgressValue(value)));
				return;
			}

			//Move from visible busy mode to exact progress only after work was accepted
			double progressValue = Math.Max(StatusProgressBar.Minimum, Math.Min(StatusProgressBar.Maximum, value));
			StatusProgressBar.IsIndeterminate = false;
			StatusProgressBar.Value = progressValue;
			// Values are clamped to the bar's range first, so 130 shows as 100 and -5 as 0;
			// reaching either end forces a redraw, while a middle value such as 42 obeys the
			// throttle.
			FlushUi(force: progressValue <= StatusProgressBar.Minimum || progressValue >= StatusProgressBar.Maximum);
		}

		private void FlushUi(bool force)
		{
			//FlushUi can be reached off the UI thread, while layout calls are UI-thread only
			if (!this.Dispatcher.CheckAccess())
			{
				this.Dispatcher.Invoke(new Action(() => FlushUi(force)));
				return;
			}

			//Non-forced redraws are throttled; every redraw restarts the timer
			if (!force && _uiRefreshStopwatch.ElapsedMilliseconds < UiRefreshIntervalMilliseconds)
				return;

			_uiRefreshStopwatch.Restart();
			StatusProgressBar.UpdateLayout();
			StatusTextBox.UpdateLayout();
			// A synchronous Invoke of an empty action at Render priority makes the dispatcher
			// process queued work down to Render priority before returning, so new text and bar
			// values are drawn even while the caller keeps the thread busy.
			this.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
		}

		private void Start_Click(object sender, RoutedEventArgs e)
		{
			//Disabled button state mirrors this guard, but the parameter JSON must never reach the engine empty
			if (!ReferenceFiles.Any(referenceFile => referenceFile.IsActive))
			{
				Logger.Write("LRPS apply start was blocked because no active stored reference file is available.");
				e.Handled = true;
				return;
			}

			if (_startApply == null)
			{
				Logger.Write("LRPS apply start was blocked because no start action is available.", LogLevel.Warning);
				e.Handled = true;
				return;
			}

			// Any previous source is disposed before a new one replaces it.
			_applyCancellation?.Dispose();
			_applyCancellation = new CancellationTokenSource();
			// SetProgressValue(0) clears the spinning mode and SetProcessingState(true) sets it
			// again, so the bar sits at zero and spins until the first progress report arrives.
			SetProgressValue(0);
			SetProcessingState(true);
			AppendStatus(i18n.GetString("LRPS_FileSelectionWindowStatusQueued"), LrpsStatusMessageKind.Info);
			_startApply();

			//Keep window open after success, failure or explicit cancellation so users can review diagnostics
			e.Handled = true;
		}

		//========================================================
		//= Reference file actions
		//========================================================
		private void AddReferenceFile_Click(object sender, RoutedEventArgs e)
		{
			//Resolve the source paths on the UI thread, then hand the multi-selection to the add action
			IReadOnlyList<string> filePaths;
			try
			{
				filePaths = FileDialogHelper.GetOpenFilePaths("LRPS.ImportLrpsPath", FileDialogType.JsonFile, string.Empty, this, "LRPS_FileSelectionWindowOpenDialogTitle");
			}
			catch (Exception ex)
			{
				FileDialogHelper.ReportSelectionFailure("LRPS.ImportLrpsPath", ex, this);
				return;
			}

			// A null or empty selection is treated as a cancelled dialog.
			if (filePaths == null || filePaths.Count == 0)
			{
				Logger.Write("LRPS reference file selection was cancelled by user.");
				e.Handled = true;
				return;
			}

			if (_addReferenceFilePaths == null)
			{
				Logger.Write("LRPS reference file add was blocked because no add action is available.", LogLevel.Warning);
				e.Handled = true;
				return;
			}

			// Blank entries are removed; if only blank paths were chosen, nothing is queued and
			// the UI is not locked.
			var validFilePaths = filePaths.Where(filePath => !string.IsNullOrWhiteSpace(filePath)).ToList();
			if (validFilePaths.Count == 0)
			{
				Logger.Write("LRPS reference file add was blocked because no valid file path was selected.", LogLevel.Warning);
				e.Handled = true;
				return;
			}

			SetProgressValue(0);
			SetProcessingState(true);
			AppendStatus(i18n.GetString("LRPS_FileSelectionWindowStatusQueued"), LrpsStatusMessageKind.Info);
			_addReferenceFilePaths(validFilePaths);
			e.Handled = true;
		}

		private void ExportReferenceFile_Click(object sender, RoutedEventArgs e)
		{
			// Export and Delete do not check the busy flag; while busy the list ignores clicks
			// because SetProcessingState turns off its hit testing.
			var referenceFile = (sender as FrameworkElement)?.DataContext as LrpsReferenceFileViewModel;
			if (referenceFile == null)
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
			AppendStatus(i18n.GetString("LRPS_FileSelectionWindowStatusQueued"), LrpsStatusMessageKind.Info);
			_exportReferenceFile(referenceFile);
			e.Handled = true;
		}

		private void DeleteReferenceFile_Click(object sender, RoutedEventArgs e)
		{
			var referenceFile = (sender as FrameworkElement)?.DataContext as LrpsReferenceFileViewModel;
			if (referenceFile == null)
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
			AppendStatus(i18n.GetString("LRPS_FileSelectionWindowStatusQueued"), LrpsStatusMessageKind.Info);
			_removeReferenceFile(referenceFile);
			e.Handled = true;
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			Close();
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				// Enter runs Start only when the button is enabled, so it passes the same gates,
				// and the key is consumed either way.
				if (StartButton.IsEnabled)
					Start_Click(sender, e);
				e.Handled = true;
			}
			else if (e.Key == Key.Escape)
			{
				// Closing fires the Closed handler, which cancels a running apply.
				e.Handled = true;
				Close();
			}
		}

		private void UpdateStartButtonState()
		{
			//During processing the start button is locked
			StartButton.IsEnabled = !_isProcessing && ReferenceFiles.Any(referenceFile => referenceFile.IsActive);
		}

		private void SetWindowOwner()
		{
			//WPF window must be owned by Revit window to prevent z-order issues
			IntPtr mainWindowHandle = Globals.MainWindowHandle;
			// Without a host handle the window stays unowned.
			if (mainWindowHandle == IntPtr.Zero)
				return;

			// WindowInteropHelper sets a native owner because the host's main window is known only
			// by its handle, not as a WPF Window.
			var windowInteropHelper = new System.Windows.Interop.WindowInteropHelper(this);
			windowInteropHelper.Owner = mainWindowHandle;
		}
	}
}
