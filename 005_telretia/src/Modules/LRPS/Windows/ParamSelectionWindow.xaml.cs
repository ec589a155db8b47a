/*
 * Lets the user choose parameters and model categories for the LRPS export. Each list is shown
 * through a filtered collection view that matches the search box text. Checkboxes are never
 * toggled directly. Mouse clicks and the Space key set the clicked item's new state on every
 * selected row. Each item's IsChecked change updates the Start button, which needs at least one
 * checked parameter and one checked category. The "include empty" option is written to the setting
 * as soon as it changes. The caller reads DialogResult, SelectedCategories and
 * IncludeEmptyParameters after the window closes.
 */
using telretia.Core;
using telretia.Core.Settings;
using telretia.UI.UserControls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace telretia.Modules.LRPS.Windows;

public partial class ParamSelectionWindow : Window
{
    private readonly List<ParameterViewModel> _parameters;
    private readonly List<CategoryViewModel> _categories;
    private ICollectionView parameterView;
    private ICollectionView categoryView;

    internal bool IncludeEmptyParameters => IncludeEmptyParametersCheckBox.IsChecked == true;

    /// <summary>
    /// Returns a new list on each read, so callers get a snapshot.
    /// </summary>
    internal IReadOnlyList<CategoryViewModel> SelectedCategories => _categories.Where(category => category.IsChecked).ToList();

