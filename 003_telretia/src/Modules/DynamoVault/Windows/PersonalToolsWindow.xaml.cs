/*
 * Lists the personal tools held by PersonalToolStore, edits the one selected, and writes every
 * change back to the store before rebuilding the list from it. Reload rebinds the list and
 * restores the selection while _loading mutes selection events. It then calls LoadSelection, which
 * fills the form and the working _graph and _icon, and LoadInputs, which builds the input editor
 * from that graph. Save combines those working values with the form, so a graph or icon picked
 * since the last selection change is what gets stored. Graph reads, exports and imports run on
 * background tasks with ContentGrid disabled, and every error goes to Failure, which reports it in
 * StatusText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using telretia.Core;
using telretia.Core.Helper;
using telretia.UI;
using telretia.UI.Ribbon;

namespace telretia.Modules.DynamoVault.Windows
{
    public partial class PersonalToolsWindow : Window
    {
        /// <summary>
        /// One store instance serves the whole window; every read and write goes through it.
        /// </summary>
        private readonly PersonalToolStore _store = new PersonalToolStore();
        /// <summary>
        /// Used here only to stamp exported packages.
        /// </summary>
        private readonly string _user;
        /// <summary>
        /// The tool shown in the editor. It is null when nothing is selected and also when several
        /// tools are selected; the null case doubles as the new-tool state.
        /// </summary>
        private PersonalTool _selected;
        /// <summary>
        /// Working graph text: loaded from the store on selection and replaced by Graph_Click. Null
        /// means no graph, which blocks saving and input editing.
        /// </summary>
        private string _graph;
        /// <summary>
        /// Working icon bytes. Null means the standard icon, both in the preview and when passed to
        /// PutIcon on save.
        /// </summary>
        private byte[] _icon;
        /// <summary>
        /// True while Reload rebinds the list, so Selection_Changed and Enabled_Click ignore the
        /// events raised during that rebinding.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Null whenever there is no graph; Save needs it to collect input values.
        /// </summary>
        private PersonalToolInputEditor _inputEditor;
        /// <summary>
        /// Created once with Failure as its error callback and handed to every input editor. It is
        /// disposed when the window closes.
        /// </summary>
        private readonly DynamoInputSelectionController _selectionController;

        internal PersonalToolsWindow(string user)
        {
            InitializeComponent();
            this.SetRevitAsOwner();
            _user = user;
            _selectionController = new DynamoInputSelectionController(this, Failure);
            // On close, release the selection controller and refresh the ribbon so it reflects the
            // tools as stored.
            Closed += delegate
            {
                _selectionController.Dispose();
                RibbonMenu.UpdateRibbonState();
            };
            // Escape closes the window, except while ContentGrid is disabled during a background
            // read, export or import.
            PreviewKeyDown += delegate(object sender, System.Windows.Input.KeyEventArgs args)
            {
                if (args.Key != System.Windows.Input.Key.Escape
                    || !ContentGrid.IsEnabled)
                {
                    return;
                }
                args.Handled = true;
                Close();
            };
            Reload();
        }

        /// <summary>
        /// Rereads all tools and rebinds the list, always matching selection by Id rather than by
        /// object. With selectedIds, that whole set is reselected; otherwise the tool with id is
        /// selected, falling back to the first tool, or to none when the store is empty.
        /// </summary>
        private void Reload(string id = null, bool preserveEditor = false, IReadOnlyList<string> selectedIds = null)
        {
            _loading = true;
            try
            {
                var tools = _store.Read();
                ToolsList.ItemsSource = tools;
                if (selectedIds == null)
                {
                    // For example, an id that is missing or null selects the first tool. An empty
                    // list selects nothing, which leaves the editor in the new-tool state.
                    ToolsList.SelectedItem = tools.FirstOrDefault(x => x.Id == id)
                        ?? tools.FirstOrDefault();
                }
                else
                {
                    // Ids that no longer exist are skipped. If none survive, nothing is selected.
                    foreach (var tool in tools.Where(tool => selectedIds.Contains(tool.Id)))
                    {
                        ToolsList.SelectedItems.Add(tool);
                    }
                }
            }
            finally
            {
                // Cleared in finally so a failing Read cannot leave selection events muted for
                // good.
                _loading = false;
            }
            // Called explicitly because the selection events raised above were ignored.
            LoadSelection(preserveEditor);
        }

        private void Selection_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_loading) LoadSelection();
        }

        private void LoadSelection(bool preserveEditor = false)
        {
            try
            {
                var previousId = _selected?.Id;
                // The editor binds to a tool only when exactly one is selected.
                _selected = ToolsList.SelectedItems.Count == 1
                    ? ToolsList.SelectedItem as PersonalTool
                    : null;
                // The editor stays usable with no selection (new tool) or one selection, and is
                // disabled for two or more.
                EditorPanel.IsEnabled = ToolsList.SelectedItems.Count <= 1;
                // For example, with three tools and the last one selected, Up is enabled and Down
                // is disabled.
                MoveUpButton.IsEnabled = _selected != null && ToolsList.SelectedIndex > 0;
                MoveDownButton.IsEnabled = _selected != null
                    && ToolsList.SelectedIndex < ToolsList.Items.Count - 1;
                RemoveToolsButton.IsEnabled = ToolsList.SelectedItems.Count > 0;
                // After a toggle or a move of the same tool, only the button states are refreshed.
                // Unsaved form text, graph and icon stay, though _selected now points at the
                // reloaded object.
                if (preserveEditor && _selected?.Id == previousId) return;
                // Reset the working state before loading the newly selected tool.
                _graph = null;
                _icon = null;
                _inputEditor = null;
                InputsPanel.Children.Clear();
                DetailHeading.Text = ToolsList.SelectedItems.Count > 1 ? i18n.GetString("DynamoVault.Tools.MultipleSelection")
                    : _selected == null ? i18n.GetString("DynamoVault.Tools.NewTool")
                    : i18n.GetString("DynamoVault.Tools.Details");
                // Defaults for a new tool: show the input window, show watch output in a dialog,
                // and allow both scopes.
                ShowInputWindowBox.IsChecked = _selected?.ShowInputWindow ?? true;
                // The enum value is used directly as the combo index, so this relies on its
                // numbers matching the item order None, Dialog.
                WatchOutputBox.SelectedIndex = (int)(_selected?.WatchOutput ?? PersonalToolWatchOutput.Dialog);
                NameBox.Text = _selected?.Name ?? "";
                PanelNameBox.Text = _selected?.PanelName ?? "";
                ProjectsBox.IsChecked = _selected?.Projects ?? true;
                FamiliesBox.IsChecked = _selected?.Families ?? true;
                NameError.Visibility = PanelNameError.Visibility = ScopeError.Visibility = Visibility.Collapsed;
                GraphText.Text = _selected == null
                    ? i18n.GetString("DynamoVault.Tools.NoGraph")
                    : i18n.GetString("DynamoVault.Tools.StoredCopy");
                // The origin line appears only for tools that carry an exporter name.
                OriginText.Text = string.IsNullOrWhiteSpace(_selected?.ExportedBy)
                    ? "" : i18n.GetString("DynamoVault.Tools.Origin", _selected.ExportedBy,
                        _selected.ExportedUtc);
                if (_selected != null)
                {
                    // A failing graph read goes to the outer catch. An unreadable icon is only
                    // logged and leaves _icon null, so the preview stays empty and a later save
                    // passes null.
                    _graph = _store.Graph(_selected);
                    try { _icon = _store.Icon(_selected); }
                    catch (Exception exception)
                    {
                        Logger.Write("Personal tool icon unavailable in editor; using the standard icon.",
                            LogLevel.Warning);
                        Logger.Write(exception, LogLevel.Warning);
                    }
                }
                IconPreview.Source = _icon == null ? null : PersonalToolIcons.Load(_icon);
                // Uses the _graph and _selected that were just set.
                LoadInputs();
                // Start at the first field so the newly loaded tool is seen from the top.
                EditorScrollViewer.ScrollToHome();
            }
            catch (Exception exception) { Failure(exception); }
        }

        /// <summary>
        /// Clearing the selection makes _selected null, so the form resets to new-tool defaults and
        /// Save will create a fresh Id.
        /// </summary>
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            ToolsList.UnselectAll();
            LoadSelection();
            NameBox.Focus();
        }

        /// <summary>
        /// The checkbox is bound OneWay, so a click changes nothing on the tool itself; the new
        /// state goes to the store and the reload rebinds the box. Ids are captured before the
        /// reload so a multi-selection survives it.
        /// </summary>
        private void Enabled_Click(object sender, RoutedEventArgs e)
        {
            if (_loading || (sender as FrameworkElement)?.DataContext is not PersonalTool tool)
                return;
            var selectedIds = ToolsList.SelectedItems.Cast<PersonalTool>()
                .Select(item => item.Id)
                .ToList();
            try
            {
                // By the time Click fires, the box already shows the toggled value.
                var enabled = ((CheckBox)sender).IsChecked == true;
                _store.SetEnabled(tool, enabled);
                Reload(preserveEditor: true, selectedIds: selectedIds);
                StatusText.Text = i18n.GetString(enabled
                    ? "DynamoVault.Tools.EnabledStatus"
                    : "DynamoVault.Tools.DisabledStatus", tool.Name);
            }
            catch (Exception exception)
            {
                // On failure, reload anyway so the box returns to the stored state, then report
                // the original error. A failing reload is reported as well.
                try { Reload(preserveEditor: true, selectedIds: selectedIds); }
                catch (Exception reloadException) { Failure(reloadException); }
                Failure(exception);
            }
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);

        private void MoveDown_Click(object sender, RoutedEventArgs e) => MoveSelected(1);

        /// <summary>
        /// direction is -1 for up and +1 for down. The store receives the current on-screen order
        /// of Ids alongside it.
        /// </summary>
        private void MoveSelected(int direction)
        {
            if (_selected == null)
            {
                return;
            }
            try
            {
                var id = _selected.Id;
                _store.Move(_selected, direction, ToolsList.Items.Cast<PersonalTool>()
                    .Select(tool => tool.Id)
                    .ToList());
                // Reselect the moved tool by Id and keep unsaved edits, because it is the same
                // tool.
                Reload(id, true);
                // Keeps the moved tool visible after the list is rebuilt.
                ToolsList.ScrollIntoView(ToolsList.SelectedItem);
                StatusText.Text = i18n.GetString("DynamoVault.Tools.OrderSaved");
            }
            catch (Exception exception) { Failure(exception); }
        }

        /// <summary>
        /// Removes every selected tool in one store call, without asking first. Reload then selects
        /// the first remaining tool.
        /// </summary>
        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            var selectedTools = ToolsList.SelectedItems.Cast<PersonalTool>().ToList();
            if (selectedTools.Count == 0)
            {
                return;
            }
            try
            {
                _store.Remove(selectedTools);
                Reload();
                // The count comes from the list taken before removal.
                StatusText.Text = i18n.GetString("DynamoVault.Tools.RemovedCount",
                    selectedTools.Count);
            }
            catch (Exception exception) { Failure(exception); }
        }

        private void LoadInputs()
        {
            InputsPanel.Children.Clear();
            _inputEditor = null;
            // The version is empty when there is no graph.
            var version = _graph == null ? ""
                : PersonalToolGraph.GetDynamoVersion(_graph);
            var supportedVersions = DynamoVaultImportService.GetAllowedDynamoVersionsForCurrentRevitMajor();
            // Four outcomes: no text without a graph; "unchecked" when the graph counts as
            // compatible but no supported versions are listed; "compatible" otherwise; and for an
            // incompatible graph, a message listing the supported versions joined with ", ".
            CompatibilityText.Text = _graph == null ? "" : PersonalToolGraph
                .IsCompatibleWithCurrentRevit(version)
                ? i18n.GetString(supportedVersions.Count == 0 ? "DynamoVault.Tools.UncheckedVersion"
                    : "DynamoVault.Tools.CompatibleVersion", version, Globals.RevitVersionNumber)
                : i18n.GetString("DynamoVault.IncompatibleDynamoVersion",
                    version, string.Join(", ", supportedVersions));
            // The graph's inputs are merged with the values saved on the selected tool. A new tool
            // merges against an empty list, and a newly picked graph still merges against the old
            // tool's values.
            var descriptors = _graph == null
                ? new List<DynamoInputDescriptor>()
                : PersonalToolGraph.Merge(
                    PersonalToolGraph.ValidateForManagement(_graph),
                    _selected?.Values ?? new List<DynamoInputDescriptor>());
            if (_graph != null)
            {
                // The editor is built only when there is a graph. It renders into InputsPanel and
                // shares the window's selection controller.
                _inputEditor = new PersonalToolInputEditor(this, InputsPanel, _graph, descriptors)
                {
                    Selections = _selectionController,
                };
            }
            // The checkbox can be changed only when the graph has inputs, but its value is saved
            // either way.
            ShowInputWindowBox.IsEnabled = descriptors.Count > 0;
            // The text depends on whether there is a graph, but it is shown only when there are no
            // inputs.
            InputsHint.Text = i18n.GetString(
                _graph == null ? "DynamoVault.Tools.NoGraph" : "DynamoVault.Tools.NoInputs");
            InputsHint.Visibility = descriptors.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A file dialog failure is reported and ends the click on its own. Reading and validating
        /// run off the UI thread, and a failed validation leaves _graph unchanged.
        /// </summary>
        private async void Graph_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string path;
                try
                {
                    path = FileDialogHelper.GetOpenFilePath(
                        "DynamoVault.Personal.Graph",
                        FileDialogType.DynFile,
                        "",
                        this);
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        return;
                    }
                }
                catch (Exception exception)
                {
                    Failure(exception);
                    return;
                }
                ContentGrid.IsEnabled = false;
                var graph = await TelretiaRuntime.Track(Task.Run(() =>
                {
                    var currentGraph = TextFileHelper.ReadTextStrictly(path);
                    PersonalToolGraph.Validate(currentGraph);
                    return currentGraph;
                }, TelretiaRuntime.Cancellation));
                // If the window closed while the task ran, the controls are no longer updated.
                if (!IsVisible)
                {
                    return;
                }
                // Only the working state changes here; nothing reaches the store until Save.
                _graph = graph;
                LoadInputs();
                GraphText.Text = Path.GetFileName(path);
                if (string.IsNullOrWhiteSpace(NameBox.Text))
                {
                    // The name is filled only when empty. For example, "Walls.dyn" gives "Walls".
                    NameBox.Text = Path.GetFileNameWithoutExtension(path);
                }
            }
            catch (Exception exception) { Failure(exception); }
            finally { ContentGrid.IsEnabled = true; }
        }

        private void Icon_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string path;
                try
                {
                    path = FileDialogHelper.GetOpenFilePath(
                        "DynamoVault.Personal.Icon",
                        FileDialogType.ImageFile,
                        "",
                        this);
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        return;
                    }
                }
                catch (Exception exception)
                {
                    Failure(exception);
                    return;
                }
                // Files larger than 2097152 bytes (2 MiB) are rejected before reading. A
                // PersonalToolException lets Failure show its message.
                if (new FileInfo(path).Length > 2097152L)
                {
                    throw new PersonalToolException("DynamoVault.Tools.IconInvalid");
                }
                // The normalized bytes are what the preview shows and what Save stores.
                _icon = PersonalToolIcons.Normalize(File.ReadAllBytes(path));
                IconPreview.Source = PersonalToolIcons.Load(_icon);
            }
            catch (Exception exception) { Failure(exception); }
        }

        /// <summary>
        /// Switches back to the standard icon; the stored tool changes only on Save.
        /// </summary>
        private void DefaultIcon_Click(object sender, RoutedEventArgs e)
        {
            _icon = null;
            IconPreview.Source = null;
        }

        /// <summary>
        /// All three field checks run before returning, so every error shows at once.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            NameError.Text = i18n.GetString("DynamoVault.Tools.NameRequired");
            NameError.Visibility = PersonalToolStore.IsValidName(NameBox.Text.Trim())
                ? Visibility.Collapsed : Visibility.Visible;
            PanelNameError.Text = i18n.GetString("DynamoVault.Tools.PanelNameInvalid");
            PanelNameError.Visibility = PersonalToolStore.IsValidPanelName(PanelNameBox.Text.Trim())
                ? Visibility.Collapsed : Visibility.Visible;
            ScopeError.Text = i18n.GetString("DynamoVault.Tools.ScopeRequired");
            ScopeError.Visibility = ProjectsBox.IsChecked == true || FamiliesBox.IsChecked == true
                ? Visibility.Collapsed : Visibility.Visible;
            if (NameError.IsVisible || PanelNameError.IsVisible || ScopeError.IsVisible)
            {
                return;
            }
            try
            {
                if (_graph == null)
                {
                    throw new PersonalToolException("DynamoVault.Tools.NoGraph");
                }
                // If the input editor cannot supply values, the save stops without writing
                // anything.
                if (_inputEditor == null
                    || !_inputEditor.TryGetValues(out var existingInputs))
                {
                    return;
                }
                // The Python check runs only for a new tool or a changed graph, so resaving an
                // unchanged tool does not ask again. The hashes match only if GraphHash came from
                // this same Hash over the graph's UTF-8 bytes.
                if (_selected == null || _selected.GraphHash
                        != PersonalToolStore.Hash(System.Text.Encoding.UTF8.GetBytes(_graph)))
                {
                    var validation = new DynamoGraphValidator().Validate(_graph);
                    if (validation.ContainsPython)
                    {
                        var dialog = new telretiaDialog(
                            i18n.GetString("DynamoVault.PythonWarningTitle"),
                            "DynamoVault.PersonalTools.Python",
                            TaskDialogIcon.TaskDialogIconWarning)
                        {
                            Owner = this,
                            MainInstruction = i18n.GetString("DynamoVault.PythonWarningInstruction"),
                            MainContent = i18n.GetString(
                                "DynamoVault.PythonWarningContent",
                                NameBox.Text.Trim()),
                            CommonButtons = TaskDialogCommonButtons.Yes
                                | TaskDialogCommonButtons.No,
                        };
                        // Any answer other than Yes cancels the save before anything is stored.
                        if (dialog.Show() != TaskDialogResult.Yes)
                        {
                            return;
                        }
                    }
                }
                // A new tool gets a fresh Id of 32 hex digits ("N" format has no hyphens). An
                // existing tool is edited through Copy, and _selected is passed to Save next to
                // it.
                var tool = _selected == null ? new PersonalTool { Id = Guid.NewGuid().ToString("N") }
                    : PersonalToolStore.Copy(_selected);
                tool.Name = NameBox.Text.Trim();
                tool.PanelName = PanelNameBox.Text.Trim();
                tool.Projects = ProjectsBox.IsChecked == true;
                tool.Families = FamiliesBox.IsChecked == true;
                // Graph and icon are stored first and their hashes recorded on the tool; Save then
                // writes the tool.
                tool.GraphHash = _store.PutGraph(_graph);
                tool.IconHash = _store.PutIcon(_icon);
                tool.Values = existingInputs;
                tool.ShowInputWindow = ShowInputWindowBox.IsChecked == true;
                tool.WatchOutput = (PersonalToolWatchOutput)WatchOutputBox.SelectedIndex;
                _store.Save(tool, _selected);
                // Reselect the saved tool and reload the editor from the store, since
                // preserveEditor is false.
                Reload(tool.Id);
                StatusText.Text = i18n.GetString("DynamoVault.Tools.Saved", tool.Name);
            }
            catch (Exception exception) { Failure(exception); }
        }

        /// <summary>
        /// Exports the selected tools, or every tool when nothing is selected. Tools are reread
        /// from the store, and the first one suggests the file name.
        /// </summary>
        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedIds = ToolsList.SelectedItems.Cast<PersonalTool>()
                    .Select(tool => tool.Id)
                    .ToList();
                // For example, two selected tools export just those two, in store order.
                var tools = _store.Read()
                    .Where(tool => selectedIds.Count == 0 || selectedIds.Contains(tool.Id))
                    .ToList();
                if (tools.Count == 0)
                {
                    throw new PersonalToolException("DynamoVault.Tools.Empty");
                }
                string path;
                try
                {
                    path = FileDialogHelper.GetSaveFilePath(
                        "DynamoVault.Personal.Export",
                        FileDialogType.ZipFile,
                        "",
                        PersonalToolPackage.SuggestFileName(tools[0].Name),
                        this);
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        return;
                    }
                }
                catch (Exception exception)
                {
                    Failure(exception);
                    return;
                }
                ContentGrid.IsEnabled = false;
                await TelretiaRuntime.Track(Task.Run(() =>
                {
                    PersonalToolPackage.Export(path, tools, _user);
                }, TelretiaRuntime.Cancellation));
                if (!IsVisible)
                {
                    return;
                }
                Logger.Write($"Personal Dynamo tool package exported. Tools: {tools.Count}.");
                StatusText.Text = i18n.GetString("DynamoVault.Tools.Exported", tools.Count,
                    Path.GetFileName(path));
            }
            catch (Exception exception) { Failure(exception); }
            finally { ContentGrid.IsEnabled = true; }
        }

        /// <summary>
        /// Reads the package off the UI thread, then asks for confirmation showing its origin and
        /// tool count. For each package tool whose Id already exists, it asks whether to update,
        /// copy or skip. Cancelling any prompt aborts the import before anything is written.
        /// </summary>
        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string path;
                try
                {
                    path = FileDialogHelper.GetOpenFilePath(
                        "DynamoVault.Personal.Import",
                        FileDialogType.ZipFile,
                        "",
                        this);
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        return;
                    }
                }
                catch (Exception exception)
                {
                    Failure(exception);
                    return;
                }
                ContentGrid.IsEnabled = false;
                var package = await TelretiaRuntime.Track(Task.Run(() =>
                    PersonalToolPackage.Read(path), TelretiaRuntime.Cancellation));
                if (!IsVisible)
                {
                    return;
                }
                // One snapshot serves both the conflict checks and the import, so both see the
                // same list.
                var snapshot = _store.Read();
                var choices = new Dictionary<string, PersonalToolImportChoice>();
                var confirmation = new telretiaDialog(
                    i18n.GetString("DynamoVault.Tools.Import"),
                    "DynamoVault.PersonalTools.Package",
                    TaskDialogIcon.TaskDialogIconWarning)
                {
                    Owner = this,
                    MainInstruction = i18n.GetString("DynamoVault.Tools.Origin",
                        package.ExportedBy, package.ExportedUtc),
                    MainContent = i18n.GetString("DynamoVault.Tools.ImportConfirmation",
                        package.Tools.Count),
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                };
                if (confirmation.Show() != TaskDialogResult.Yes)
                {
                    return;
                }
                // Only Ids already present get a choice; tools with new Ids go to Import without
                // an entry.
                foreach (var entry in package.Tools.Where(x =>
                             snapshot.Any(t => t.Id == x.Tool.Id)))
                {
                    var conflict = new telretiaDialog(
                        i18n.GetString("DynamoVault.Tools.Import"),
                        "DynamoVault.PersonalTools.Conflict",
                        TaskDialogIcon.TaskDialogIconNone)
                    {
                        Owner = this,
                        MainInstruction = entry.Tool.Name,
                        MainContent = i18n.GetString("DynamoVault.Tools.ImportConflict"),
                        CommonButtons = TaskDialogCommonButtons.Cancel,
                    };
                    conflict.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
                        i18n.GetString("DynamoVault.Tools.Update"));
                    conflict.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
                        i18n.GetString("DynamoVault.Tools.Copy"));
                    conflict.AddCommandLink(TaskDialogCommandLinkId.CommandLink3,
                        i18n.GetString("DynamoVault.Tools.Skip"));
                    var result = conflict.Show();
                    if (result != TaskDialogResult.CommandLink1
                        && result != TaskDialogResult.CommandLink2
                        && result != TaskDialogResult.CommandLink3)
                    {
                        return;
                    }
                    choices[entry.Tool.Id] = result == TaskDialogResult.CommandLink1
                        ? PersonalToolImportChoice.Update
                        : result == TaskDialogResult.CommandLink2
                            ? PersonalToolImportChoice.Copy : PersonalToolImportChoice.Skip;
                }
                // Import returns the count used in the status line.
                var importedCount = package.Import(choices, snapshot);
                Reload();
                Logger.Write($"Personal Dynamo tool package imported. Tools: {importedCount}.");
                StatusText.Text = i18n.GetString("DynamoVault.Tools.Imported", importedCount);
            }
            catch (Exception exception) { Failure(exception); }
            finally { ContentGrid.IsEnabled = true; }
        }

        /// <summary>
        /// A PersonalToolException carries a user-facing message, so it is shown and logged as a
        /// warning with its key. Other errors show generic text; data errors go to the validator's
        /// logging and the rest are logged in full as errors.
        /// </summary>
        private void Failure(Exception exception)
        {
            StatusText.Text = exception is PersonalToolException
                ? exception.Message : i18n.GetString("DynamoVault.Tools.Failed");
            if (exception is PersonalToolException handledException)
            {
                Logger.Write("Personal Dynamo tool management rejected the request. Reason: "
                    + handledException.Key, LogLevel.Warning);
                return;
            }
            if (DynamoGraphValidator.IsDataException(exception))
            {
                DynamoGraphValidator.LogDataFailure(exception, "Personal Dynamo tool management");
            }
            else
            {
                Logger.Write("Personal Dynamo tool management failed.", LogLevel.Error);
                Logger.Write(exception, LogLevel.Error);
            }
        }
    }
}
