/*
 * Drives a dialog where the user ticks assembly parameters, filters them by search text, toggles
 * automatic syncing and runs a one-off sync of the whole document. The constructor copies the
 * given items into a list, subscribes to each item's change notification and wraps the list in a
 * filtered collection view that feeds the list box. Every tick change marks the selection as
 * unsaved and rebuilds the state text and button states. The Start/Stop and Sync all buttons, and
 * a close with unsaved ticks, first write the ticked keys and the enabled flag through
 * AssemblyParameterSyncStorage. Checkbox clicks and the Space key are intercepted so one toggle
 * applies to every selected row.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Markup;
using System.Linq;

namespace telretia.Modules.AssemblyParameterSync.Windows
{
    public partial class AssemblyParameterSyncWindow : Window
    {
        #region Fields
        private readonly Document _document;
        /// <summary>
        /// Working list of the parameters. The view, the filter, the saved keys and the close-time
        /// unsubscription all read from it.
        /// </summary>
        private readonly List<AssemblyParameterViewModel> _parameters;
        private readonly System.ComponentModel.ICollectionView _parameterView;
        /// <summary>
        /// False whenever a tick has changed since the last successful save. It starts false, so
        /// closing the window always tries one save, even when nothing was edited.
        /// </summary>
        private bool _selectionSaved;
        /// <summary>
        /// Mirrors the stored enabled flag and is assigned only after a save succeeds.
        /// </summary>
        private bool _synchronizationEnabled;
        #endregion

        #region Constructor and UI Events
        internal AssemblyParameterSyncWindow(
            Document document,
            IReadOnlyList<AssemblyParameterViewModel> parameters)
        {
            // Must run first, because the list box, buttons and state text used below are created
            // here.
            InitializeComponent();

            _document = document ?? throw new ArgumentNullException(nameof(document));
            // A null argument gives an empty list. ToList builds a separate list for the window.
            _parameters = parameters?.ToList() ?? new List<AssemblyParameterViewModel>();
            _synchronizationEnabled = AssemblyParameterSyncStorage.LoadEnabled(_document);

            foreach (AssemblyParameterViewModel parameter in _parameters)
            {
                parameter.PropertyChanged += Parameter_PropertyChanged;
            }

            // Setting Filter makes the list box show only items that pass FilterParameter, and
            // Refresh re-evaluates every item.
            _parameterView = System.Windows.Data.CollectionViewSource.GetDefaultView(_parameters);
            _parameterView.Filter = FilterParameter;
            ParameterListBox.ItemsSource = _parameterView;
            UpdateControls();
            // Only registers a Loaded handler, because rows and focus are not ready inside the
            // constructor.
            SelectFirstRow();
        }

        private void Parameter_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only tick changes matter. Other property notifications do not mark the selection
            // unsaved.
            if (e.PropertyName != nameof(AssemblyParameterViewModel.IsChecked))
            {
                return;
            }

            _selectionSaved = false;
            UpdateControls();
        }

        /// <summary>
        /// An item passes when the search text is blank, or when its name or kind contains the
        /// text, ignoring case. For example, "len" keeps "Length". A null name or kind makes its
        /// comparison false, so that field never matches.
        /// </summary>
        private bool FilterParameter(object item)
        {
            if (item is not AssemblyParameterViewModel parameter)
            {
                return false;
            }

            string? filter = SearchTextBox?.Text;
            if (string.IsNullOrWhiteSpace(filter))
            {
                return true;
            }

            return parameter.ParameterName?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                || parameter.ParameterKind?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Re-runs the filter, then selects the first remaining row without taking focus away
            // from the search box.
            _parameterView?.Refresh();
            SelectFirstVisibleItem(ParameterListBox, focusListBox: false);
            Logger.Write(
                $"Assembly parameter list filtered by search text: {SearchTextBox.Text}",
                LogLevel.Debug);
        }

        private void StartStopButton_Click(object sender, RoutedEventArgs e)
        {
            // The requested state is the opposite of the current one. Starting is refused while no
            // row is ticked, but stopping is always allowed.
            bool synchronizationEnabled = !_synchronizationEnabled;
            if (synchronizationEnabled && !HasSelectedParameter())
            {
                e.Handled = true;
                return;
            }

            // A failed save returns before UpdateControls, so the save-failed message stays
            // visible and the state is unchanged.
            if (!SaveUserSettings(synchronizationEnabled))
            {
                e.Handled = true;
                return;
            }

            if (!synchronizationEnabled)
            {
                // The service is cleared only on stop and only after the stop was saved.
                AssemblyParameterSyncService.Clear(_document);
            }

            Logger.Write(
                $"Assembly parameter synchronization enabled for the current Revit user: {synchronizationEnabled}",
                LogLevel.Info);
            UpdateControls();
            e.Handled = true;
        }

        private void SyncAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Also guarded here, although the button is disabled without ticks.
            if (!HasSelectedParameter())
            {
                e.Handled = true;
                return;
            }

            // Saves the current ticks with the unchanged enabled flag, and a failed save cancels
            // the sync run.
            if (!SaveUserSettings(_synchronizationEnabled))
            {
                e.Handled = true;
                return;
            }

            AssemblyParameterSyncResult result = AssemblyParameterSyncService.SynchronizeAll(_document);
            // Failed shows only the failure text. Otherwise any failed values select the partial
            // text with four counts, or else the finished text with three counts. For example, 3
            // assemblies, 12 members, 40 updated and 0 failed give the finished message.
            StateTextBlock.Text = result.Failed
                ? "AssemblyParameterSync_SyncFailed".Translate()
                : result.FailedValueCount > 0
                    ? "AssemblyParameterSync_SyncPartial".Translate(
                        result.AssemblyCount,
                        result.MemberCount,
                        result.UpdatedValueCount,
                        result.FailedValueCount)
                    : "AssemblyParameterSync_SyncFinished".Translate(
                        result.AssemblyCount,
                        result.MemberCount,
                        result.UpdatedValueCount);
            // Appends the skipped note when at least one assembly was locked or needed a type
            // change. For example, 1 locked plus 0 type changes gives 1, so the note is added.
            // UpdateControls is not called, so this text stays until the next tick change rebuilds
            // it.
            if (!result.Failed && result.LockedAssemblyCount + result.TypeChangeAssemblyCount > 0)
            {
                StateTextBlock.Text += " "
                    + "AssemblyParameterSync_SyncSkipped".Translate(
                        result.LockedAssemblyCount,
                        result.TypeChangeAssemblyCount);
            }
            e.Handled = true;
        }

        private bool SaveUserSettings(bool synchronizationEnabled)
        {
            try
            {
                // Reads the full list, not the filtered view, so ticked rows hidden by the search
                // are saved too. The query is lazy and runs inside the storage call, so errors it
                // raises are caught below.
                IEnumerable<string> selectedKeys = _parameters
                    .Where(parameter => parameter.IsChecked)
                    .Select(parameter => parameter.ParameterKey);
                if (!AssemblyParameterSyncStorage.SaveUserSettings(
                    _document,
                    synchronizationEnabled,
                    selectedKeys))
                {
                    StateTextBlock.Text = "AssemblyParameterSync_SaveFailed".Translate();
                    return false;
                }

                // Both fields change only after storage reports success.
                _synchronizationEnabled = synchronizationEnabled;
                _selectionSaved = true;
                Logger.Write(
                    "Assembly parameter synchronization user settings saved.",
                    LogLevel.Debug);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
                StateTextBlock.Text = "AssemblyParameterSync_SaveFailed".Translate();
                return false;
            }
        }

        private bool HasSelectedParameter()
        {
            return _parameters.Any(parameter => parameter.IsChecked);
        }

        /// <summary>
        /// Rebuilds the state text, which overwrites any earlier sync result or error message.
        /// </summary>
        private void UpdateControls()
        {
            bool hasSelectedParameter = HasSelectedParameter();
            StateTextBlock.Text = _synchronizationEnabled
                ? "AssemblyParameterSync_StateActive".Translate()
                : "AssemblyParameterSync_StateInactive".Translate();
            StartStopButton.Content = _synchronizationEnabled
                ? "AssemblyParameterSync_StopButton".Translate()
                : "AssemblyParameterSync_StartButton".Translate();
            // While running, Stop stays enabled even with nothing ticked, so syncing can always be
            // turned off.
            StartStopButton.IsEnabled = _synchronizationEnabled || hasSelectedParameter;
            SyncAllButton.IsEnabled = hasSelectedParameter;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Saves only if ticks changed since the last successful save. On failure an error
            // dialog is shown, but the close is not cancelled.
            if (!_selectionSaved && !SaveUserSettings(_synchronizationEnabled))
            {
                var windowDialog = new telretiaDialog(
                    "AssemblyParameterSync_WindowTitle".Translate(),
                    "AssemblyParameterSync.CloseSaveFailed",
                    TaskDialogIcon.TaskDialogIconError)
                {
                    Owner = this,
                    MainContent = "AssemblyParameterSync_SaveFailed".Translate(),
                    CommonButtons = TaskDialogCommonButtons.Ok
                };
                windowDialog.ShowDialog();
            }

            // Detaching the handlers stops the items from holding a reference to this window after
            // it closes.
            foreach (AssemblyParameterViewModel parameter in _parameters)
            {
                parameter.PropertyChanged -= Parameter_PropertyChanged;
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape anywhere in the window closes it, which goes through Window_Closing and its
            // save.
            if (e.Key != Key.Escape)
            {
                return;
            }

            e.Handled = true;
            Close();
        }

        private void SelectableListBox_PreviewMouseLeftButtonDown(
            object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not System.Windows.Controls.ListBox listBox)
            {
                return;
            }

            // Walks up from the clicked element. Clicks outside a checkbox fall through to normal
            // row selection.
            var checkBox = FindParent<System.Windows.Controls.CheckBox>(e.OriginalSource as DependencyObject);
            if (checkBox == null)
            {
                return;
            }

            var listBoxItem = FindParent<System.Windows.Controls.ListBoxItem>(checkBox);
            if (listBoxItem?.DataContext is not AssemblyParameterViewModel clickedItem)
            {
                return;
            }

            // The new state is the inverse of the clicked row's state.
            bool isChecked = !clickedItem.IsChecked;
            ApplyCheckedStateToSelection(listBox, clickedItem, isChecked);
            listBox.Focus();
            listBoxItem.Focus();
            Logger.Write(
                $"Checked state applied from checkbox click: {clickedItem.ParameterName} = {isChecked}",
                LogLevel.Debug);
            // Handling the preview event keeps the checkbox from toggling itself a second time.
            e.Handled = true;
        }

        private void SelectableListBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (sender is not System.Windows.Controls.ListBox listBox || e.Key != Key.Space)
            {
                return;
            }

            // With several rows selected, SelectedItem is the first one selected, and its inverse
            // state is applied to all of them.
            if (listBox.SelectedItem is not AssemblyParameterViewModel selectedItem)
            {
                return;
            }

            bool isChecked = !selectedItem.IsChecked;
            ApplyCheckedStateToSelection(listBox, selectedItem, isChecked);
            Logger.Write(
                $"Selection checked state applied by keyboard: {selectedItem.ParameterName} = {isChecked}",
                LogLevel.Debug);
            e.Handled = true;
        }

        private void ApplyCheckedStateToSelection(
            System.Windows.Controls.ListBox listBox,
            AssemblyParameterViewModel clickedItem,
            bool isChecked)
        {
            // Clicking an unselected row collapses the selection to that row. For example, with A
            // and B selected, a click on C's box changes only C. A click on B's box while B is
            // ticked unticks both A and B.
            if (!listBox.SelectedItems.Contains(clickedItem))
            {
                listBox.SelectedItems.Clear();
                listBox.SelectedItems.Add(clickedItem);
            }

            var selectedItems = listBox.SelectedItems
                .OfType<AssemblyParameterViewModel>()
                .ToList();

            // Fallback so the clicked row is still changed if the selection holds no parameter
            // items.
            if (selectedItems.Count == 0)
            {
                selectedItems.Add(clickedItem);
            }

            foreach (AssemblyParameterViewModel item in selectedItems)
            {
                item.IsChecked = isChecked;
            }

            UpdateControls();
        }

        private void SelectFirstRow()
        {
            // Runs once the window is loaded, when the rows exist and focus can be set.
            Loaded += (sender, e) =>
            {
                SelectFirstVisibleItem(ParameterListBox, focusListBox: true);
            };
        }

        private static void SelectFirstVisibleItem(
            System.Windows.Controls.ListBox listBox,
            bool focusListBox)
        {
            // Items follows the filtered view, so a search with no matches leaves nothing
            // selected.
            if (listBox.Items.Count == 0)
            {
                return;
            }

            listBox.SelectedIndex = 0;

            if (focusListBox)
            {
                listBox.Focus();
            }

            // The row's container can be null if it has not been generated yet. In that case only
            // the list box itself gets focus.
            if (listBox.ItemContainerGenerator.ContainerFromIndex(0) is System.Windows.Controls.ListBoxItem firstContainer
                && focusListBox)
            {
                firstContainer.Focus();
            }
        }

        /// <summary>
        /// Returns the element itself if it already matches. Otherwise it recurses through visual
        /// parents and returns null at the top of the tree.
        /// </summary>
        private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
        {
            if (child == null)
            {
                return null;
            }

            if (child is T t)
            {
                return t;
            }

            DependencyObject? parent = VisualTreeHelper.GetParent(child);
            if (parent != null)
            {
                return FindParent<T>(parent);
            }

            return null;
        }
        #endregion
    }
}
