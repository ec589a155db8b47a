/*
 * Provides a Revit command that shows the start page, plus a modal checkbox dialog for picking
 * items. The command is offered only while the runtime is active and the start page is enabled. It
 * must enter a runtime operation before it shows anything. The dialog builds its whole layout in
 * code and sorts entries by name. It keeps each checkbox paired with its caller value and, after
 * Open, returns the values whose boxes are ticked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;

namespace telretia.Modules.StartPage;

[Transaction(TransactionMode.Manual)]
public sealed class StartPageToggleCommand : IExternalCommand, IExternalCommandAvailability {
    /// <summary>
    /// Revit uses this to enable or grey out the command, and both flags must be true.
    /// </summary>
    public bool IsCommandAvailable(UIApplication application, CategorySet categories) =>
        TelretiaRuntime.IsActive && StartPageHost.IsEnabled;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
        using var operation = TelretiaRuntime.EnterOperation();
        // If EnterOperation returns null, the command ends as Cancelled without showing the page.
        // Otherwise the using statement disposes the operation when Execute returns.
        if (operation is null) return Result.Cancelled;

        StartPageHost.ShowStartPage();
        return Result.Succeeded;
    }
}

internal sealed class StartPageSelectionWindow : Window {
    /// <summary>
    /// The list is kept in sorted display order, so the results come back in name order rather than
    /// in the order the caller gave.
    /// </summary>
    private readonly List<(CheckBox CheckBox, object Value)> _items = new();

    private StartPageSelectionWindow(string title, IEnumerable<(string Name, object Value, bool Checked)> items) {
        Title = title;
        Width = 420;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The FindResource calls below need this dictionary merged first, or they find no margins.
        Resources.MergedDictionaries.Add(new ResourceDictionary {
            Source = new Uri(
                $"/{typeof(StartPageSelectionWindow).Assembly.GetName().Name};component/UI/Styles/DefaultStyles.xaml",
                UriKind.Relative)
        });
        SetResourceReference(StyleProperty, "DefaultWindowStyle");

        var content = new StackPanel();
        // Sorting ignores case, so the names "beta" and "Alpha" are shown as Alpha, beta.
        foreach (var item in items.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)) {
            var checkBox = new CheckBox {
                Content = item.Name,
                IsChecked = item.Checked,
                Margin = (Thickness)FindResource("Layout.Margin.RelatedBottom")
            };
            checkBox.SetResourceReference(StyleProperty, "Checkbox");
            content.Children.Add(checkBox);
            _items.Add((checkBox, item.Value));
        }

        var scrollViewer = new ScrollViewer {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        var actions = new StackPanel {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = (Thickness)FindResource("Layout.Margin.SectionTop")
        };
        actions.Children.Add(CreateButton("StartPage_SelectAll".Translate(), "SecondaryButtonStyle", () => SetAll(true)));
        actions.Children.Add(CreateButton("StartPage_SelectNone".Translate(), "SecondaryButtonStyle", () => SetAll(false)));
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        actions.Children.Add(CreateButton("StartPage_SelectOpen".Translate(), "PrimaryButtonStyle", () => DialogResult = true));

        var body = new DockPanel {
            Margin = (Thickness)FindResource("Layout.Padding.Content")
        };
        // Actions are added before the scroll viewer because DockPanel fills its last child, which
        // gives the list all the remaining height.
        DockPanel.SetDock(actions, Dock.Bottom);
        body.Children.Add(actions);
        body.Children.Add(scrollViewer);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        // The title bar gets no row, so it sits in row 0, whose height is Auto.
        root.Children.Add(new telretia.UI.UserControls.TitleBar { ShowMaximizeButton = false });
        Grid.SetRow(body, 1);
        root.Children.Add(body);
        var border = new Border { Child = root };
        border.SetResourceReference(StyleProperty, "WindowBorder");
        Content = border;
    }

    internal static List<T> Select<T>(string title, IEnumerable<(string Name, T Value, bool Checked)> items) {
        // Values are boxed to object so the non-generic window can hold any T, and the cast back
        // happens when the results are read.
        var window = new StartPageSelectionWindow(title, items.Select(item => ((string)item.Name, (object)item.Value, item.Checked)));
        new WindowInteropHelper(window).Owner = Globals.MainWindowHandle;
        // Closing without pressing Open returns null, which differs from the empty list returned
        // when Open is pressed with nothing ticked.
        if (window.ShowDialog() != true) return null;
        return window._items.Where(item => item.CheckBox.IsChecked == true).Select(item => (T)item.Value).ToList();
    }

    private void SetAll(bool value) => _items.ForEach(item => item.CheckBox.IsChecked = value);

    private Button CreateButton(string text, string style, Action action) {
        var button = new Button { Content = text, Margin = new Thickness(8, 0, 0, 0) };
        button.SetResourceReference(StyleProperty, style);
        button.Click += (_, _) => action();
        return button;
    }
}
