/*
 * Handles the panel's WPF events and turns them into view-model changes or Revit requests. Spool
 * edits, picking and split-point changes are not done here. Instead the handler stores the command
 * and its elements on one of the IsoRevitEventHandler instances and raises the matching
 * ExternalEvent, so the work runs later in Revit's API context. Tree selection is driven by hand:
 * item clicks update the view model's selection, and every selection change is followed by a
 * highlight request and a refresh of toolbar enablement. The rest covers folder pickers,
 * digit-only inputs, nested mouse-wheel scrolling and switching the section grid between stacked
 * and side-by-side layouts.
 */
using Autodesk.Revit.DB;
using Microsoft.Win32;
using SOLRONIX.Configuration;
using SOLRONIX.Features.Isometrics.Models;
using SOLRONIX.Features.Isometrics.Revit;
using SOLRONIX.Features.Spools.Models;
using SOLRONIX.Features.Spools.ViewModels;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.WorkingViews;
using SOLRONIX.UI.Helpers;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Grid = System.Windows.Controls.Grid;
using MessageBox = System.Windows.MessageBox;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace SOLRONIX.Features.Isometrics.Views;

public partial class IsoPane
{
    private void Page_Loaded(object sender, RoutedEventArgs e) => UpdateResponsiveLayout(ActualWidth);

    private void Page_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateResponsiveLayout(e.NewSize.Width);

    private void Reload_Click(object sender, RoutedEventArgs e) => RequestReload();

    private void ClearHighlightButton_Click(object sender, RoutedEventArgs e) => ClearVisualization(force: true);

