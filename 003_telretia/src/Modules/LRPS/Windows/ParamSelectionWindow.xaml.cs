/*
 * Shows two checkable lists, parameters and model categories, each filtered by its own search box
 * through the lists' default collection views. Every item's IsChecked change re-evaluates the
 * Start button, which is enabled only while at least one parameter and one category are checked. A
 * checkbox click or Space toggles the clicked row and applies the same state to every selected
 * row. Enter confirms and Escape cancels through DialogResult, after which the caller reads
 * SelectedCategories and IncludeEmptyParameters; the empty-parameters choice is also saved to
 * settings as it changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using telretia.Core;
using telretia.Core.Settings;

namespace telretia.Modules.LRPS.Windows
{
  public partial class ParamSelectionWindow : Window
  {
    private readonly List<ParameterViewModel> _parameters;
    private readonly List<CategoryViewModel> _categories;
    private ICollectionView? parameterView;
    private ICollectionView? categoryView;
    /// <summary>
    /// An indeterminate checkbox counts as unchecked.
    /// </summary>
    internal bool IncludeEmptyParameters => IncludeEmptyParametersCheckBox.IsChecked ?? false;

    /// <summary>
    /// Builds a new list on every read, in original order, ignoring the category search filter.
    /// </summary>
    internal IReadOnlyList<CategoryViewModel> SelectedCategories => _categories
      .Where(category => category.IsChecked)
      .ToList();

    public ParamSelectionWindow(List<ParameterViewModel> parameters, List<CategoryViewModel> categories)
    {
      InitializeComponent();
      // Setting the box to true here raises the Checked handler, which writes the same value back
      // to the setting.
      IncludeEmptyParametersCheckBox.IsChecked = Settings.LrpsExportEmptyParameters.Value;

      // Null lists become empty, which leaves the Start button disabled.
      _parameters = parameters ?? [];
      _categories = categories ?? [];

      foreach (var parameter in _parameters)
        parameter.PropertyChanged += SelectableItem_PropertyChanged;

      foreach (var category in _categories)
        category.PropertyChanged += SelectableItem_PropertyChanged;

      parameterView = CollectionViewSource.GetDefaultView(_parameters);
      parameterView.Filter = FilterParameter;
      ParameterListBox.ItemsSource = parameterView;

      categoryView = CollectionViewSource.GetDefaultView(_categories);
      categoryView.Filter = FilterCategory;
      CategoryListBox.ItemsSource = categoryView;

      UpdateStartGenerationButtonState();
      // Only subscribes to Loaded; the actual selection happens once the window has loaded.
      SelectFirstRow();
      PositionWindowRelativeToRevit();
    }

    private void SelectableItem_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      // The compared name is the string IsChecked, so category changes pass the same test.
      if (e.PropertyName != nameof(ParameterViewModel.IsChecked)) return;
      UpdateStartGenerationButtonState();
    }

    private void UpdateStartGenerationButtonState()
    {
      StartGenerationButton.IsEnabled = HasSelectedParameter() && HasSelectedCategory();
    }

    private bool HasSelectedParameter()
    {
      return _parameters.Any(parameter => parameter.IsChecked);
    }

    private bool HasSelectedCategory()
    {
      return _categories.Any(category => category.IsChecked);
    }

    private bool FilterParameter(object item)
    {
      if (item is not ParameterViewModel parameter) return false;

      string? searchText = SearchTextBox?.Text;
      // A blank or whitespace search shows every item; otherwise matching is a case-insensitive
      // substring test, so wall matches Basic Wall.
      if (string.IsNullOrWhiteSpace(searchText)) return true;

      return parameter.ParameterName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private bool FilterCategory(object item)
    {
      if (item is not CategoryViewModel category) return false;

      string? searchText = CategorySearchTextBox?.Text;
      if (string.IsNullOrWhiteSpace(searchText)) return true;

      return category.CategoryName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      // Refreshing reruns the filter, and the first remaining match is then selected.
      parameterView?.Refresh();
      SelectFirstVisibleItem(ParameterListBox, focusListBox: false);
      Logger.Write($"Parameter list filtered by search text: {SearchTextBox.Text}", LogLevel.Debug);
    }

    private void CategorySearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      categoryView?.Refresh();
      // The category list is not focused, so typing continues in its search box.
      SelectFirstVisibleItem(CategoryListBox, focusListBox: false);
      Logger.Write($"Category list filtered by search text: {CategorySearchTextBox.Text}", LogLevel.Debug);
    }

    private void IncludeEmptyParametersCheckBox_Changed(object sender, RoutedEventArgs e)
    {
      bool includeEmptyParameters = IncludeEmptyParametersCheckBox.IsChecked ?? false;
      // The choice is saved immediately, even if the dialog is later cancelled.
      Settings.LrpsExportEmptyParameters.Value = includeEmptyParameters;
      Logger.Write($"LRPS export empty parameters setting changed: {includeEmptyParameters}", LogLevel.Debug);
    }

    private void StartGeneration_Click(object sender, RoutedEventArgs e)
    {
      // Marks the event handled without closing when either list has nothing checked.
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

      DialogResult = true;
      e.Handled = true;
      Close();
    }

    private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
      // Enter is always consumed, so it never reaches the focused control, and it confirms only
      // when both lists have a checked item.
      if (e.Key == Key.Enter)
      {
        if (HasSelectedParameter() && HasSelectedCategory())
          StartGeneration_Click(sender, e);
        e.Handled = true;
      }
      else if (e.Key == Key.Escape)
      {
        DialogResult = false;
        Close();
      }
    }

    private void SelectableListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (sender is not ListBox listBox) return;

      // The click counts only when it lands inside a row's checkbox; clicks elsewhere fall through
      // to normal selection.
      CheckBox? checkBox = FindParent<CheckBox>(e.OriginalSource as DependencyObject);
      if (checkBox is null) return;

      ListBoxItem? item = FindParent<ListBoxItem>(checkBox);
      if (item?.DataContext is not ISelectableViewModel selectableItem) return;

      // The new state is the clicked row's inverse applied to the whole selection: with three rows
      // selected, clicking an unchecked one checks all three, even those already checked.
      bool isChecked = !selectableItem.IsChecked;
      ApplyCheckedStateToSelection(listBox, selectableItem, isChecked);
      listBox.Focus();
      item.Focus();
      Logger.Write($"Checked state applied from checkbox click: {GetItemLogName(selectableItem)} = {isChecked}", LogLevel.Debug);
      // Handling the preview stops the checkbox from toggling itself again afterwards.
      e.Handled = true;
    }

    private void SelectableListBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (sender is not ListBox listBox) return;
      if (e.Key != Key.Space) return;
      // Space uses the list's SelectedItem, the first selected row, as the reference whose state
      // is inverted.
      if (listBox.SelectedItem is not ISelectableViewModel selectableItem) return;

      bool isChecked = !selectableItem.IsChecked;
      ApplyCheckedStateToSelection(listBox, selectableItem, isChecked);
      Logger.Write($"Selection checked state applied by keyboard: {GetItemLogName(selectableItem)} = {isChecked}", LogLevel.Debug);
      e.Handled = true;
    }

    private void ApplyCheckedStateToSelection(ListBox listBox, ISelectableViewModel clickedItem, bool isChecked)
    {
      // Clicking outside the current selection replaces it with just the clicked row, so unrelated
      // selected rows are not changed.
      if (!listBox.SelectedItems.Contains(clickedItem))
      {
        listBox.SelectedItems.Clear();
        listBox.SelectedItems.Add(clickedItem);
      }

      var selectedItems = listBox.SelectedItems.OfType<ISelectableViewModel>().ToList();
      // Falls back to the clicked item if the selection holds none of the view models.
      if (selectedItems.Count == 0) selectedItems.Add(clickedItem);

      foreach (var item in selectedItems)
        item.IsChecked = isChecked;

      UpdateStartGenerationButtonState();
    }

    private void SelectFirstRow()
    {
      Loaded += (s, e) =>
      {
        SelectFirstVisibleItem(ParameterListBox, focusListBox: true);
        SelectFirstVisibleItem(CategoryListBox, focusListBox: false);
      };
    }

    private static void SelectFirstVisibleItem(ListBox listBox, bool focusListBox)
    {
      // Items reflects the filtered view, so index 0 is the first match, and an empty result
      // leaves the selection untouched.
      if (listBox.Items.Count == 0) return;

      listBox.SelectedIndex = 0;
      if (focusListBox) listBox.Focus();

      // The container may not exist yet; in that case only the list itself receives focus.
      if (listBox.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem item && focusListBox)
        item.Focus();
    }

    private static string GetItemLogName(ISelectableViewModel item)
    {
      return item switch
      {
        ParameterViewModel parameter => parameter.ParameterName,
        CategoryViewModel category => category.CategoryName,
        _ => item.GetType().Name
      };
    }

    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
      // Walks up the visual tree, returning the starting object itself if it is already a T, or
      // null at the root.
      if (child == null) return null;

      if (child is T parent) return parent;

      DependencyObject? parentObject = VisualTreeHelper.GetParent(child);
      if (parentObject == null) return null;

      if (parentObject is T targetParent) return targetParent;

      return FindParent<T>(parentObject);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr FindWindow(string lpClassName, string? lpWindowName);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    private struct RECT
    {
      public int Left;
      public int Top;
      public int Right;
      public int Bottom;
    }

    private IntPtr FindRevitWindow()
    {
      // Returns the main window of the first running process whose title contains the Revit text,
      // or zero if none matches.
      foreach (Process process in Process.GetProcesses())
      {
        if (process.MainWindowTitle.Contains("Autodesk Revit"))
        {
          return process.MainWindowHandle;
        }
      }
      return IntPtr.Zero;
    }

    private void PositionWindowRelativeToRevit()
    {
      IntPtr revitHandle = FindRevitWindow();
      if (revitHandle == IntPtr.Zero) return;

      // The host's rectangle is read now but applied on Loaded, which the Manual startup location
      // in the markup lets take effect; centring the declared 720 by 540 size on a host centred at
      // 960, 540 gives Left 600 and Top 270.
      if (GetWindowRect(revitHandle, out RECT revitRect))
      {
        int revitCenterX = (revitRect.Left + revitRect.Right) / 2;
        int revitCenterY = (revitRect.Top + revitRect.Bottom) / 2;

        Loaded += (s, e) =>
        {
          Point center = new Point(revitCenterX, revitCenterY);
          PresentationSource? source = PresentationSource.FromVisual(this);
          if (source?.CompositionTarget != null)
            center = source.CompositionTarget.TransformFromDevice.Transform(center);
          Left = center.X - (Width / 2);
          Top = center.Y - (Height / 2);
        };
      }
    }
  }
}