    /// <summary>
    /// Field order matches the Win32 RECT so GetWindowRect can fill it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    public ParamSelectionWindow(
        List<ParameterViewModel> parameters,
        List<CategoryViewModel> categories)
    {
        InitializeComponent();
        // Setting this to true raises Checked, which writes the same value back to the setting and
        // logs it.
        IncludeEmptyParametersCheckBox.IsChecked = Settings.LrpsExportEmptyParameters.Value;
        // A null list becomes an empty one, which keeps Start disabled.
        _parameters = parameters ?? new List<ParameterViewModel>();
        _categories = categories ?? new List<CategoryViewModel>();
        foreach (var parameter in _parameters)
            parameter.PropertyChanged += SelectableItem_PropertyChanged;
        foreach (var category in _categories)
            category.PropertyChanged += SelectableItem_PropertyChanged;

        // Each filter is attached before the view becomes the ItemsSource, so the lists are
        // filtered from their first display.
        parameterView = CollectionViewSource.GetDefaultView(_parameters);
        parameterView.Filter = FilterParameter;
        ParameterListBox.ItemsSource = parameterView;

        categoryView = CollectionViewSource.GetDefaultView(_categories);
        categoryView.Filter = FilterCategory;
        CategoryListBox.ItemsSource = categoryView;
        // Sets the button from whatever IsChecked values the caller passed in.
        UpdateStartGenerationButtonState();

        SelectFirstRow();

        PositionWindowRelativeToRevit();
    }

    private void SelectableItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ISelectableViewModel.IsChecked)) return;
        UpdateStartGenerationButtonState();
    }

    private void UpdateStartGenerationButtonState()
    {
        // LRPS export needs at least one selected parameter and category.
        StartGenerationButton.IsEnabled = HasSelectedParameter() && HasSelectedCategory();
    }

    private bool HasSelectedParameter()
        => _parameters.Any(parameter => parameter.IsChecked);

    private bool HasSelectedCategory()
        => _categories.Any(category => category.IsChecked);

    private bool FilterParameter(object item)
    {
        var parameter = item as ParameterViewModel;
        if (parameter == null) return false;
        var search = SearchTextBox?.Text;
        // An empty or whitespace-only search shows every item. Otherwise the match is a
        // case-insensitive substring of the name.
        if (string.IsNullOrWhiteSpace(search)) return true;
        return parameter.ParameterName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private bool FilterCategory(object item)
    {
        var category = item as CategoryViewModel;
        if (category == null) return false;
        var search = CategorySearchTextBox?.Text;
        if (string.IsNullOrWhiteSpace(search)) return true;
        return category.CategoryName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The views are null until the constructor assigns them. After a refresh, the first
        // matching row is selected. Focus stays in the search box so typing can continue.
        parameterView?.Refresh();
        SelectFirstVisibleItem(ParameterListBox, focusListBox: false);
        Logger.Write($"Parameter list filtered by search text: {SearchTextBox.Text}", LogLevel.Debug);
    }

    private void CategorySearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        categoryView?.Refresh();
        SelectFirstVisibleItem(CategoryListBox, focusListBox: false);
        Logger.Write($"Category list filtered by search text: {CategorySearchTextBox.Text}", LogLevel.Debug);
    }

    private void IncludeEmptyParametersCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        var value = IncludeEmptyParametersCheckBox.IsChecked == true;
        Settings.LrpsExportEmptyParameters.Value = value;
        Logger.Write($"LRPS export empty parameters setting changed: {value}", LogLevel.Debug);
    }

    /// <summary>
    /// Checks again here because the Enter key calls this method directly, not only through the
    /// button.
    /// </summary>
    private void StartGeneration_Click(object sender, RoutedEventArgs e)
    {
        if (!HasSelectedParameter())
        {
            Logger.Write("JSON export start was blocked because no parameter is selected.", LogLevel.Debug);
            e.Handled = true;
            return;
        }
        if (!HasSelectedCategory())
        {
            Logger.Write("JSON export start was blocked because no model category is selected.", LogLevel.Debug);
            e.Handled = true;
            return;
        }

        // Setting DialogResult closes a modal window. Close also covers a window that was not
        // shown modally.
        DialogResult = true;
        e.Handled = true;
        Close();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            // Enter is always consumed, even when export is not allowed, so it never reaches the
            // focused control.
            if (HasSelectedParameter() && HasSelectedCategory()) StartGeneration_Click(sender, e);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// Runs before the CheckBox's own click. Marking the event handled stops the CheckBox from
    /// toggling itself and from replacing its one-way binding with a local value. Clicks outside a
    /// checkbox fall through to normal list selection.
    /// </summary>
    private void SelectableListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!(sender is ListBox listBox)) return;
        if (!(FindParent<CheckBox>(e.OriginalSource as DependencyObject) is CheckBox checkBox)) return;
        var listBoxItem = FindParent<ListBoxItem>(checkBox);
        if (!(listBoxItem?.DataContext is ISelectableViewModel clickedItem)) return;

        // The new state comes from the clicked item and is applied to the whole selection.
        var newIsChecked = !clickedItem.IsChecked;

        ApplyCheckedStateToSelection(listBox, clickedItem, newIsChecked);

        // Keep logical keyboard/list focus after checkbox interaction.
        listBox.Focus();
        listBoxItem.Focus();

        Logger.Write($"Checked state applied from checkbox click: {GetItemLogName(clickedItem)} = {newIsChecked}", LogLevel.Debug);
        e.Handled = true;
    }

    private void SelectableListBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!(sender is ListBox listBox)) return;
        if (e.Key != Key.Space) return;

        // SelectedItem can be null for an empty list or no active selection.
        // If no item is selected we do nothing and leave the event unhandled.
        if (!(listBox.SelectedItem is ISelectableViewModel clickedItem)) return;

        var newIsChecked = !clickedItem.IsChecked;
        ApplyCheckedStateToSelection(listBox, clickedItem, newIsChecked);

        Logger.Write($"Selection checked state applied by keyboard: {GetItemLogName(clickedItem)} = {newIsChecked}", LogLevel.Debug);
        e.Handled = true;
    }

    /// <summary>
    /// Every selected item gets the same value; they are not each flipped. For example, with A
    /// checked and B unchecked both selected, clicking A gives isChecked = false and unchecks both.
    /// Clicking an item outside the selection first makes it the only selected item.
    /// </summary>
    private void ApplyCheckedStateToSelection(ListBox listBox, ISelectableViewModel clickedItem, bool isChecked)
    {
        if (!listBox.SelectedItems.Contains(clickedItem))
        {
            listBox.SelectedItems.Clear();
            listBox.SelectedItems.Add(clickedItem);
        }

        var selectedViewModels = listBox.SelectedItems
            .OfType<ISelectableViewModel>()
            .ToList();

        // This is a fallback for when the SelectedItems cast finds no view models.
        if (selectedViewModels.Count == 0) selectedViewModels.Add(clickedItem);
        foreach (var selectedViewModel in selectedViewModels)
            selectedViewModel.IsChecked = isChecked;
        UpdateStartGenerationButtonState();
    }

    private void SelectFirstRow()
    {
        // This waits for Loaded because focus and item containers are not available during
        // construction.
        Loaded += (s, e) =>
        {
            SelectFirstVisibleItem(ParameterListBox, focusListBox: true);
            SelectFirstVisibleItem(CategoryListBox, focusListBox: false);
        };
    }

    private static void SelectFirstVisibleItem(ListBox listBox, bool focusListBox)
    {
        // Items counts only the rows that pass the filter, so an empty search result leaves the
        // selection unchanged.
        if (listBox.Items.Count == 0) return;

        listBox.SelectedIndex = 0;
        if (focusListBox) listBox.Focus();

        // The container can be null if the row has not been generated yet. In that case only the
        // list box receives focus.
        if (listBox.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem firstItem && focusListBox)
            firstItem.Focus();
    }

    private static string GetItemLogName(ISelectableViewModel item)
    {
        if (item is ParameterViewModel parameter) return parameter.ParameterName;
        if (item is CategoryViewModel category) return category.CategoryName;
        return item.GetType().Name;
    }

    /// <summary>
    /// Checks the starting element itself, then walks up the visual tree. It returns null if the
    /// root is reached without a match.
    /// </summary>
    private static T FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        if (child == null) return null;
        if (child is T matching) return matching;
        var parent = VisualTreeHelper.GetParent(child);
        if (parent == null) return null;
        return parent as T ?? FindParent<T>(parent);
    }

    /// <summary>
    /// Returns the main window of the first process whose title contains "Autodesk Revit", or
    /// IntPtr.Zero if there is none.
    /// </summary>
    private IntPtr FindRevitWindow()
    {
        foreach (Process p in Process.GetProcesses())
        {
            if (p.MainWindowTitle.Contains("Autodesk Revit"))
            {
                return p.MainWindowHandle;
            }
        }
        return IntPtr.Zero;
    }

    private void PositionWindowRelativeToRevit()
    {
        IntPtr revitHandle = FindRevitWindow();
        if (revitHandle == IntPtr.Zero) return;

        RECT rect;
        if (GetWindowRect(revitHandle, out rect))
        {
            // For a window rectangle of 0–1920 by 0–1080, the centre is (960, 540). A 720×560
            // dialog then gets Left 600 and Top 260, which the Manual startup location in XAML
            // allows.
            int revitCenterX = (rect.Left + rect.Right) / 2;
            int revitCenterY = (rect.Top + rect.Bottom) / 2;

            // Width and Height are read when the window loads, so any size change made before then
            // is used.
            Loaded += (s, e) =>
            {
                var center = new Point(revitCenterX, revitCenterY);
                var source = PresentationSource.FromVisual(this);
                if (source?.CompositionTarget != null)
                    center = source.CompositionTarget.TransformFromDevice.Transform(center);
                Left = center.X - Width / 2;
                Top = center.Y - Height / 2;
            };
        }
    }
}
