/*
 * Builds an input form for a personal graph and runs the graph with the entered values inside
 * Revit. PersonalToolInputEditor reads the graph JSON once to build one labelled row per input
 * descriptor: a checkbox, a selection button or combo box, or a text box with an optional browse
 * button or slider. It keeps its own copies of the descriptors and checks edits in TryGetValues.
 * PersonalToolInputsWindow hosts the editor in the Fields panel. On Run it snapshots the checked
 * values and raises an ExternalEvent, and RunHandler then runs the graph in Revit's API context
 * and closes the window or reports the problem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using telretia.Core;
using telretia.Core.Helper;
using telretia.UI;

namespace telretia.Modules.DynamoVault.Windows
{
    /// <summary>
    /// Builds and owns the editor controls for one set of input descriptors in a host panel.
    /// Constructing it clears the host, so only the most recently built editor's rows stay shown.
    /// </summary>
    internal sealed class PersonalToolInputEditor
    {
        private readonly Window _owner;
        private readonly Panel _host;
        private readonly string _graph;
        /// <summary>
        /// Private copies of the caller's descriptors; selection callbacks and Reset write into
        /// these, never into the caller's list.
        /// </summary>
        private readonly List<DynamoInputDescriptor> _values;

        /// <summary>
        /// Optional; when null, selection buttons and combo drop-downs do nothing beyond what is
        /// already loaded.
        /// </summary>
        internal DynamoInputSelectionController Selections { get; set; }

        /// <summary>
        /// When true, TryGetValues rejects any selection-kind input that has no SelectionId.
        /// </summary>
        internal bool RequireSelections { get; set; }

        /// <summary>
        /// Editor control and error line per NodeId. Both use the default case-sensitive comparer,
        /// while graph nodes are looked up case-insensitively, and a duplicate NodeId makes Add
        /// throw.
        /// </summary>
        private readonly Dictionary<string, Control> _editors = new Dictionary<string, Control>();
        private readonly Dictionary<string, TextBlock> _errors = new Dictionary<string, TextBlock>();

        internal PersonalToolInputEditor(Window owner, Panel host, string graph,
            List<DynamoInputDescriptor> values)
        {
            _owner = owner;
            _host = host;
            _graph = graph;
            // Copy first so the editors and their callbacks capture these private descriptors
            // rather than the caller's objects.
            _values = values.Select(Copy).ToList();
            _host.Children.Clear();
            // Graph nodes keyed by Id, ignoring case. Custom selections and text inputs index this
            // directly, so a NodeId with no matching node throws KeyNotFoundException.
            var nodes = ((JArray)JObject.Parse(graph)["Nodes"]).OfType<JObject>()
                .ToDictionary(x => x.Value<string>("Id"), StringComparer.OrdinalIgnoreCase);
            // Rows are ordered by display name, with blank names sorted under the localized
            // placeholder they will show.
            foreach (var input in _values.OrderBy(value =>
                string.IsNullOrWhiteSpace(value.Name) ? Core.i18n.GetString("DynamoVault.Window.UnnamedInput") : value.Name,
                StringComparer.CurrentCultureIgnoreCase))
            {
                var name = string.IsNullOrWhiteSpace(input.Name)
                    ? Core.i18n.GetString("DynamoVault.Window.UnnamedInput")
                    : input.Name;
                var panel = new StackPanel
                {
                    Margin = (Thickness)FindResource("Layout.Margin.RelatedBottom")
                };
                Control editor;
                if (input.Kind == DynamoInputKind.Boolean)
                {
                    editor = new CheckBox
                    {
                        Style = (Style)FindResource("Checkbox"),
                        IsChecked = bool.TryParse(input.Value, out var value) && value
                    };
                    AutomationProperties.SetName(editor, name);
                    panel.Children.Add(new Label
                    {
                        Content = name,
                        Target = editor,
                        Style = (Style)FindResource("LabelTop")
                    });
                    editor.Margin = (Thickness)FindResource("Layout.Margin.LabelTop");
                    panel.Children.Add(editor);
                }
                else if (DynamoInputValues.IsSelection(input.Kind))
                {
                    var label = new Label
                    {
                        Content = name,
                        Style = (Style)FindResource("LabelTop")
                    };
                    panel.Children.Add(label);
                    if (input.Kind == DynamoInputKind.ModelElement)
                    {
                        var select = new Button
                        {
                            Content = SelectionLabel(input),
                            Style = (Style)FindResource("SecondaryButtonStyle"),
                            Margin = (Thickness)FindResource("Layout.Margin.LabelTop")
                        };
                        // Each click hands the controller a predicate that reports whether this
                        // row's panel is still in the host, plus a callback that stores the choice
                        // on this descriptor and refreshes the button caption.
                        select.Click += delegate
                        {
                            Selections?.Pick(name, () => _host.Children.Contains(panel), choice =>
                            {
                                DynamoInputValues.Select(input, choice);
                                select.Content = SelectionLabel(input);
                            });
                        };
                        editor = select;
                    }
                    else
                    {
                        var combo = new ComboBox
                        {
                            Style = (Style)FindResource("ComboBoxStyle"),
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            DisplayMemberPath = "Name",
                            Margin = (Thickness)FindResource("Layout.Margin.LabelTop")
                        };
                        // Guards SelectionChanged while apply swaps ItemsSource, so replacing the
                        // list does not write a transient null or a stale item back into the
                        // descriptor.
                        var loading = false;
                        Action<List<DynamoInputChoice>> apply = choices =>
                        {
                            loading = true;
                            combo.ItemsSource = choices;
                            // The stored choice is matched on both Id and DocumentKey; a list
                            // without that pair leaves nothing selected, and the descriptor is
                            // then cleared after the guard is lifted.
                            combo.SelectedItem = choices.FirstOrDefault(choice =>
                                choice.Id == input.SelectionId && choice.DocumentKey == input.DocumentKey);
                            loading = false;
                            if (combo.SelectedItem == null)
                                DynamoInputValues.Select(input, null);
                        };
                        combo.SelectionChanged += delegate
                        {
                            if (!loading)
                                DynamoInputValues.Select(input, combo.SelectedItem as DynamoInputChoice);
                        };
                        if (input.Kind == DynamoInputKind.CustomSelection)
                        {
                            // Custom choices come from the graph node itself, so they are loaded
                            // once, up front.
                            apply(DynamoInputValues.CustomChoices(nodes[input.NodeId]));
                        }
                        else
                        {
                            // Other selection kinds show the stored choice as a one-item list, so
                            // the combo box displays the saved value before the full list is
                            // loaded.
                            if (!string.IsNullOrEmpty(input.SelectionId))
                            {
                                apply(new List<DynamoInputChoice> { new DynamoInputChoice
                                {
                                    Id = input.SelectionId, Name = input.Value, Value = input.Value,
                                    DocumentKey = input.DocumentKey, Index = input.SelectedIndex
                                }});
                            }
                            // The full choice list is requested on every drop-down open and is
                            // passed to apply, which reselects the stored choice if it is present.
                            combo.DropDownOpened += delegate
                            {
                                Selections?.Load(input.Kind, () => _host.Children.Contains(panel), apply);
                            };
                        }
                        editor = combo;
                    }
                    label.Target = editor;
                    panel.Children.Add(editor);
                }
                else
                {
                    var graphNode = nodes[input.NodeId];
                    // Only an exact "Integer" NumberType selects the integer text style; a missing
                    // or different value falls back to the general number style.
                    var numberInteger = graphNode.Value<string>("NumberType") == "Integer";
                    var styleKey = input.Kind != DynamoInputKind.Number
                        ? "InputTextBoxStyle"
                        : (numberInteger ? "IntegerInputTextBoxStyle" : "NumberInputTextBoxStyle");
                    var textBox = new TextBox
                    {
                        Style = (Style)FindResource(styleKey),
                        Text = input.Value ?? string.Empty
                    };
                    if (input.Kind == DynamoInputKind.String)
                    {
                        textBox.AcceptsReturn = true;
                        textBox.TextWrapping = TextWrapping.Wrap;
                        textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    }
                    editor = textBox;
                    panel.Children.Add(new Label
                    {
                        Content = name,
                        Target = editor,
                        Style = (Style)FindResource("LabelTop")
                    });
                    var row = new Grid { Margin = (Thickness)FindResource("Layout.Margin.LabelTop") };
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.Children.Add(textBox);
                    if (input.Kind == DynamoInputKind.FilePath || input.Kind == DynamoInputKind.DirectoryPath)
                    {
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        var browse = new Button
                        {
                            Content = "\uE8B7",
                            ToolTip = Core.i18n.GetString("DynamoVault.Tools.Browse"),
                            Style = (Style)FindResource("SecondaryIconButtonStyle"),
                            Margin = (Thickness)FindResource("Layout.Margin.RelatedLeft")
                        };
                        browse.Click += delegate { Browse(input, textBox); };
                        Grid.SetColumn(browse, 1);
                        row.Children.Add(browse);
                    }
                    panel.Children.Add(row);
                    // A slider is added only when the node has all three range keys and they form
                    // a usable range: finite bounds with maximum above minimum, and a finite
                    // positive step.
                    if (input.Kind == DynamoInputKind.Number
                        && graphNode["MinimumValue"] != null && graphNode["MaximumValue"] != null
                        && graphNode["StepValue"] != null)
                    {
                        var minimum = graphNode.Value<double>("MinimumValue");
                        var maximum = graphNode.Value<double>("MaximumValue");
                        var step = graphNode.Value<double>("StepValue");
                        if (!double.IsNaN(minimum) && !double.IsInfinity(minimum)
                            && !double.IsNaN(maximum) && !double.IsInfinity(maximum)
                            && maximum > minimum && step > 0 && !double.IsInfinity(step))
                        {
                            var slider = new Slider
                            {
                                Style = (Style)FindResource("HorizontalSliderStyle"),
                                Minimum = minimum,
                                Maximum = maximum,
                                TickFrequency = step,
                                IsSnapToTickEnabled = true,
                                Margin = (Thickness)FindResource("Layout.Margin.LabelTop")
                            };
                            // The stored value is parsed with the invariant culture; an unparsable
                            // value leaves the slider at its default.
                            if (double.TryParse(input.Value,
                                    System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out var current))
                            {
                                slider.Value = current;
                            }
                            // Stops the slider's ValueChanged from overwriting the text the user
                            // typed while that text is being copied into the slider.
                            var updatingFromText = false;
                            slider.ValueChanged += delegate
                            {
                                if (!updatingFromText)
                                    textBox.Text = DynamoInputValues.FormatSliderValue(slider.Value, minimum, maximum, step);
                            };
                            // Typed text reaches the slider only when focus leaves the box. The
                            // current culture is tried first, then the invariant culture, and
                            // values outside the range are ignored. For example, with range 0 to
                            // 10, typing 12 leaves both the text and the slider unchanged.
                            textBox.LostKeyboardFocus += delegate
                            {
                                if (double.TryParse(textBox.Text,
                                        System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.CurrentCulture,
                                        out var text)
                                    || double.TryParse(textBox.Text,
                                        System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture,
                                        out text))
                                {
                                    if (text >= minimum && text <= maximum)
                                    {
                                        updatingFromText = true;
                                        try { slider.Value = text; }
                                        finally { updatingFromText = false; }
                                    }
                                }
                            };
                            panel.Children.Add(slider);
                        }
                    }
                }
                // Per-row error line, hidden until TryGetValues reports a problem for this input.
                var error = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Visibility = Visibility.Collapsed,
                    Foreground = (System.Windows.Media.Brush)FindResource("Status.Error.Background"),
                    Margin = (Thickness)FindResource("Layout.Margin.LabelTop")
                };
                panel.Children.Add(error);
                _editors.Add(input.NodeId, editor);
                _errors.Add(input.NodeId, error);
                _host.Children.Add(panel);
            }
            // Removes the bottom spacing under the last row so no gap is left above the status
            // area.
            if (_host.Children.Count > 0)
                ((FrameworkElement)_host.Children[_host.Children.Count - 1]).Margin = new Thickness(0);
        }

        /// <summary>
        /// Resources are resolved through the owner window, so the styles and margins must be
        /// reachable from it.
        /// </summary>
        private object FindResource(string key)
        {
            return _owner.FindResource(key);
        }

        /// <summary>
        /// Field-by-field copy used both for the private working set and for the snapshots returned
        /// by TryGetValues.
        /// </summary>
        private static DynamoInputDescriptor Copy(DynamoInputDescriptor input)
        {
            return new DynamoInputDescriptor
            {
                NodeId = input.NodeId,
                Name = input.Name,
                Kind = input.Kind,
                Value = input.Value,
                IsEditable = input.IsEditable,
                SelectionId = input.SelectionId,
                DocumentKey = input.DocumentKey,
                SelectedIndex = input.SelectedIndex
            };
        }

        /// <summary>
        /// An empty SelectionId shows the localized prompt; otherwise the stored Value is shown as
        /// the caption.
        /// </summary>
        private static string SelectionLabel(DynamoInputDescriptor input)
        {
            return string.IsNullOrEmpty(input.SelectionId) ? Core.i18n.GetString("DynamoVault.Input.SelectElement") : input.Value;
        }

        /// <summary>
        /// Returns fresh copies carrying the current editor contents, so a failed check leaves the
        /// working set untouched. Selection inputs keep what the selection callbacks last stored.
        /// Every input is checked, so all error lines are refreshed in one pass, and focus moves to
        /// the first invalid editor only.
        /// </summary>
        internal bool TryGetValues(out List<DynamoInputDescriptor> values)
        {
            values = _values.Select(Copy).ToList();
            var nodes = ((JArray)JObject.Parse(_graph)["Nodes"]).OfType<JObject>()
                .ToDictionary(x => x.Value<string>("Id"), StringComparer.OrdinalIgnoreCase);
            var valid = true;
            foreach (var input in values)
            {
                // Text and checkbox values are read from the controls here. Checkbox values become
                // "True" or "False" through bool.ToString.
                if (_editors[input.NodeId] is TextBox text)
                    input.Value = text.Text;
                else if (_editors[input.NodeId] is CheckBox check)
                    input.Value = (check.IsChecked == true).ToString();

                var selectionMissing = RequireSelections && DynamoInputValues.IsSelection(input.Kind)
                                       && string.IsNullOrEmpty(input.SelectionId);
                // Short-circuits, so Normalize is not called for a selection that is required but
                // missing.
                var ok = !selectionMissing && PersonalToolGraph.Normalize(input, nodes[input.NodeId]);
                _errors[input.NodeId].Text = ok ? "" : selectionMissing
                    ? Core.i18n.GetString("DynamoVault.Input.SelectionRequired", input.Name)
                    : Core.i18n.GetString("DynamoVault.Tools.InvalidValue");
                _errors[input.NodeId].Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
                // Focuses only the first failure, while valid is still true from the earlier
                // inputs.
                if (!ok && valid)
                    _editors[input.NodeId].Focus();
                valid = valid && ok;
            }
            return valid;
        }

        /// <summary>
        /// Fills the text box with the chosen file or folder path. A blank result leaves the text
        /// as it is, and a failure opening the dialog is reported through FileDialogHelper instead
        /// of being thrown.
        /// </summary>
        private void Browse(DynamoInputDescriptor input, TextBox editor)
        {
            try
            {
                var path = input.Kind == DynamoInputKind.FilePath
                    ? FileDialogHelper.GetOpenFilePath("DynamoVault.Personal.InputFile",
                        FileDialogType.AllFiles, owner: _owner)
                    : FileDialogHelper.SelectFolder("DynamoVault.Personal.InputFolder", owner: _owner);
                if (!string.IsNullOrWhiteSpace(path))
                    editor.Text = path;
            }
            catch (Exception ex)
            {
                FileDialogHelper.ReportSelectionFailure("DynamoVault.Personal.Input", ex, _owner);
            }
        }

        /// <summary>
        /// Restores the defaults that PersonalToolGraph.ValidateForManagement derives from the
        /// graph. Selections are copied into the matching working descriptor, and each editor is
        /// set to show the default. First throws if the graph yields a node that has no matching
        /// working descriptor.
        /// </summary>
        internal void Reset()
        {
            foreach (var input in PersonalToolGraph.ValidateForManagement(_graph))
            {
                DynamoInputValues.CopySelection(input, _values.First(value => value.NodeId == input.NodeId));
                if (_editors[input.NodeId] is TextBox text)
                    text.Text = input.Value;
                else if (_editors[input.NodeId] is CheckBox check)
                    check.IsChecked = bool.TryParse(input.Value, out var value) && value;
                else if (_editors[input.NodeId] is Button select)
                    select.Content = SelectionLabel(input);
                else if (_editors[input.NodeId] is ComboBox combo)
                {
                    var match = (combo.ItemsSource as IEnumerable<DynamoInputChoice>)?
                        .FirstOrDefault(choice => choice.Id == input.SelectionId && choice.DocumentKey == input.DocumentKey);
                    // A default missing from the loaded list is shown as a one-item list, as when
                    // the editor is built, so the selection change keeps it instead of clearing it.
                    if (match == null && input.Kind != DynamoInputKind.CustomSelection && !string.IsNullOrEmpty(input.SelectionId))
                    {
                        match = new DynamoInputChoice
                        {
                            Id = input.SelectionId, Name = input.Value, Value = input.Value,
                            DocumentKey = input.DocumentKey, Index = input.SelectedIndex
                        };
                        combo.ItemsSource = new List<DynamoInputChoice> { match };
                    }
                    combo.SelectedItem = match;
                }
            }
        }
    }

    public partial class PersonalToolInputsWindow : Window
    {
        /// <summary>
        /// State shared between the UI thread and RunHandler: _submittedValues is written by
        /// Run_Click and read by Execute, and _pending marks a run that has been requested but not
        /// yet finished.
        /// </summary>
        private readonly PersonalTool _tool;
        private readonly string _graph;
        private readonly PersonalToolInputEditor _editor;
        private List<DynamoInputDescriptor> _submittedValues;
        private readonly RunHandler _handler;
        private readonly ExternalEvent _event;
        private bool _pending;
        private readonly DynamoInputSelectionController _selectionController;

        internal PersonalToolInputsWindow(PersonalTool tool, string graph, List<DynamoInputDescriptor> values)
        {
            InitializeComponent();
            // The shared styles are merged before any FindResource call, which throws when a key
            // cannot be found. The pack URI is built from this assembly's own name.
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/" + typeof(PersonalToolInputsWindow).Assembly.GetName().Name +
                                 ";component/UI/Styles/DefaultStyles.xaml", UriKind.Relative)
            });
            // Ownership and the maximum height, 90% of the Revit window's height, are set before
            // content is built.
            StaticWindowHelpers.SetRevitAsOwner(this);
            StaticWindowHelpers.SetMaxHeightToRevitWindow(this, 0.9);
            // Collapses line breaks in the tool name into single spaces, so "My\r\nTool" becomes
            // the title "My Tool".
            Title = string.Join(" ", tool.Name.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            _tool = tool;
            _graph = graph;
            _handler = new RunHandler(this);
            // Graph runs go through this ExternalEvent so the Revit API is called from Revit's own
            // event handling rather than from the dialog's click handler.
            _event = ExternalEvent.Create(_handler);
            // PersonalDynamoCommand.InputsOpen is true from Loaded until Closed.
            Loaded += (_, _) => PersonalDynamoCommand.InputsOpen = true;
            _selectionController = new DynamoInputSelectionController(this, ex => PersonalDynamoCommand.ShowFailure(ex));
            _editor = new PersonalToolInputEditor(this, Fields, graph, values)
            {
                Selections = _selectionController,
                RequireSelections = true
            };
            // The event and the selection controller are disposed only when the window closes, so
            // both stay valid for every run attempt before then.
            Closed += delegate
            {
                PersonalDynamoCommand.InputsOpen = false;
                _event.Dispose();
                _selectionController.Dispose();
            };
            // Escape, like Cancel, is ignored while a run is pending, so the window cannot close
            // under a queued handler.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape && !_pending)
                {
                    e.Handled = true;
                    Close();
                }
            };
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            _editor.Reset();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (!_pending)
                Close();
        }

        /// <summary>
        /// A second click while a run is pending, or any invalid input, does nothing beyond showing
        /// the row errors.
        /// </summary>
        private void Run_Click(object sender, RoutedEventArgs e)
        {
            if (_pending || !_editor.TryGetValues(out _submittedValues))
                return;
            _pending = true;
            RunButton.IsEnabled = false;
            try
            {
                // If the request is accepted, the run stays pending with Run disabled until
                // RunHandler finishes. If it is refused, the status shows the busy message and the
                // run is unlocked again. If raising throws, the failure is reported and the failed
                // message is shown instead.
                if (_event.Raise() == ExternalEventRequest.Accepted)
                    return;
                StatusText.Text = Core.i18n.GetString("DynamoVault.Tools.Busy");
            }
            catch (Exception ex)
            {
                PersonalDynamoCommand.ShowFailure(ex);
                StatusText.Text = Core.i18n.GetString("DynamoVault.Tools.Failed");
            }
            _pending = false;
            RunButton.IsEnabled = true;
            StatusText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs the graph when Revit services the external event, using the snapshot taken by
        /// Run_Click.
        /// </summary>
        private sealed class RunHandler : IExternalEventHandler
        {
            private readonly PersonalToolInputsWindow _window;

            internal RunHandler(PersonalToolInputsWindow window)
            {
                _window = window;
            }

            public string GetName()
            {
                return "DynamoVault personal tool execution";
            }

            public void Execute(UIApplication application)
            {
                // Returns without running if the window has closed or no run is pending by the
                // time the event is serviced.
                if (!_window.IsVisible || !_window._pending)
                    return;
                using (var operation = TelretiaRuntime.EnterOperation())
                {
                    // When no operation can be entered, the run is abandoned and the window closes
                    // without an error being shown.
                    if (operation == null)
                    {
                        _window.Close();
                        return;
                    }
                    try
                    {
                        PersonalDynamoCommand.Run(application, _window._tool, _window._graph,
                            _window._submittedValues);
                        _window.Close();
                    }
                    catch (Exception ex) when ((ex as PersonalToolException)?
                        .Key.StartsWith("DynamoVault.Input.", StringComparison.Ordinal) == true)
                    {
                        Logger.Write("Personal Dynamo tool input validation rejected. Reason: "
                            + ((PersonalToolException)ex).Key, LogLevel.Warning);
                        // For an input problem the window stays open, Run is re-enabled and the
                        // exception message is shown, so the user can correct the values and run
                        // again.
                        _window._pending = false;
                        _window.RunButton.IsEnabled = true;
                        _window.StatusText.Text = ex.Message;
                        _window.StatusText.Visibility = Visibility.Visible;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is reported and ends the dialog.
                        PersonalDynamoCommand.ShowFailure(ex);
                        _window.Close();
                    }
                }
            }
        }
    }
}
