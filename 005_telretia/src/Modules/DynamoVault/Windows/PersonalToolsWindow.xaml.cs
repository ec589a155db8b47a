/*
 * Runs the personal-tools window: a list of stored tools on the left and a detail editor on the
 * right, both fed from one PersonalToolStore. Reload rebuilds the list from the store and restores
 * the selection. While it does so, the _loading flag mutes the list's selection events.
 * LoadSelection then copies the single selected tool, or blank defaults, into the editor fields
 * and into the _graph, _icon and _inputEditor state. The graph and icon pickers only change that
 * in-memory state, and Save_Click writes it all to the store. Handlers send exceptions to Failure,
 * and file work runs on a background task while ContentGrid is disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using telretia.Core;
using telretia.Core.Helper;
using telretia.UI;
using telretia.UI.Ribbon;
using Autodesk.Revit.UI;

namespace telretia.Modules.DynamoVault.Windows
{
    public partial class PersonalToolsWindow : Window
    {
        /// <summary>
        /// Used only to pass the exporting user to package export.
        /// </summary>
        readonly string _user;
        /// <summary>
        /// The tool being edited. It is null when nothing is selected or more than one item is
        /// selected, and Save then creates a new tool.
        /// </summary>
        PersonalTool _selected;
        /// <summary>
        /// Graph text held by the editor, either the stored copy of the selected tool or a newly
        /// chosen file. Null means there is no graph yet, and Save refuses to continue.
        /// </summary>
        string _graph;
        /// <summary>
        /// Icon bytes held by the editor. Null stands for the standard icon, and DefaultIcon_Click
        /// sets this value.
        /// </summary>
        byte[] _icon;
        /// <summary>
        /// True while Reload rebinds the list, so Selection_Changed and Enabled_Click ignore the
        /// events that the rebinding raises.
        /// </summary>
        bool _loading;
        /// <summary>
        /// LoadInputs rebuilds this whenever the graph changes, and Save_Click reads the input
        /// values from it.
        /// </summary>
        PersonalToolInputEditor _inputEditor;
        /// <summary>
        /// Shared with every input editor the window creates, and disposed when the window closes.
        /// </summary>
        readonly DynamoInputSelectionController _selectionController;
        readonly PersonalToolStore _store = new PersonalToolStore();

        internal PersonalToolsWindow(string user)
        {
            InitializeComponent();
            // The shared styles are merged before any FindResource call, which throws when a key
            // cannot be found. The pack URI is built from this assembly's own name.
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/" + typeof(PersonalToolsWindow).Assembly.GetName().Name +
                                 ";component/UI/Styles/DefaultStyles.xaml", UriKind.Relative)
            });
            StaticWindowHelpers.SetRevitAsOwner(this);
            _user = user;
            // Failure is passed as the error callback so that selection errors reach the same
            // status line and log.
            _selectionController = new DynamoInputSelectionController(this, Failure);
            // On close, the controller is disposed first and then the ribbon is asked to update
            // its state.
            Closed += (_, _) => { _selectionController.Dispose(); RibbonMenu.UpdateRibbonState(); };
            PreviewKeyDown += (_, e) =>
            {
                // Escape closes the window only while ContentGrid is enabled. It cannot close the
                // window during a background graph read, export or import.
                if (e.Key != Key.Escape || !ContentGrid.IsEnabled) return;
                e.Handled = true;
                Close();
            };
            Reload();
        }

        /// <summary>
        /// Rereads all tools from the store and rebinds the list. With selectedIds it restores a
        /// multi-selection by id. Otherwise it selects the tool matching id, falls back to the
        /// first tool, and selects nothing if the store is empty. preserveEditor is passed through
        /// so that an unchanged selection keeps unsaved edits.
        /// </summary>
        void Reload(string id = null, bool preserveEditor = false, IReadOnlyList<string> selectedIds = null)
        {
            _loading = true;
            try
            {
                var tools = _store.Read();
                ToolsList.ItemsSource = tools;
                if (selectedIds == null)
                    ToolsList.SelectedItem = tools
                        .FirstOrDefault(x => x.Id == id) ?? tools.FirstOrDefault();
                else
                    foreach (var tool in tools.Where(tool => selectedIds.Contains(tool.Id)))
                        ToolsList.SelectedItems.Add(tool);
            }
            finally { _loading = false; }
            // Runs once, after the flag is cleared, instead of once per selection event raised
            // while rebinding.
            LoadSelection(preserveEditor);
        }

        void Selection_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_loading) LoadSelection();
        }

        void LoadSelection(bool preserveEditor = false)
        {
            try
            {
                // The previous id is captured before _selected is replaced, for the preserveEditor
                // check below.
                var selectedId = _selected?.Id;
                _selected = ToolsList.SelectedItems.Count == 1 ? ToolsList.SelectedItem as PersonalTool : null;
                // The editor stays usable with no selection, which is the new-tool state, but is
                // disabled for a multi-selection.
                EditorPanel.IsEnabled = ToolsList.SelectedItems.Count <= 1;
                // Moving needs a single selection. Up is off for the first item and Down for the
                // last.
                MoveUpButton.IsEnabled = _selected != null && ToolsList.SelectedIndex > 0;
                MoveDownButton.IsEnabled = _selected != null && ToolsList.SelectedIndex < ToolsList.Items.Count - 1;
                RemoveToolsButton.IsEnabled = ToolsList.SelectedItems.Count > 0;
                // If the same tool is still selected after a reload, return before the fields are
                // reset so unsaved edits survive. The button states above are refreshed either
                // way.
                if (preserveEditor && _selected?.Id == selectedId) return;
                _graph = null;
                _icon = null;
                _inputEditor = null;
                InputsPanel.Children.Clear();
                DetailHeading.Text = i18n.GetString(
                    ToolsList.SelectedItems.Count > 1 ? "DynamoVault.Tools.MultipleSelection"
                    : _selected == null ? "DynamoVault.Tools.NewTool" : "DynamoVault.Tools.Details");
                // From here the fields are reset. A new tool defaults to showing the input window,
                // Dialog watch output, and both scopes checked.
                ShowInputWindowBox.IsChecked = _selected?.ShowInputWindow ?? true;
                // The combo index maps directly onto the PersonalToolWatchOutput value, following
                // the item order None, Dialog. Save_Click casts the index back the same way.
                WatchOutputBox.SelectedIndex = (int)(_selected?.WatchOutput ?? PersonalToolWatchOutput.Dialog);
                NameBox.Text = _selected?.Name ?? "";
                PanelNameBox.Text = _selected?.PanelName ?? "";
                ProjectsBox.IsChecked = _selected?.Projects ?? true;
                FamiliesBox.IsChecked = _selected?.Families ?? true;
                NameError.Visibility = PanelNameError.Visibility = ScopeError.Visibility = Visibility.Collapsed;
                GraphText.Text = _selected == null ? i18n.GetString("DynamoVault.Tools.NoGraph")
                    : i18n.GetString("DynamoVault.Tools.StoredCopy");
                OriginText.Text = string.IsNullOrWhiteSpace(_selected?.ExportedBy) ? ""
                    : i18n.GetString("DynamoVault.Tools.Origin", _selected.ExportedBy, _selected.ExportedUtc);
                if (_selected != null)
                {
                    _graph = _store.Graph(_selected);
                    // A failing icon read is only logged and leaves _icon null, so the standard
                    // icon shows. A failing graph read goes to the outer catch and Failure
                    // instead.
                    try { _icon = _store.Icon(_selected); }
                    catch (Exception exception)
                    {
                        Logger.Write("Personal tool icon unavailable in editor; using the standard icon.", LogLevel.Warning, memberName:"LoadSelection");
                        Logger.Write(exception, LogLevel.Warning, memberName:"LoadSelection");
                    }
                }
                IconPreview.Source = _icon == null ? null : PersonalToolIcons.Load(_icon);
                LoadInputs();
                EditorScrollViewer.ScrollToHome();
            }
            catch (Exception exception) { Failure(exception); }
        }

        /// <summary>
        /// Clearing the selection sets _selected to null. The editor then shows blank defaults, and
        /// Save creates a new tool with a fresh id.
        /// </summary>
        void Add_Click(object sender, RoutedEventArgs e)
        {
            ToolsList.UnselectAll();
            LoadSelection();
            NameBox.Focus();
        }

        /// <summary>
        /// The checkbox is bound one way, so a click does not change the tool object. The new state
        /// is read from the checkbox, written to the store, and the list is reloaded from the
        /// store.
        /// </summary>
        void Enabled_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks that arrive during a reload and checkboxes whose data context is not
            // a tool.
            if (_loading || (sender as FrameworkElement)?.DataContext is not PersonalTool tool) return;
            // Ids are captured before the reload replaces the list items, so the same tools can be
            // selected again afterwards.
            var selectedIds = ToolsList.SelectedItems.Cast<PersonalTool>().Select(item => item.Id).ToList();
            try
            {
                var enabled = ((System.Windows.Controls.CheckBox)sender).IsChecked == true;
                _store.SetEnabled(tool, enabled);
                Reload(preserveEditor: true, selectedIds: selectedIds);
                StatusText.Text = enabled ? i18n.GetString("DynamoVault.Tools.EnabledStatus", tool.Name)
                    : i18n.GetString("DynamoVault.Tools.DisabledStatus", tool.Name);
            }
            catch (Exception exception)
            {
                // On failure the list is still reloaded, so the checkbox returns to the stored
                // state. If that reload also fails, its error is reported first and then the
                // original one.
                try { Reload(preserveEditor: true, selectedIds: selectedIds); }
                catch (Exception refreshException) { Failure(refreshException); }
                Failure(exception);
            }
        }
        void MoveUp_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);
        void MoveDown_Click(object sender, RoutedEventArgs e) => MoveSelected(1);
        /// <summary>
        /// direction is -1 for up and 1 for down. The store receives the current list order as ids.
        /// The reload reselects the moved tool by id and keeps the editor contents.
        /// </summary>
        void MoveSelected(int direction)
        {
            if (_selected == null) return;
            try
            {
                var selectedId = _selected.Id;
                _store.Move(_selected, direction, ToolsList.Items.Cast<PersonalTool>().Select(tool=>tool.Id).ToList());
                Reload(selectedId, preserveEditor:true);
                ToolsList.ScrollIntoView(ToolsList.SelectedItem);
                StatusText.Text = i18n.GetString("DynamoVault.Tools.OrderSaved");
            }
            catch (Exception exception) { Failure(exception); }
        }
        void Remove_Click(object sender, RoutedEventArgs e)
        {
            var tools = ToolsList.SelectedItems.Cast<PersonalTool>().ToList();
            if (tools.Count == 0) return;
            // Removes every selected tool in one store call. Reload then selects the first
            // remaining tool, or shows the new-tool editor when none remain.
            try { _store.Remove(tools); Reload(); StatusText.Text = i18n.GetString("DynamoVault.Tools.RemovedCount", tools.Count); }
            catch (Exception exception) { Failure(exception); }
        }

        /// <summary>
        /// Rebuilds the inputs section from _graph. Without a graph the compatibility line is
        /// empty. With a compatible graph it uses the unchecked wording when no allowed versions
        /// are known for this Revit major version, and otherwise the compatible wording. An
        /// incompatible graph lists the allowed versions.
        /// </summary>
        void LoadInputs()
        {
            InputsPanel.Children.Clear();
            _inputEditor = null;
            var version = _graph == null ? "" : PersonalToolGraph.GetDynamoVersion(_graph);
            var versions = DynamoVaultImportService.GetAllowedDynamoVersionsForCurrentRevitMajor();
            CompatibilityText.Text = _graph == null ? ""
                : PersonalToolGraph.IsCompatibleWithCurrentRevit(version)
                    ? i18n.GetString(versions.Count == 0 ? "DynamoVault.Tools.UncheckedVersion"
                        : "DynamoVault.Tools.CompatibleVersion", version, Globals.RevitVersionNumber)
                    : i18n.GetString("DynamoVault.IncompatibleDynamoVersion",
                        version, string.Join(", ", versions));
            // Inputs read from the graph are merged with the selected tool's saved values, so
            // stored defaults appear in the editor. A new tool merges with an empty list.
            var descriptors = _graph == null
                ? new List<DynamoInputDescriptor>()
                : PersonalToolGraph.Merge(PersonalToolGraph.ValidateForManagement(_graph),
                    _selected?.Values ?? new List<DynamoInputDescriptor>());
            // Without a graph no input editor exists, and Save_Click stops at its graph check.
            if (_graph != null)
                _inputEditor = new PersonalToolInputEditor(this, InputsPanel, _graph, descriptors)
                {
                    Selections = _selectionController
                };
            // The option can be changed only when the graph has inputs, but its checked value is
            // saved either way.
            ShowInputWindowBox.IsEnabled = descriptors.Count > 0;
            InputsHint.Text = i18n.GetString(_graph == null ? "DynamoVault.Tools.NoGraph" : "DynamoVault.Tools.NoInputs");
            // The hint wording depends on whether a graph exists, and the hint shows only when
            // there are no inputs.
            InputsHint.Visibility = descriptors.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Reads and validates the chosen file off the UI thread. Only after validation succeeds
        /// are _graph and the inputs replaced. Nothing is stored until Save.
        /// </summary>
        async void Graph_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = FileDialogHelper.GetOpenFilePath("DynamoVault.Personal.Graph", FileDialogType.DynFile, owner: this);
                if (string.IsNullOrWhiteSpace(path)) return;
                ContentGrid.IsEnabled = false;
                var graph = await TelretiaRuntime.Track(Task.Run(() =>
                {
                    var value = TextFileHelper.ReadTextStrictly(path);
                    PersonalToolGraph.Validate(value);
                    return value;
                }, TelretiaRuntime.Cancellation));
                // The window may have closed while the task ran, in which case the result is
                // dropped.
                if (!IsVisible) return;
                _graph = graph;
                LoadInputs();
                GraphText.Text = Path.GetFileName(path);
                // The name is filled only when empty, so choosing Walls.dyn gives Walls.
                if (string.IsNullOrWhiteSpace(NameBox.Text)) NameBox.Text = Path.GetFileNameWithoutExtension(path);
            }
            catch (Exception exception) { Failure(exception); }
            finally { ContentGrid.IsEnabled = true; }
        }
        void Icon_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = FileDialogHelper.GetOpenFilePath("DynamoVault.Personal.Icon", FileDialogType.ImageFile, owner: this);
                if (string.IsNullOrWhiteSpace(path)) return;
                // Files over 2 * 1024 * 1024 = 2,097,152 bytes are rejected before reading.
                if (new FileInfo(path).Length > 2 * 1024 * 1024) throw new PersonalToolException("DynamoVault.Tools.IconInvalid");
                // The normalized bytes are kept for the preview and stored only by Save.
                _icon = PersonalToolIcons.Normalize(File.ReadAllBytes(path));
                IconPreview.Source = PersonalToolIcons.Load(_icon);
            }
            catch (Exception exception) { Failure(exception); }
        }

        /// <summary>
        /// Clears the custom icon, so Save passes null to PutIcon.
        /// </summary>
        void DefaultIcon_Click(object sender, RoutedEventArgs e) { _icon = null; IconPreview.Source = null; }

        /// <summary>
        /// All three field checks run before returning, so every field error shows at once.
        /// </summary>
        void Save_Click(object sender, RoutedEventArgs e)
        {
            NameError.Text = i18n.GetString("DynamoVault.Tools.NameRequired");
            NameError.Visibility = PersonalToolStore.IsValidName(NameBox.Text.Trim()) ? Visibility.Collapsed : Visibility.Visible;
            PanelNameError.Text = i18n.GetString("DynamoVault.Tools.PanelNameInvalid");
            PanelNameError.Visibility = PersonalToolStore.IsValidPanelName(PanelNameBox.Text.Trim()) ? Visibility.Collapsed : Visibility.Visible;
            ScopeError.Text = i18n.GetString("DynamoVault.Tools.ScopeRequired");
            ScopeError.Visibility = ProjectsBox.IsChecked == true || FamiliesBox.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
            if (NameError.IsVisible || PanelNameError.IsVisible || ScopeError.IsVisible) return;
            try
            {
                if (_graph == null) throw new PersonalToolException("DynamoVault.Tools.NoGraph");
                // A false result from TryGetValues stops the save without a status message.
                if (_inputEditor == null || !_inputEditor.TryGetValues(out var values)) return;
                // The graph counts as changed for a new tool, or when the hash of its UTF-8 bytes
                // differs from the stored GraphHash. Only a changed graph is scanned for Python.
                bool graphChanged = _selected==null || _selected.GraphHash!=PersonalToolStore.Hash(System.Text.Encoding.UTF8.GetBytes(_graph));
                if(graphChanged && new DynamoGraphValidator().Validate(_graph).ContainsPython){
                    var warning=new telretiaDialog(telretia.Core.i18n.GetString("DynamoVault.PythonWarningTitle"),"DynamoVault.PersonalTools.Python",TaskDialogIcon.TaskDialogIconWarning){
                        Owner=this,
                        MainInstruction=telretia.Core.i18n.GetString("DynamoVault.PythonWarningInstruction"),
                        MainContent=telretia.Core.i18n.GetString("DynamoVault.PythonWarningContent", NameBox.Text.Trim()),
                        CommonButtons=TaskDialogCommonButtons.Yes|TaskDialogCommonButtons.No
                    };
                    // Any answer but Yes cancels the save.
                    if(warning.Show()!=TaskDialogResult.Yes)return;
                }
                // Edits go to a copy of the selected tool, and Save receives both the copy and the
                // original. A new tool gets a Guid id in "N" format, which is 32 hex digits with
                // no hyphens.
                var tool = _selected != null ? PersonalToolStore.Copy(_selected) : new PersonalTool
                {
                    Id = Guid.NewGuid().ToString("N")
                };
                tool.Name = NameBox.Text.Trim();
                tool.PanelName = PanelNameBox.Text.Trim();
                tool.Projects = ProjectsBox.IsChecked == true;
                tool.Families = FamiliesBox.IsChecked == true;
                // PutGraph and PutIcon store the content and return the hashes the tool keeps.
                tool.GraphHash = _store.PutGraph(_graph);
                tool.IconHash = _store.PutIcon(_icon);
                tool.Values = values;
                tool.ShowInputWindow = ShowInputWindowBox.IsChecked == true;
                tool.WatchOutput = (PersonalToolWatchOutput)WatchOutputBox.SelectedIndex;
                _store.Save(tool, _selected);
                // Reloads with the saved tool's id so it stays selected.
                Reload(tool.Id);
                StatusText.Text = i18n.GetString("DynamoVault.Tools.Saved", tool.Name);
            }
            catch (Exception exception) { Failure(exception); }
        }

        /// <summary>
        /// Exports the selected tools, or all tools when none are selected. They are read fresh
        /// from the store in store order, and the first tool's name suggests the file name.
        /// </summary>
        async void Export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedIds = ToolsList.SelectedItems.Cast<PersonalTool>().Select(tool => tool.Id).ToList();
                var tools = _store.Read().Where(tool => selectedIds.Count == 0 || selectedIds.Contains(tool.Id)).ToList();
                if (tools.Count == 0) throw new PersonalToolException("DynamoVault.Tools.Empty");
                var path = FileDialogHelper.GetSaveFilePath("DynamoVault.Personal.Export", FileDialogType.ZipFile,
                    defaultFileName: PersonalToolPackage.SuggestFileName(tools[0].Name), owner: this);
                if (string.IsNullOrWhiteSpace(path)) return;
                ContentGrid.IsEnabled = false;
                await TelretiaRuntime.Track(Task.Run(() => PersonalToolPackage.Export(path, tools, _user), TelretiaRuntime.Cancellation));
                if (!IsVisible) return;
                Logger.Write($"Personal Dynamo tool package exported. Tools: {tools.Count}.");
                StatusText.Text = i18n.GetString("DynamoVault.Tools.Exported", tools.Count, Path.GetFileName(path));
            }
            catch (Exception exception) { Failure(exception); }
            finally { ContentGrid.IsEnabled = true; }
        }

        /// <summary>
        /// Reads the package in the background and asks once for confirmation, showing the exporter
        /// and export time. It then asks update, copy or skip for each tool whose id already
        /// exists. Cancelling any conflict dialog ends the import before package.Import runs. Tools
        /// without a conflict get no entry in choices.
        /// </summary>
        async void Import_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = FileDialogHelper.GetOpenFilePath("DynamoVault.Personal.Import", FileDialogType.ZipFile, owner: this);
                if (string.IsNullOrWhiteSpace(path)) return;
                ContentGrid.IsEnabled = false;
                var package = await TelretiaRuntime.Track(Task.Run(()
                    => PersonalToolPackage.Read(path), TelretiaRuntime.Cancellation));
                if (!IsVisible) return;
                // This snapshot decides which tools conflict, and the same snapshot is passed to
                // Import.
                var snapshot = _store.Read();
                var choices = new Dictionary<string, PersonalToolImportChoice>();
                var confirmation = new telretiaDialog(i18n.GetString("DynamoVault.Tools.Import"),"DynamoVault.PersonalTools.Package", TaskDialogIcon.TaskDialogIconWarning)
                {
                    Owner=this,
                    MainInstruction=i18n.GetString("DynamoVault.Tools.Origin", package.ExportedBy, package.ExportedUtc),
                    MainContent=i18n.GetString("DynamoVault.Tools.ImportConfirmation", package.Tools.Count),
                    CommonButtons=TaskDialogCommonButtons.Yes|TaskDialogCommonButtons.No
                };
                if (confirmation.Show() != TaskDialogResult.Yes) return;
                foreach (var incoming in package.Tools.Where(x => snapshot.Any(t => t.Id == x.Tool.Id)))
                {
                    var dialog=new telretiaDialog(i18n.GetString("DynamoVault.Tools.Import"),"DynamoVault.PersonalTools.Conflict",TaskDialogIcon.TaskDialogIconNone){
                        Owner=this,MainInstruction=incoming.Tool.Name,MainContent=i18n.GetString("DynamoVault.Tools.ImportConflict"),CommonButtons=TaskDialogCommonButtons.Cancel};
                    dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,i18n.GetString("DynamoVault.Tools.Update"));
                    dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,i18n.GetString("DynamoVault.Tools.Copy"));
                    dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3,i18n.GetString("DynamoVault.Tools.Skip"));
                    var result=dialog.Show();
                    if(result!=TaskDialogResult.CommandLink1&&result!=TaskDialogResult.CommandLink2&&result!=TaskDialogResult.CommandLink3)return;
                    choices[incoming.Tool.Id]=result==TaskDialogResult.CommandLink1?PersonalToolImportChoice.Update:result==TaskDialogResult.CommandLink2?PersonalToolImportChoice.Copy:PersonalToolImportChoice.Skip;
                }
                // The number returned by Import is what the status line and log report.
                var count = package.Import(choices, snapshot);
                Reload();
                Logger.Write($"Personal Dynamo tool package imported. Tools: {count}.");
                StatusText.Text = i18n.GetString("DynamoVault.Tools.Imported", count);
            }
            catch (Exception exception) { Failure(exception); }
            finally { ContentGrid.IsEnabled = true; }
        }

        /// <summary>
        /// A PersonalToolException message is shown as it is and logged as a warning with its key.
        /// Other errors show a generic message. Data exceptions are logged through
        /// DynamoGraphValidator, and all remaining errors are logged as errors along with the
        /// exception.
        /// </summary>
        void Failure(Exception exception)
        {
            StatusText.Text = exception is PersonalToolException ? exception.Message : i18n.GetString("DynamoVault.Tools.Failed");
            if (exception is PersonalToolException personalToolException)
                Logger.Write("Personal Dynamo tool management rejected the request. Reason: " + personalToolException.Key, LogLevel.Warning);
            else if (DynamoGraphValidator.IsDataException(exception))
                DynamoGraphValidator.LogDataFailure(exception, "Personal Dynamo tool management");
            else
            {
                Logger.Write("Personal Dynamo tool management failed.", LogLevel.Error);
                Logger.Write(exception, LogLevel.Error);
            }
        }
    }
}
