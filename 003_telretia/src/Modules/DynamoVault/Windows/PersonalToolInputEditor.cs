/*
 * Builds a WPF form for a visual script's inputs from a list of input descriptors and the script's
 * JSON graph. Each input gets a labelled editor chosen by its kind, plus a hidden error line. Both
 * are kept by node id, so later reads and resets can find them. The editor works on its own copies
 * of the descriptors: selection pickers write straight into those copies, while text and check box
 * values are read back only when TryGetValues runs. TryGetValues checks each value against its
 * graph node and shows the errors, and Reset puts the script's default values back into the
 * fields.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using telretia.Core;
using telretia.Core.Helper;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Label = System.Windows.Controls.Label;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;

namespace telretia.Modules.DynamoVault.Windows;

internal sealed class PersonalToolInputEditor
{
    /// <summary>
    /// Editor and error line for each input, keyed by node id; the ordinal comparer makes the key
    /// case-sensitive, unlike the graph node lookup.
    /// </summary>
    private readonly Dictionary<string, Control> _editors = new();
    private readonly Dictionary<string, TextBlock> _errors = new();
    private readonly Window _owner;
    private readonly Panel _host;
    private readonly string _graph;
    /// <summary>
    /// Private copies of the descriptors. Selection callbacks update these, so they hold the chosen
    /// element or choice between calls.
    /// </summary>
    private readonly List<DynamoInputDescriptor> _values;
    internal DynamoInputSelectionController? Selections { get; set; }
    internal bool RequireSelections { get; set; }

    internal PersonalToolInputEditor(Window owner, Panel host, string graph, List<DynamoInputDescriptor> values)
    {
        _owner = owner;
        _host = host;
        _graph = graph;
        // Copying keeps edits from reaching the caller's descriptors. Clearing the host first
        // means a rebuilt editor never stacks on an old form.
        _values = values.Select(Copy).ToList();
        _host.Children.Clear();
        // Graph nodes indexed by their "Id" with a case-insensitive comparer; ToDictionary throws
        // if two nodes share an id.
        var nodes = ((JArray)JObject.Parse(graph)["Nodes"]!).OfType<JObject>().ToDictionary(node => node.Value<string>("Id")!, StringComparer.OrdinalIgnoreCase);
        // Fields are ordered by display name in the current culture, ignoring case, and unnamed
        // inputs sort under the same fallback label they are shown with.
        foreach (var input in _values.OrderBy(value => string.IsNullOrWhiteSpace(value.Name) ? i18n.GetString("DynamoVault.Window.UnnamedInput") : value.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var name = string.IsNullOrWhiteSpace(input.Name) ? i18n.GetString("DynamoVault.Window.UnnamedInput") : input.Name;
            var panel = new StackPanel { Margin = (Thickness)FindResource("Layout.Margin.RelatedBottom") };
            Control editor;
            TextBlock error;
            if (input.Kind == DynamoInputKind.Boolean)
            {
                var checkBox = new CheckBox
                {
                    Style = (Style)FindResource("Checkbox"),
                    IsChecked = bool.TryParse(input.Value, out var value) && value
                };
                editor = checkBox;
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
                    var button = new Button
                    {
                        Content = SelectionLabel(input),
                        Style = (Style)FindResource("SecondaryButtonStyle"),
                        Margin = (Thickness)FindResource("Layout.Margin.LabelTop")
                    };
                    // The liveness check lets the picker tell whether this field's panel is still
                    // in the host before it applies a choice. The choice is written into the
                    // descriptor and the button caption is refreshed from it.
                    button.Click += (_, _) => Selections?.Pick(name, () => _host.Children.Contains(panel), choice =>
                    {
                        DynamoInputValues.Select(input, choice);
                        button.Content = SelectionLabel(input);
                    });
                    editor = button;
                }
                else
                {
                    // Set while fill replaces the items, so the SelectionChanged raised by that
                    // swap is not taken as a user choice.
                    var loading = false;
                    var combo = new ComboBox
                    {
                        Style = (Style)FindResource("ComboBoxStyle"),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        DisplayMemberPath = "Name",
                        Margin = (Thickness)FindResource("Layout.Margin.LabelTop")
                    };
                    // Shows the given choices and reselects the stored one, which must match on
                    // both Id and DocumentKey. If nothing matches, the stored selection is cleared
                    // through Select(input, null).
                    void fill(List<DynamoInputChoice> choices)
                    {
                        loading = true;
                        combo.ItemsSource = choices;
                        combo.SelectedItem = choices.FirstOrDefault(choice => choice.Id == input.SelectionId && choice.DocumentKey == input.DocumentKey);
                        loading = false;
                        if (combo.SelectedItem == null)
                            DynamoInputValues.Select(input, null);
                    }
                    combo.SelectionChanged += (_, _) =>
                    {
                        if (!loading) DynamoInputValues.Select(input, combo.SelectedItem as DynamoInputChoice);
                    };
                    // Custom selections take their choices from the graph node straight away.
                    // Other selection kinds start with at most the saved choice and ask for the
                    // full list each time the drop-down opens.
                    if (input.Kind == DynamoInputKind.CustomSelection)
                    {
                        fill(DynamoInputValues.CustomChoices(nodes[input.NodeId]));
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(input.SelectionId))
                            fill([new() { Id = input.SelectionId, Name = input.Value, Value = input.Value, DocumentKey = input.DocumentKey, Index = input.SelectedIndex }]);
                        combo.DropDownOpened += (_, _) => Selections?.Load(input.Kind, () => _host.Children.Contains(panel), fill);
                    }
                    editor = combo;
                }
                label.Target = editor;
                panel.Children.Add(editor);
            }
            else
            {
                var node = nodes[input.NodeId];
                // A "NumberType" of "Integer" on the node chooses the integer text style; any
                // other value, or none, gets the decimal style.
                var integer = node.Value<string>("NumberType") == "Integer";
                var textStyle = input.Kind == DynamoInputKind.Number
                    ? integer ? "IntegerInputTextBoxStyle" : "NumberInputTextBoxStyle"
                    : "InputTextBoxStyle";
                var text = new TextBox
                {
                    Style = (Style)FindResource(textStyle),
                    Text = input.Value ?? string.Empty
                };
                if (input.Kind == DynamoInputKind.Code)
                {
                    text.AcceptsReturn = true;
                    text.TextWrapping = TextWrapping.Wrap;
                    text.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                }
                editor = text;
                panel.Children.Add(new Label { Content = name, Target = editor, Style = (Style)FindResource("LabelTop") });
                var grid = new Grid { Margin = (Thickness)FindResource("Layout.Margin.LabelTop") };
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                grid.Children.Add(text);
                // Only file and directory paths get a second, auto-width column holding the browse
                // button; other fields keep a single column.
                if (input.Kind is DynamoInputKind.FilePath or DynamoInputKind.DirectoryPath)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var browse = new Button
                    {
                        Content = "\uE8B7",
                        ToolTip = i18n.GetString("DynamoVault.Tools.Browse"),
                        Style = (Style)FindResource("SecondaryIconButtonStyle"),
                        Margin = (Thickness)FindResource("Layout.Margin.RelatedLeft")
                    };
                    browse.Click += (_, _) => Browse(input, text);
                    Grid.SetColumn(browse, 1);
                    grid.Children.Add(browse);
                }
                panel.Children.Add(grid);
                // A slider is added only when the node carries all three range properties and they
                // form a usable range. For example, minimum 0, maximum 10 and step 2 pass, while a
                // step of 0 or a maximum equal to the minimum leaves only the text box.
                if (input.Kind == DynamoInputKind.Number
                    && node["MinimumValue"] != null
                    && node["MaximumValue"] != null
                    && node["StepValue"] != null)
                {
                    var minimum = node.Value<double>("MinimumValue");
                    var maximum = node.Value<double>("MaximumValue");
                    var step = node.Value<double>("StepValue");
                    if (!double.IsNaN(minimum) && !double.IsInfinity(minimum)
                        && !double.IsNaN(maximum) && !double.IsInfinity(maximum)
                        && maximum > minimum
                        && step > 0
                        && !double.IsInfinity(step))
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
                        // The saved value is always stored in invariant format. It is applied
                        // before the ValueChanged handler is attached, so the initial setup never
                        // rewrites the text.
                        if (double.TryParse(input.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var current))
                            slider.Value = current;
                        // Guards the text box against being overwritten by the slider event that
                        // its own lost-focus update triggers.
                        var updatingFromText = false;
                        slider.ValueChanged += (_, _) =>
                        {
                            if (!updatingFromText)
                                text.Text = DynamoInputValues.FormatSliderValue(slider.Value, minimum, maximum, step);
                        };
                        text.LostKeyboardFocus += (_, _) =>
                        {
                            // Typed text is tried in the current culture first and then in
                            // invariant format. Out-of-range or unparsable text leaves the slider
                            // unchanged but stays in the box, and TryGetValues checks it later.
                            if ((double.TryParse(text.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var value)
                                    || double.TryParse(text.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
                                && value >= minimum
                                && value <= maximum)
                            {
                                updatingFromText = true;
                                try { slider.Value = value; }
                                finally { updatingFromText = false; }
                            }
                        };
                        panel.Children.Add(slider);
                    }
                }
            }
            error = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed,
                Foreground = (System.Windows.Media.Brush)FindResource("Status.Error.Background"),
                Margin = (Thickness)FindResource("Layout.Margin.LabelTop")
            };
            panel.Children.Add(error);
            // Add throws when two descriptors share a node id, so each input must have a unique
            // one.
            _editors.Add(input.NodeId, editor);
            _errors.Add(input.NodeId, error);
            _host.Children.Add(panel);
        }
        // The last field loses its bottom margin, so the form ends flush with the host.
        if (_host.Children.Count > 0)
            ((FrameworkElement)_host.Children[^1]).Margin = new Thickness();
    }

    private object FindResource(string key) => _owner.FindResource(key);

    private static DynamoInputDescriptor Copy(DynamoInputDescriptor input) => new()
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
    /// <summary>
    /// Without a selection id the button shows the "select element" prompt. Otherwise it shows the
    /// descriptor's Value, which must then be non-null.
    /// </summary>
    private static string SelectionLabel(DynamoInputDescriptor input)
        => string.IsNullOrEmpty(input.SelectionId) ? i18n.GetString("DynamoVault.Input.SelectElement") : input.Value!;

    /// <summary>
    /// Returns true only when every input passes. The values are built on fresh copies, so the
    /// stored descriptors keep only what the selection callbacks wrote, while the returned list
    /// also carries the typed text and check box states.
    /// </summary>
    internal bool TryGetValues(out List<DynamoInputDescriptor> values)
    {
        values = _values.Select(Copy).ToList();
        // The graph is parsed again on each call rather than held from construction.
        var nodes = ((JArray)JObject.Parse(_graph)["Nodes"]!).OfType<JObject>().ToDictionary(x => x.Value<string>("Id")!, StringComparer.OrdinalIgnoreCase);
        var ok = true;
        foreach (var input in values)
        {
            // Only text and check box values are read from the controls; button and combo box
            // values already sit in the copied descriptors.
            if (_editors[input.NodeId] is TextBox text)
                input.Value = text.Text;
            else if (_editors[input.NodeId] is CheckBox box)
                input.Value = (box.IsChecked ?? false).ToString();
            // An empty selection counts as missing only when RequireSelections is set. In that
            // case Normalize is skipped and the "selection required" message is shown instead of
            // the generic invalid message.
            var missing = RequireSelections && DynamoInputValues.IsSelection(input.Kind) && string.IsNullOrEmpty(input.SelectionId);
            var valid = !missing && PersonalToolGraph.Normalize(input, nodes[input.NodeId]);
            _errors[input.NodeId].Text = valid ? "" : missing ? i18n.GetString("DynamoVault.Input.SelectionRequired", input.Name!) : i18n.GetString("DynamoVault.Tools.InvalidValue");
            _errors[input.NodeId].Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
            // Focus goes to the first invalid field only, because ok still reflects the earlier
            // inputs at this point.
            if (!valid && ok) _editors[input.NodeId].Focus();
            ok &= valid;
        }
        return ok;
    }

    private void Browse(DynamoInputDescriptor input, TextBox editor)
    {
        try
        {
            // File inputs open a file chooser for all file types; every other kind reaching here
            // is a directory and gets a folder chooser.
            var path = input.Kind == DynamoInputKind.FilePath
                ? FileDialogHelper.GetOpenFilePath("DynamoVault.Personal.InputFile", FileDialogType.AllFiles, owner: _owner)
                : FileDialogHelper.SelectFolder("DynamoVault.Personal.InputFolder", owner: _owner);
            // A blank result, as when the dialog is cancelled, leaves the typed path as it is.
            if (!string.IsNullOrWhiteSpace(path))
                editor.Text = path;
        }
        catch (Exception ex)
        {
            // Dialog failures are reported to the user rather than passed on to the caller.
            FileDialogHelper.ReportSelectionFailure("DynamoVault.Personal.Input", ex, _owner);
        }
    }

    internal void Reset()
    {
        // Defaults come from the graph itself through ValidateForManagement. First throws if that
        // returns a node id with no stored descriptor.
        foreach (var input in PersonalToolGraph.ValidateForManagement(_graph))
        {
            DynamoInputValues.CopySelection(input, _values.First(value => value.NodeId == input.NodeId));
            // Each control type is refreshed from the default descriptor. Changing the combo box
            // selection also raises its SelectionChanged handler, which writes the choice into the
            // stored descriptor.
            switch (_editors[input.NodeId])
            {
                case TextBox text:
                    text.Text = input.Value;
                    break;
                case CheckBox box:
                    box.IsChecked = bool.TryParse(input.Value, out var value) && value;
                    break;
                case Button button:
                    button.Content = SelectionLabel(input);
                    break;
                case ComboBox combo:
                    var match = (combo.ItemsSource as IEnumerable<DynamoInputChoice>)?.FirstOrDefault(choice => choice.Id == input.SelectionId && choice.DocumentKey == input.DocumentKey);
                    if (match == null && input.Kind != DynamoInputKind.CustomSelection && !string.IsNullOrEmpty(input.SelectionId))
                    {
                        match = new() { Id = input.SelectionId, Name = input.Value, Value = input.Value, DocumentKey = input.DocumentKey, Index = input.SelectedIndex };
                        combo.ItemsSource = new List<DynamoInputChoice> { match };
                    }
                    combo.SelectedItem = match;
                    break;
            }
        }
    }
}
