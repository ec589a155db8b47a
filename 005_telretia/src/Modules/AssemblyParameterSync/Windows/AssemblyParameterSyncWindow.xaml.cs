/*
 * Presents the shared parameters as checkable rows that a search box filters, and persists the
 * checked keys together with the on/off flag through AssemblyParameterSyncStorage. Any checkbox
 * change marks the selection unsaved. Start/Stop and Sync All both save before acting, and only a
 * successful save changes the window's state. Closing saves whatever is still unsaved and detaches
 * the PropertyChanged handlers that the constructor attached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using telretia.Core;

namespace telretia.Modules.AssemblyParameterSync.Windows
{
    public partial class AssemblyParameterSyncWindow : Window, System.Windows.Markup.IComponentConnector
    {
        private readonly Document _document;
        /// <summary>
        /// The window's own list of rows, which the view, the handlers and the saved key set all
        /// read.
        /// </summary>
        private readonly List<AssemblyParameterViewModel> _parameters;
        private readonly ICollectionView _parameterView;
        /// <summary>
        /// Starts false and is reset by every IsChecked change, so closing saves at least once
        /// unless a button already saved successfully.
        /// </summary>
        private bool _selectionSaved;
        /// <summary>
        /// Mirrors the stored flag and changes only after SaveUserSettings succeeds.
        /// </summary>
        private bool _synchronizationEnabled;

        internal AssemblyParameterSyncWindow(Document document, IReadOnlyList<AssemblyParameterViewModel> parameters)
        {
            // Must run first, because UpdateControls and the list setup below use the named
            // controls.
            InitializeComponent();
            _document = document ?? throw new ArgumentNullException(nameof(document));
            // A null list gives an empty dialog, and ToList keeps the caller's list separate from
            // the one the view shows.
            _parameters = parameters?.ToList() ?? new List<AssemblyParameterViewModel>();
            _synchronizationEnabled = AssemblyParameterSyncStorage.LoadEnabled(_document);

            foreach (AssemblyParameterViewModel parameter in _parameters)
            {
                parameter.PropertyChanged += Parameter_PropertyChanged;
            }

            // The default view consults FilterParameter each time it is refreshed.
            _parameterView = CollectionViewSource.GetDefaultView(_parameters);
            _parameterView.Filter = FilterParameter;
            ParameterListBox.ItemsSource = _parameterView;

            UpdateControls();
            SelectFirstRow();
        }

        private void Parameter_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(AssemblyParameterViewModel.IsChecked))
            {
                return;
            }

            _selectionSaved = false;
            UpdateControls();
        }

        /// <summary>
        /// Items that are not view models are hidden, and an empty or whitespace search shows every
        /// row. Otherwise a row matches when its name or kind contains the text, ignoring case, and
        /// a null field counts as no match. For example, "len" matches a row named "Length".
        /// </summary>
        private bool FilterParameter(object item)
        {
            var parameter = item as AssemblyParameterViewModel;
            if (parameter == null)
            {
                return false;
            }

            string search = SearchTextBox?.Text;
            if (string.IsNullOrWhiteSpace(search))
            {
                return true;
            }

            return (parameter.ParameterName?.IndexOf(search, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
                || (parameter.ParameterKind?.IndexOf(search, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
        }

        /// <summary>
        /// Refreshes the view, then selects the first visible row without taking focus from the
        /// search box.
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            _parameterView?.Refresh();
            SelectFirstVisibleItem(ParameterListBox, false);
            Logger.Write("Assembly parameter list filtered by search text: " + SearchTextBox.Text, LogLevel.Debug);
        }

        /// <summary>
        /// Enabling requires at least one checked row. The flag flips only if the save succeeds, so
        /// a failed save leaves both the stored state and the window unchanged.
        /// </summary>
        private void StartStopButton_Click(object sender, RoutedEventArgs e)
        {
            bool enable = !_synchronizationEnabled;
            if (enable && !HasSelectedParameter())
            {
                e.Handled = true;
                return;
            }

            if (!SaveUserSettings(enable))
            {
                e.Handled = true;
                return;
            }

            if (!enable)
            {
                // Runs only after a successful save, so the service is cleared only once "off" is
                // really stored.
                AssemblyParameterSyncService.Clear(_document);
            }

            Logger.Write($"Assembly parameter synchronization enabled for the current Revit user: {enable}", LogLevel.Info);
            UpdateControls();
            e.Handled = true;
        }

        private void SyncAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSelectedParameter())
            {
                e.Handled = true;
                return;
            }

            // Saves the current selection with the unchanged flag, so SynchronizeAll works from
            // the latest checked keys.
            if (!SaveUserSettings(_synchronizationEnabled))
            {
                e.Handled = true;
                return;
            }

            AssemblyParameterSyncResult result = AssemblyParameterSyncService.SynchronizeAll(_document);
            // A total failure wins, and any failed value gives the partial message. For example, 3
            // assemblies, 12 members, 40 values updated and 0 failed gives the finished message.
            StateTextBlock.Text = result.Failed
                ? "AssemblyParameterSync_SyncFailed".Translate()
                : result.FailedValueCount > 0
                    ? "AssemblyParameterSync_SyncPartial".Translate(result.AssemblyCount, result.MemberCount, result.UpdatedValueCount, result.FailedValueCount)
                    : "AssemblyParameterSync_SyncFinished".Translate(result.AssemblyCount, result.MemberCount, result.UpdatedValueCount);

            // The skipped note is added only after a run that did not fail; for example, 1 locked
            // assembly and 0 type changes appends it.
            if (!result.Failed && result.LockedAssemblyCount + result.TypeChangeAssemblyCount > 0)
            {
                StateTextBlock.Text += " " + "AssemblyParameterSync_SyncSkipped".Translate(result.LockedAssemblyCount, result.TypeChangeAssemblyCount);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Stores the flag together with the keys of the checked rows. A false return or an
        /// exception shows the save-failed text and returns false without touching the fields.
        /// </summary>
        private bool SaveUserSettings(bool synchronizationEnabled)
        {
            try
            {
                // This query is deferred, so the keys are read when the storage call enumerates
                // them.
                IEnumerable<string> selectedKeys = _parameters
                    .Where(parameter => parameter.IsChecked)
                    .Select(parameter => parameter.ParameterKey);

                if (!AssemblyParameterSyncStorage.SaveUserSettings(_document, synchronizationEnabled, selectedKeys))
                {
                    StateTextBlock.Text = "AssemblyParameterSync_SaveFailed".Translate();
                    return false;
                }

                _synchronizationEnabled = synchronizationEnabled;
                _selectionSaved = true;
                Logger.Write("Assembly parameter synchronization user settings saved.", LogLevel.Debug);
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
        /// This overwrites StateTextBlock, so a sync result stays visible only until the next
        /// checkbox change. Stop stays enabled while sync is active even with nothing checked, but
        /// Start and Sync All need a checked row.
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
            StartStopButton.IsEnabled = _synchronizationEnabled || hasSelectedParameter;
            SyncAllButton.IsEnabled = hasSelectedParameter;
        }

        /// <summary>
        /// A failed save shows an error but does not cancel the close.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!_selectionSaved && !SaveUserSettings(_synchronizationEnabled))
            {
                new telretiaDialog("AssemblyParameterSync_WindowTitle".Translate(), "AssemblyParameterSync.CloseSaveFailed", Autodesk.Revit.UI.TaskDialogIcon.TaskDialogIconError)
                {
                    Owner = this,
                    MainContent = "AssemblyParameterSync_SaveFailed".Translate(),
                    CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Ok
                }.ShowDialog();
            }

            // Detaching the handlers stops the view models from holding references to this closed
            // window.
            foreach (AssemblyParameterViewModel parameter in _parameters)
            {
                parameter.PropertyChanged -= Parameter_PropertyChanged;
            }
        }

        /// <summary>
        /// Marking Escape handled keeps it from reaching other handlers after Close.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            e.Handled = true;
            Close();
        }

        /// <summary>
        /// Clicks inside a row's CheckBox are handled here, so the toggle is applied once to the
        /// whole selection. Marking the event handled in the preview stage stops the CheckBox from
        /// toggling itself a second time. Clicks elsewhere in a row fall through to normal list
        /// selection.
        /// </summary>
        private void SelectableListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var listBox = sender as System.Windows.Controls.ListBox;
            if (listBox == null)
            {
                return;
            }

            System.Windows.Controls.CheckBox checkBox = FindParent<System.Windows.Controls.CheckBox>(e.OriginalSource as DependencyObject);
            if (checkBox == null)
            {
                return;
            }

            System.Windows.Controls.ListBoxItem item = FindParent<System.Windows.Controls.ListBoxItem>(checkBox);
            var clickedItem = item?.DataContext as AssemblyParameterViewModel;
            if (clickedItem == null)
            {
                return;
            }

            bool isChecked = !clickedItem.IsChecked;
            ApplyCheckedStateToSelection(listBox, clickedItem, isChecked);

            // The CheckBox is not focusable, so the row gets focus explicitly and Space keeps
            // working afterwards.
            listBox.Focus();
            item.Focus();
            Logger.Write($"Checked state applied from checkbox click: {clickedItem.ParameterName} = {isChecked}", LogLevel.Debug);
            e.Handled = true;
        }

        /// <summary>
        /// Space inverts the selected row's state and applies the result to every selected row.
        /// </summary>
        private void SelectableListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var listBox = sender as System.Windows.Controls.ListBox;
            if (listBox == null || e.Key != Key.Space)
            {
                return;
            }

            var clickedItem = listBox.SelectedItem as AssemblyParameterViewModel;
            if (clickedItem == null)
            {
                return;
            }

            bool isChecked = !clickedItem.IsChecked;
            ApplyCheckedStateToSelection(listBox, clickedItem, isChecked);
            Logger.Write($"Selection checked state applied by keyboard: {clickedItem.ParameterName} = {isChecked}", LogLevel.Debug);
            e.Handled = true;
        }

        /// <summary>
        /// Clicking a row outside the selection first reduces the selection to that row. Every
        /// selected row then gets the clicked row's inverted state. For example, with three mixed
        /// rows selected, clicking an unchecked one checks all three.
        /// </summary>
        private void ApplyCheckedStateToSelection(System.Windows.Controls.ListBox listBox, AssemblyParameterViewModel clickedItem, bool isChecked)
        {
            if (!listBox.SelectedItems.Contains(clickedItem))
            {
                listBox.SelectedItems.Clear();
                listBox.SelectedItems.Add(clickedItem);
            }

            var selectedItems = listBox.SelectedItems
                .OfType<AssemblyParameterViewModel>()
                .ToList();

            // Falls back to the clicked row when the selection is still empty after the add.
            if (selectedItems.Count == 0)
            {
                selectedItems.Add(clickedItem);
            }

            foreach (AssemblyParameterViewModel parameter in selectedItems)
            {
                parameter.IsChecked = isChecked;
            }

            // Each IsChecked change has already called UpdateControls through PropertyChanged;
            // this call refreshes the controls once more after the whole batch.
            UpdateControls();
        }

        /// <summary>
        /// Deferred to Loaded because the list has no generated row containers while the
        /// constructor runs.
        /// </summary>
        private void SelectFirstRow()
        {
            Loaded += (sender, e) => SelectFirstVisibleItem(ParameterListBox, true);
        }

        /// <summary>
        /// Index 0 is the first row of the filtered view, and an empty view is left alone. The row
        /// container can be null if it is not generated yet, in which case only the selection is
        /// set.
        /// </summary>
        private static void SelectFirstVisibleItem(System.Windows.Controls.ListBox listBox, bool focusListBox)
        {
            if (listBox.Items.Count == 0)
            {
                return;
            }

            listBox.SelectedIndex = 0;

            if (focusListBox)
            {
                listBox.Focus();
            }

            if (listBox.ItemContainerGenerator.ContainerFromIndex(0) is System.Windows.Controls.ListBoxItem item && focusListBox)
            {
                item.Focus();
            }
        }

        /// <summary>
        /// Tests the starting element itself, then climbs the visual tree and returns null once it
        /// passes the root.
        /// </summary>
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            if (child == null)
            {
                return null;
            }

            if (child is T match)
            {
                return match;
            }

            DependencyObject parent = VisualTreeHelper.GetParent(child);
            return parent == null ? null : FindParent<T>(parent);
        }
    }
}