    /// <summary>
    /// Swaps a toolbar button's icon whenever its enabled state flips, looking the button up by
    /// name. Unknown buttons are left alone, and buttons whose two icon names match look the same
    /// in both states.
    /// </summary>
    private void SpoolToolbarButton_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not Button button)
            return;
        Dictionary<string, (string enabledIcon, string disabledIcon)> icons = new(StringComparer.Ordinal)
        {
            ["ReloadSpoolsButton"] = ("Refresh.png", "Refresh.png"),
            ["PickSpoolButton"] = ("Pick.png", "Pick.png"),
            ["AddSpoolToSelectionButton"] = ("AddToSelection.png", "AddToSelectionDisabled.png"),
            ["AddSplitPointButton"] = ("AddSplitPoint.png", "AddSplitPointDisabled.png"),
            ["RemoveSplitPointButton"] = ("RemoveSplitPoint.png", "RemoveSplitPointDisabled.png"),
            ["ClearHighlightButton"] = ("reset.png", "reset.png")
        };
        if (!icons.TryGetValue(button.Name, out (string enabledIcon, string disabledIcon) names))
            return;
        // Stretch.None draws the 16x16 image at its own size.
        button.Content = ImageHelper.LoadEmbeddedImage(button.IsEnabled ? names.enabledIcon : names.disabledIcon, 16, 16);
        if (button.Content is Image image)
            image.Stretch = Stretch.None;
    }

    /// <summary>
    /// The only guard is the button's enabled state, which UpdateSpoolEditorButtons derives from
    /// spool-data availability.
    /// </summary>
    private void PickSpool_Click(object sender, RoutedEventArgs e)
    {
        if (PickSpoolButton.IsEnabled)
        {
            _spoolActionHandler.SetCommand(IsoRevitEventHandler.Command.PickSpool);
            _spoolActionEvent.Raise();
        }
    }

    private void AddSpoolToSelection_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseSpoolData || ViewModel.IsExportRunning)
            return;
        // Nothing is sent when the selection holds no elements.
        List<Element> elements = ViewModel.GetSelectedElements();
        if (elements.Count == 0)
            return;
        _spoolActionHandler.SetCommandElements(elements);
        _spoolActionHandler.SetCommand(IsoRevitEventHandler.Command.AddSpoolToSelection);
        _spoolActionEvent.Raise();
    }

    /// <summary>
    /// Needs exactly one selected root spool with more than one element, which is the same rule
    /// that enables the button. All of the spool's non-null elements, and the spool itself, go to
    /// the handler.
    /// </summary>
    private void AddSplitPoint_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseSpoolData || ViewModel.IsExportRunning)
            return;
        SpoolElement? spool = ViewModel.GetSingleSelectedRootSpool();
        if (spool is null || spool.Elements.Size <= 1)
            return;
        _spoolActionHandler.SetCommandElements([.. spool.Elements.Cast<Element>().Where(element => element is not null)]);
        _spoolActionHandler.SetTargetSpool(spool);
        _spoolActionHandler.SetCommand(IsoRevitEventHandler.Command.PlaceSplitPoint);
        _spoolActionEvent.Raise();
    }

    private void RemoveSplitPoint_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseSpoolData || ViewModel.IsExportRunning)
            return;
        SpoolElement? spool = ViewModel.GetSingleSelectedRootSpool();
        if (spool is null || spool.SplitPoints.IsEmpty)
            return;
        // Only the spool's existing split points are offered for removal.
        _spoolActionHandler.SetCommandElements([.. spool.SplitPoints.Cast<Element>().Where(element => element is not null)]);
        _spoolActionHandler.SetTargetSpool(spool);
        _spoolActionHandler.SetCommand(IsoRevitEventHandler.Command.RemoveSplitPoint);
        _spoolActionEvent.Raise();
    }

    /// <summary>
    /// Null text counts as empty, and surrounding spaces are dropped, so "  ab " filters the same
    /// as "ab".
    /// </summary>
    private void SpoolSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _spoolSearchText = SpoolSearchBox?.Text?.Trim() ?? string.Empty;
        RefreshSpoolFilter();
    }

    /// <summary>
    /// Scrolls the outer sections viewer instead of the nested control, so the wheel moves the
    /// whole panel. Does nothing when the outer viewer can't scroll or the wheel delta is zero.
    /// </summary>
    private void NestedSection_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (SectionsScrollViewer is null || SectionsScrollViewer.ScrollableHeight <= 0 || e.Delta == 0)
            return;

        int lines = SystemParameters.WheelScrollLines;
        // One notch is 120 delta units. With 3 wheel lines, delta 120 gives 3*16*120/120 = 48
        // pixels up, and delta -120 gives 48 pixels down. A non-positive line setting scrolls one
        // viewport height per event instead.
        double offsetChange = lines > 0 ? lines * 16.0 * e.Delta / 120.0 : SectionsScrollViewer.ViewportHeight * Math.Sign(e.Delta);
        SectionsScrollViewer.ScrollToVerticalOffset(SectionsScrollViewer.VerticalOffset - offsetChange);
        // Marked handled so the nested control doesn't scroll as well.
        e.Handled = true;
    }

    /// <summary>
    /// The tree keeps the wheel while it can still scroll in that direction. At its top when
    /// scrolling up, at its bottom when scrolling down, or with no scroll viewer found, the outer
    /// panel scrolls instead.
    /// </summary>
    private void SpoolList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        ScrollViewer? viewer = Features.Isometrics.Controls.SpoolTreeSelection.FindScrollViewer(SpoolList);
        bool spoolListCanScroll = viewer is not null
            && (e.Delta > 0 ? viewer.VerticalOffset > 0 : viewer.VerticalOffset < viewer.ScrollableHeight);
        if (!spoolListCanScroll)
            NestedSection_PreviewMouseWheel(sender, e);
    }

    /// <summary>
    /// Saves spool values when an editable parameter box from the current parameter list loses
    /// focus, provided spool data is usable and no export runs.
    /// </summary>
    private void SpoolParameterValue_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (CanUseSpoolData && !ViewModel.IsExportRunning && sender is TextBox { DataContext: SpoolParameterViewItem { IsEditable: true } parameter }
            && ViewModel.SpoolParameters.Contains(parameter))
        {
            IsoRequestContext context = CaptureRequestContext();
            // Queued at Background priority so the focus change finishes first and the Text
            // binding, which by default writes back on LostFocus, has updated Value. The captured
            // context is checked again before saving.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (context.IsCurrent(this))
                    SaveSpoolParameters();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// For an editable box that isn't focused yet, the first click is taken over. The grid doesn't
    /// receive it; instead the box is focused and the caret is placed where the user clicked.
    /// </summary>
    private void ParameterTableTextBox_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox { IsReadOnly: false } textBox || textBox.IsKeyboardFocusWithin)
            return;

        e.Handled = true;
        textBox.Focus();
        int characterIndex = textBox.GetCharacterIndexFromPoint(e.GetPosition(textBox), true);
        // A negative index (no character found) puts the caret at the end of the text, or at 0
        // when the text is null.
        textBox.CaretIndex = characterIndex < 0 ? textBox.Text?.Length ?? 0 : characterIndex;
    }

    private void SpoolList_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Programmatic selection changes set _ignoreTreeSelectionChanged, so only user-driven
        // changes reach the view model.
        if (!CanUseSpoolData || _ignoreTreeSelectionChanged || e.NewValue is null)
            return;

        // The previous selection is captured before the change, so the highlight is only re-sent
        // when the selected set actually differs.
        var previousSelection = ViewModel.GetSelectedExportItems();
        if (e.NewValue is SubSpoolElement subSpool)
        {
            ViewModel.SelectSubSpool(subSpool);
            VisualizeSelectionIfChanged(previousSelection);
            UpdateSpoolEditorButtons();
            return;
        }
        if (e.NewValue is SpoolElement spool)
        {
            ViewModel.SelectSpool(spool, visibleSpools: GetVisibleSpools());
            VisualizeSelectionIfChanged(previousSelection);
            UpdateSpoolEditorButtons();
        }
    }

    /// <summary>
    /// Implements multi-selection for root spool rows. Ctrl adds to the selection, Shift selects a
    /// range over the currently visible spools, and a plain click replaces the selection. The
    /// native tree selection is cleared and the click is marked handled, so the TreeView doesn't
    /// select the item itself.
    /// </summary>
    private void TreeViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!CanUseSpoolData || sender is not TreeViewItem item)
            return;

        // Let toolbar and expander buttons handle their own commands without
        // changing the current spool selection or input focus.
        if (FindVisualParent<Button>(e.OriginalSource as DependencyObject) is not null
            || FindVisualParent<ToggleButton>(e.OriginalSource as DependencyObject) is not null)
            return;

        // The preview event passes through every ancestor TreeViewItem. Only the item whose own
        // row was clicked goes on, so a click on a sub-spool row isn't taken by its parent.
        object? sourceDataContext = GetDataContext(e.OriginalSource);
        if (!ReferenceEquals(sourceDataContext, item.DataContext))
            return;

        // Sub-spool clicks fall through to native selection and reach
        // SpoolList_SelectedItemChanged.
        if (item.DataContext is not SpoolElement spool)
            return;

        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        bool add = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        List<SpoolElement> visibleSpools = GetVisibleSpools();
        var previousSelection = ViewModel.GetSelectedExportItems();

        ClearNativeTreeSelection();
        ViewModel.SelectSpool(spool, add, shift, visibleSpools);

        VisualizeSelectionIfChanged(previousSelection);
        UpdateSpoolEditorButtons();

        // Because the click is handled, a double-click expands or collapses the item here.
        if (e.ClickCount == 2 && item.HasItems)
            item.IsExpanded = !item.IsExpanded;
        e.Handled = true;
    }

    private void Iso_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: var item })
            StartExport(item, generateIso: true);
    }

    private void Pcf_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: var item })
            StartExport(item, generateIso: false);
    }

    private void Viewer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: var item })
            StartExport(item, generateIso: false, openViewer: true);
    }

    /// <summary>
    /// Opens the item's output folder, or the configured iso output folder when the item has none.
    /// CreateDirectory does nothing for a folder that already exists. Any failure is shown as an
    /// error on that item and logged.
    /// </summary>
    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: var item })
            return;

        string folder = ViewModel.GetOutputFolder(item);
        if (string.IsNullOrWhiteSpace(folder))
            folder = SettingsManager.Iso.IsoOutputFolder;
        try
        {
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ViewModel.SetImmediateError([item], ex.Message);
            Logger.Write(ex);
        }
    }

    private void IsoProcessBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Clicks on the close button belong to that button, not to the bar.
        if (FindVisualParent<Button>(e.OriginalSource as DependencyObject) is not null
            || sender is not Border { DataContext: IsoProcessStatusItem process })
            return;

        OpenIsoProcessFolder(process);
        e.Handled = true;
    }

    private void CloseIsoProcess_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: IsoProcessStatusItem process })
        {
            ViewModel.RemoveIsoProcess(process);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Asks Revit to focus the issue's element through the selection handler.
    /// </summary>
    private void ValidationIssue_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border { DataContext: IsoValidationIssue issue })
            return;

        _selectionHandler.SetValidationElementId(issue.ElementId);
        _selectionHandler.SetCommand(IsoRevitEventHandler.Command.FocusValidationElement);
        _selectionEvent.Raise();
        e.Handled = true;
    }

    private void OpenIsoProcessFolder(IsoProcessStatusItem process)
    {
        try
        {
            Directory.CreateDirectory(process.OutputFolder);
            Process.Start(new ProcessStartInfo(process.OutputFolder) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // This error is not tied to any spool item.
            ViewModel.SetImmediateError([], ex.Message);
            Logger.Write(ex);
        }
    }

    /// <summary>
    /// Lets the user pick a Project.xml file and stores its folder as the project folder.
    /// Cancelling leaves the settings unchanged, and any exception is only logged.
    /// </summary>
    private void SelectProjectFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string initialDirectory = UI.Dialogs.FileDialogPathHistory.GetInitialDirectory(
                UI.Dialogs.FileDialogPurpose.Plant3DProject, SettingsManager.Iso.ProjectFolder);
            string? selectedPath = UI.Dialogs.FileDialogHelper.OpenFile(
                UI.Dialogs.FileDialogType.Plant3DProject, initialDirectory, _lastUiApplication?.MainWindowHandle ?? IntPtr.Zero);
            if (string.IsNullOrWhiteSpace(selectedPath))
                return;
            UI.Dialogs.FileDialogPathHistory.Remember(UI.Dialogs.FileDialogPurpose.Plant3DProject, selectedPath);

            // The file name must be Project.xml in any letter case. For example, project.XML
            // passes, but settings.xml is rejected with a warning.
            if (!string.Equals(Path.GetFileName(selectedPath), "Project.xml", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    Infrastructure.Localization.LocalizationService.GetString("Iso_SelectProjectXml"),
                    Infrastructure.Localization.LocalizationService.GetString("FileDialog_InvalidFile"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The folder is saved only if it exists.
            string? projectFolder = Path.GetDirectoryName(selectedPath);
            if (!string.IsNullOrWhiteSpace(projectFolder) && Directory.Exists(projectFolder))
                SettingsManager.Iso.ProjectFolder = projectFolder;
        }
        catch (Exception ex)
        {
            Logger.Write(ex);
        }
    }

    private void SelectSaveFolder_Click(object sender, RoutedEventArgs e)
    {
        string initialDirectory = UI.Dialogs.FileDialogPathHistory.GetInitialDirectory(
            UI.Dialogs.FileDialogPurpose.IsoOutputFolder, SettingsManager.Iso.IsoOutputFolder);
        string? selectedPath = UI.Dialogs.FileDialogHelper.SelectFolder(
            Infrastructure.Localization.LocalizationService.GetString("FileDialog_OutputFolder"),
            initialDirectory,
            _lastUiApplication?.MainWindowHandle ?? IntPtr.Zero);
        // Cancelling the dialog leaves the output folder unchanged.
        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            UI.Dialogs.FileDialogPathHistory.Remember(UI.Dialogs.FileDialogPurpose.IsoOutputFolder, selectedPath);
            ViewModel.Settings.IsoOutputFolder = selectedPath;
            // The read-only box's binding target is refreshed at DataBind priority so it shows the
            // newly set folder.
            Dispatcher.BeginInvoke(new Action(() =>
                IsoOutputFolderTextBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget()),
                System.Windows.Threading.DispatcherPriority.DataBind);
        }
    }

    /// <summary>
    /// Rejects any typed text that is not made up only of digits.
    /// </summary>
    private void IntegerOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !IntegerRegex.IsMatch(e.Text);
    }

    /// <summary>
    /// Cancels a paste that carries no text or contains any non-digit. For example, "12" pastes but
    /// "1 2" does not.
    /// </summary>
    private void IntegerOnly_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(typeof(string)) || !IntegerRegex.IsMatch((string)e.DataObject.GetData(typeof(string))!))
            e.CancelCommand();
    }

    /// <summary>
    /// Moves the three main sections between two layouts. Stacked puts them in rows 0, 2 and 4 of
    /// column 0; side by side puts them in columns 0, 2 and 4 of row 0, with splitters in columns 1
    /// and 3. A width of 1000 or more is side by side, while 999 stacks. Because
    /// _isHorizontalLayout starts null, the first call always lays out.
    /// </summary>
    private void UpdateResponsiveLayout(double width)
    {
        bool horizontalLayout = width >= HorizontalLayoutThreshold;
        if (_isHorizontalLayout == horizontalLayout)
            return;
        // Leaving side-by-side mode first saves the three column widths, which the user may have
        // dragged, so they return on the next switch.
        if (_isHorizontalLayout == true)
            for (int index = 0; index < 3; index++)
                _horizontalSectionSizes[index] = ResponsiveGrid.ColumnDefinitions[index * 2].Width;
        _isHorizontalLayout = horizontalLayout;
        // Only the first five rows and columns are reset, since those are the ones the sections
        // and splitters use.
        for (int index = 0; index < 5; index++)
        {
            ResponsiveGrid.RowDefinitions[index].MinHeight = 0;
            ResponsiveGrid.RowDefinitions[index].MaxHeight = double.PositiveInfinity;
            ResponsiveGrid.RowDefinitions[index].Height = new GridLength(0);
            ResponsiveGrid.ColumnDefinitions[index].MinWidth = 0;
            ResponsiveGrid.ColumnDefinitions[index].Width = new GridLength(0);
        }
        // Side-by-side mode uses an auto-height row 0, while stacked mode gives column 0 all the
        // width.
        if (horizontalLayout)
            ResponsiveGrid.RowDefinitions[0].Height = GridLength.Auto;
        else
            ResponsiveGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);

        var sections = new FrameworkElement[] { SettingsSection, TitleBlockSection, SpoolsSection };
        for (int index = 0; index < sections.Length; index++)
        {
            if (horizontalLayout)
            {
                ResponsiveGrid.ColumnDefinitions[index * 2].MinWidth = 120;
                ResponsiveGrid.ColumnDefinitions[index * 2].Width = _horizontalSectionSizes[index];
            }
            else
                ResponsiveGrid.RowDefinitions[index * 2].Height = GridLength.Auto;
            Grid.SetRow(sections[index], horizontalLayout ? 0 : index * 2);
            Grid.SetColumn(sections[index], horizontalLayout ? index * 2 : 0);
        }

        // Splitters sit in 4-pixel columns that are shown only side by side and collapsed to zero
        // width when stacked.
        var splitters = new[] { FirstSectionSplitter, SecondSectionSplitter };
        for (int index = 0; index < splitters.Length; index++)
        {
            int position = index * 2 + 1;
            ResponsiveGrid.ColumnDefinitions[position].Width = horizontalLayout ? new GridLength(4) : new GridLength(0);
            GridSplitter splitter = splitters[index];
            splitter.Visibility = horizontalLayout ? Visibility.Visible : Visibility.Collapsed;
            Grid.SetRow(splitter, 0);
            Grid.SetColumn(splitter, position);
            Grid.SetColumnSpan(splitter, 1);
            splitter.ResizeDirection = GridResizeDirection.Columns;
            splitter.Cursor = Cursors.SizeWE;
            splitter.Height = double.NaN;
            splitter.VerticalAlignment = VerticalAlignment.Stretch;
            splitter.Background = Brushes.Transparent;
        }
    }
}
