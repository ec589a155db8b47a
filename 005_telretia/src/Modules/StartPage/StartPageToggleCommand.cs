/*
 * Opens the start page from a command and offers a modal checklist dialog for picking values.
 * Revit enables the command only while the runtime is active and the start page is enabled.
 * Execute shows the page only after it gets an operation token. Select wraps each caller value as
 * object, builds the sorted checkbox window, shows it modally over the main window, and casts the
 * ticked values back to T.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using telretia.Core;

namespace telretia.Modules.StartPage
{
    [Transaction(TransactionMode.Manual)]
    public sealed class StartPageToggleCommand : IExternalCommand, IExternalCommandAvailability
    {
        /// <summary>
        /// Revit calls this to decide whether the command is enabled; both flags must be true, so
        /// either one being false disables it.
        /// </summary>
        public bool IsCommandAvailable(UIApplication application, Autodesk.Revit.DB.CategorySet categories)
        {
            return TelretiaRuntime.IsActive && StartPageHost.IsEnabled;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            // The using disposes the token when Execute returns; a null token means no operation
            // could be entered, so the page is not shown and Revit gets Cancelled.
            using var token = TelretiaRuntime.EnterOperation();
            if (token == null)
                return Result.Cancelled;

            StartPageHost.ShowStartPage();
            return Result.Succeeded;
        }
    }

    internal sealed class StartPageSelectionWindow : Window
    {
        /// <summary>
        /// Holds each checkbox with its caller value in display order; Select reads IsChecked from
        /// these pairs after the dialog closes.
        /// </summary>
        private readonly System.Collections.Generic.List<(CheckBox Checkbox, object Value)> _items = new System.Collections.Generic.List<(CheckBox, object)>();

        private StartPageSelectionWindow(
            string title,
            System.Collections.Generic.IEnumerable<(string Name, object Value, bool Checked)> items)
        {
            Title = title;
            Width = 420;
            Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // This merge must stay ahead of the FindResource calls below, which throw when a key
            // cannot be found.
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new System.Uri("/" + typeof(StartPageSelectionWindow).Assembly.GetName().Name + ";component/UI/Styles/DefaultStyles.xaml", System.UriKind.Relative)
            });
            SetResourceReference(StyleProperty, "DefaultWindowStyle");

            var list = new StackPanel();
            // The sort is by current culture and ignores case, so "alpha", "Beta", "gamma" keep
            // that order. Duplicate names each get their own checkbox.
            foreach (var item in items.OrderBy(item => item.Name, System.StringComparer.CurrentCultureIgnoreCase))
            {
                var checkbox = new CheckBox
                {
                    Content = item.Name,
                    IsChecked = item.Checked,
                    Margin = (Thickness)FindResource("Layout.Margin.RelatedBottom")
                };
                checkbox.SetResourceReference(StyleProperty, "Checkbox");
                list.Children.Add(checkbox);
                _items.Add((checkbox, item.Value));
            }

            var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = (Thickness)FindResource("Layout.Margin.SectionTop")
            };
            buttons.Children.Add(CreateButton(StringTranslationExtensions.Translate("StartPage_SelectAll"), "SecondaryButtonStyle", () => SetAll(true)));
            buttons.Children.Add(CreateButton(StringTranslationExtensions.Translate("StartPage_SelectNone"), "SecondaryButtonStyle", () => SetAll(false)));
            // Setting DialogResult to true closes the modal dialog and makes ShowDialog return
            // true.
            buttons.Children.Add(CreateButton(StringTranslationExtensions.Translate("StartPage_SelectOpen"), "PrimaryButtonStyle", () => DialogResult = true));

            var body = new DockPanel { Margin = (Thickness)FindResource("Layout.Padding.Content") };
            // The buttons are added before the scroll viewer so that the last child, the list,
            // fills the space left above the docked button row.
            DockPanel.SetDock(buttons, Dock.Bottom);
            body.Children.Add(buttons);
            body.Children.Add(scroll);

            var shell = new Grid();
            shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            shell.RowDefinitions.Add(new RowDefinition());
            shell.Children.Add(new telretia.UI.UserControls.TitleBar { ShowMaximizeButton = false });
            // Row 1 takes the remaining height under the auto-sized title bar in row 0.
            Grid.SetRow(body, 1);
            shell.Children.Add(body);

            var border = new Border { Child = shell };
            border.SetResourceReference(StyleProperty, "WindowBorder");
            Content = border;
        }

        internal static System.Collections.Generic.List<T> Select<T>(
            string title,
            System.Collections.Generic.IEnumerable<(string Name, T Value, bool Checked)> items)
        {
            // The window is not generic, so values are stored as object and cast back to T when
            // the result is built.
            var window = new StartPageSelectionWindow(title, items.Select(item => ((string, object, bool))(item.Name, item.Value, item.Checked)));
            new WindowInteropHelper(window).Owner = Globals.MainWindowHandle;
            // Null means the dialog closed without Open; an empty list means Open was pressed with
            // nothing ticked.
            return window.ShowDialog() == true
                ? window._items.Where(item => item.Checkbox.IsChecked == true).Select(item => (T)item.Value).ToList()
                : null;
        }

        /// <summary>
        /// Only the checkbox states change here; the values are read later, in Select.
        /// </summary>
        private void SetAll(bool value)
        {
            foreach (var item in _items)
                item.Checkbox.IsChecked = value;
        }

        private Button CreateButton(string text, string style, System.Action action)
        {
            var button = new Button { Content = text, Margin = new Thickness(8, 0, 0, 0) };
            button.SetResourceReference(StyleProperty, style);
            // Sender and event args are discarded; the button only runs the given action.
            button.Click += (_, _) => action();
            return button;
        }
    }
}
