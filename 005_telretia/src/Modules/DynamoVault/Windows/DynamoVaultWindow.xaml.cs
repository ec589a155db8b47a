/*
 * Window logic that lists the Dynamo graphs stored in a Revit document, lets the user edit one
 * graph's stored inputs, and queues import, export, delete, save and run requests. Every
 * model-changing action follows the same path: a click handler collects and checks its data, hands
 * it to the `DynamoVaultExternalEventHandler` through a `Request…` call, and then raises the Revit
 * `ExternalEvent` so the work runs in Revit's API context. The handler reports back through the
 * internal methods (`SetGraphs`, `SetBusy`, `SetStatus`, the `Show…` and `Confirm…` methods).
 * Change tracking relies on three fields kept in step by `ShowSelectedGraph`: a JSON snapshot of
 * the loaded inputs, a loaded flag and a dirty flag. Button enablement is derived from those flags
 * and from the busy state.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using telretia.Core;
using telretia.Core.Helper;
using telretia.Core.Helper.Revit;
using telretia.Core.Notifications;
using telretia.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace telretia.Modules.DynamoVault.Windows;

public partial class DynamoVaultWindow
{
    /// <summary>
    /// Keys passed to `FileDialogHelper` so each of the four dialogs (graph import, input file,
    /// input folder, graph export) is told apart, including when a dialog failure is reported.
    /// </summary>
    private const string ImportPathKey = "DynamoVault.ImportDynPath";
    private const string InputFilePathKey = "DynamoVault.InputFilePath";
    private const string InputDirectoryPathKey = "DynamoVault.InputDirectoryPath";
    private const string ExportPathKey = "DynamoVault.ExportDynPath";

    /// <summary>
    /// The handler holds the pending request between a `Request…` call and the raise of
    /// `_externalEvent`, so a request must always be stored before raising.
    /// </summary>
    private readonly DynamoVaultExternalEventHandler _handler;
    private readonly ExternalEvent _externalEvent;
    private readonly ObservableCollection<DynamoVaultGraphViewItem> _graphs = new();
    private readonly ObservableCollection<DynamoVaultInputViewItem> _inputs = new();
    private readonly DynamoInputSelectionController _selectionController;
    /// <summary>
    /// True only while the current inputs serialize differently from `_inputSnapshotJson`; this is
    /// what enables Save inputs.
    /// </summary>
    private bool _hasInputChanges;
    /// <summary>
    /// False while inputs are being rebuilt or after they failed to load; while false, edits are
    /// not tracked and export, save and run stay blocked.
    /// </summary>
    private bool _inputsLoaded;
    /// <summary>
    /// Compact JSON of the inputs exactly as loaded, used as the baseline for `_hasInputChanges`.
    /// </summary>
    private string _inputSnapshotJson = string.Empty;

    internal Document OriginDocument { get; }

    public DynamoVaultWindow(Document originDocument)
    {
        OriginDocument = originDocument;
        InitializeComponent();
        this.SetRevitAsOwner();
        GraphListBox.ItemsSource = _graphs;
        InputListBox.ItemsSource = _inputs;
        // The sort applies only to the view, so `_inputs` keeps the stored order, and that stored
        // order is what snapshots and requests use.
        InputListBox.Items.SortDescriptions.Add(new SortDescription(nameof(DynamoVaultInputViewItem.DisplayName), ListSortDirection.Ascending));
        _handler = new DynamoVaultExternalEventHandler(this);
        _externalEvent = ExternalEvent.Create(_handler);
        // Errors from picking or loading choices land here: a `PersonalToolException` shows its
        // own message and is logged as a warning with its key, while anything else shows a generic
        // failure and is logged in full.
        _selectionController = new DynamoInputSelectionController(this, ex =>
        {
            SetStatus(ex is PersonalToolException ? ex.Message : i18n.GetString("DynamoVault.Tools.Failed"));
            if (ex is PersonalToolException personalException)
                Logger.Write("Dynamo input selection rejected. Reason: " + personalException.Key, LogLevel.Warning);
            else
                Logger.Write(ex, LogLevel.Error);
        });
        // Both disposables are owned by the window and released once it closes.
        Closed += (_, _) =>
        {
            _selectionController.Dispose();
            _externalEvent.Dispose();
        };
        Loaded += (_, _) => RequestRefresh();
        // No graph is selected yet, so this disables every selection-dependent button until the
        // first refresh fills the list.
        UpdateSelectionState();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => RequestRefresh();

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        string selectedPath;
        try
        {
            selectedPath = FileDialogHelper.GetOpenFilePath(
                ImportPathKey,
                FileDialogType.DynFile,
                initialDirectory: string.Empty,
                owner: this,
                title: "DynamoVault.ImportDialogTitle");
        }
        catch (Exception ex)
        {
            FileDialogHelper.ReportSelectionFailure(ImportPathKey, ex, this);
            return;
        }

        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            Logger.Write("DynamoVault import cancelled. No file was selected.", LogLevel.Info);
            return;
        }

        _handler.RequestImport(selectedPath);
        RaiseExternalEvent();
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        var graph = GetSelectedGraph();
        if (graph is null)
            return;
        // Inputs are validated before the save dialog opens, so a bad number stops the export
        // early, and the exported file carries the edited values rather than only the stored ones.
        if (!TryGetEditedInputs(out var inputs))
            return;

        string selectedPath;
        try
        {
            selectedPath = FileDialogHelper.GetSaveFilePath(
                ExportPathKey,
                FileDialogType.DynFile,
                initialDirectory: string.Empty,
                defaultFileName: GetDefaultExportFileName(graph),
                owner: Globals.MainWindowHandle,
                title: "DynamoVault.ExportDialogTitle");
        }
        catch (Exception ex)
        {
            FileDialogHelper.ReportSelectionFailure(ExportPathKey, ex, this);
            return;
        }

        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            Logger.Write("DynamoVault export cancelled. No target file was selected.", LogLevel.Info);
            return;
        }

        _handler.RequestExport(graph.StorageId, selectedPath, inputs);
        RaiseExternalEvent();
    }

    /// <summary>
    /// Builds the suggested export name from the source file name, falling back to the display name
    /// and then to a fixed default. Invalid file-name characters become underscores and ".dyn" is
    /// appended unless already present in any casing, e.g. "Room/Tags" becomes "Room_Tags.dyn" and
    /// "Plan.DYN" stays as is.
    /// </summary>
    private static string GetDefaultExportFileName(DynamoVaultGraphViewItem graph)
    {
        var fileName = !string.IsNullOrWhiteSpace(graph.SourceFileName)
            ? Path.GetFileName(graph.SourceFileName)
            : graph.DisplayName;
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = "DynamoVaultGraph";
        foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
            fileName = fileName.Replace(invalidCharacter, '_');
        return fileName.EndsWith(".dyn", StringComparison.OrdinalIgnoreCase)
            ? fileName
            : fileName + ".dyn";
    }

    private void RemoveButton_Click(object sender, RoutedEventArgs e)
    {
        var graph = GetSelectedGraph();
        if (graph is null)
            return;

        var dialog = new telretiaDialog(
            i18n.GetString("DynamoVault.Window.RemoveTitle"),
            "DynamoVault.RemoveGraph",
            TaskDialogIcon.TaskDialogIconWarning)
        {
            MainInstruction = i18n.GetString("DynamoVault.Window.RemoveInstruction"),
            MainContent = i18n.GetString("DynamoVault.Window.RemoveContent", graph.DisplayName),
            CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No
        };
        // Anything other than Yes, including closing the dialog, leaves the graph in place.
        if (dialog.Show() != TaskDialogResult.Yes)
            return;

        _handler.RequestDelete(graph.StorageId);
        RaiseExternalEvent();
    }

    private void SaveInputsButton_Click(object sender, RoutedEventArgs e)
    {
        var graph = GetSelectedGraph();
        // Nothing is queued when the inputs still match the snapshot, even if the method is
        // reached while the button is enabled.
        if (graph is null || !_hasInputChanges)
            return;
        if (!TryGetEditedInputs(out var inputs))
            return;

        _handler.RequestSaveInputs(graph.StorageId, inputs);
        RaiseExternalEvent();
    }

    private void RunButton_Click(object sender, RoutedEventArgs e)
    {
        var graph = GetSelectedGraph();
        if (graph is null)
            return;
        if (!TryGetEditedInputs(out var inputs))
            return;

        _handler.RequestRun(graph.StorageId, inputs);
        RaiseExternalEvent();
    }

    private void GraphListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ShowSelectedGraph();

    private void BrowseInputButton_Click(object sender, RoutedEventArgs e)
    {
        // The row's `DataContext` is the input item from the `InputListBox` template; clicks from
        // anything else are ignored.
        if ((sender as FrameworkElement)?.DataContext is not DynamoVaultInputViewItem input)
            return;

        if (input.Kind == DynamoInputKind.ModelElement)
        {
            // The guard delegate lets the controller drop a late pick result if this row is no
            // longer in `_inputs`, for example after another graph was selected.
            _selectionController.Pick(
                input.DisplayName,
                () => _inputs.Contains(input),
                input.Select);
            return;
        }

        if (input.Kind == DynamoInputKind.FilePath)
        {
            // The dialog opens in the current value's folder (or its parent folder) when that
            // exists; a cancelled dialog leaves the value unchanged. Setting `Value` raises
            // `PropertyChanged`, which updates the dirty flag.
            var initialDirectory = GetExistingDirectory(input.Value);
            string selectedPath;
            try
            {
                selectedPath = FileDialogHelper.GetOpenFilePath(
                    InputFilePathKey,
                    FileDialogType.AllFiles,
                    initialDirectory: initialDirectory,
                    owner: this,
                    title: "DynamoVault.InputFilePathDialogTitle");
            }
            catch (Exception ex)
            {
                FileDialogHelper.ReportSelectionFailure(InputFilePathKey, ex, this);
                return;
            }
            if (!string.IsNullOrWhiteSpace(selectedPath))
                input.Value = selectedPath;
            return;
        }

        if (input.Kind == DynamoInputKind.DirectoryPath)
        {
            string selectedDirectory;
            try
            {
                selectedDirectory = FileDialogHelper.SelectFolder(
                    InputDirectoryPathKey,
                    "DynamoVault.InputDirectoryPathDialogTitle",
                    GetExistingDirectory(input.Value),
                    this);
            }
            catch (Exception ex)
            {
                FileDialogHelper.ReportSelectionFailure(InputDirectoryPathKey, ex, this);
                return;
            }
            if (!string.IsNullOrWhiteSpace(selectedDirectory))
                input.Value = selectedDirectory;
        }
    }

    private void InputChoices_Opened(object sender, EventArgs e)
    {
        // `CustomSelection` rows are left untouched; for other kinds the controller loads choices
        // by kind and passes them to `SetChoices`, with the same row-still-present guard used for
        // picks.
        if ((sender as FrameworkElement)?.DataContext is not DynamoVaultInputViewItem input
            || input.Kind == DynamoInputKind.CustomSelection)
        {
            return;
        }

        _selectionController.Load(
            input.Kind,
            () => _inputs.Contains(input),
            input.SetChoices);
    }

    /// <summary>
    /// Asks whether an already stored graph should be replaced, showing when it was imported next
    /// to the source file's last write time; only Yes returns true.
    /// </summary>
    internal bool ConfirmReplace(DynamoVaultExistingGraph? existingGraph, string graphName, DateTime sourceFileLastWriteLocal)
    {
        var dialog = new telretiaDialog(
            i18n.GetString("DynamoVault.ReplaceExistingTitle"),
            "DynamoVault.ReplaceExisting",
            TaskDialogIcon.TaskDialogIconWarning)
        {
            MainInstruction = i18n.GetString("DynamoVault.ReplaceExistingInstruction"),
            MainContent = i18n.GetString(
                "DynamoVault.ReplaceExistingContent",
                graphName,
                FormatImportedUtc(existingGraph?.ImportedUtc),
                sourceFileLastWriteLocal.ToString("g", CultureInfo.CurrentCulture)),
            CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No
        };

        return dialog.Show() == TaskDialogResult.Yes;
    }

    /// <summary>
    /// Parses the stored value as invariant text and treats it as UTC, then shows it in local time
    /// with the current culture's short "g" pattern. A blank value shows the unknown-date text, and
    /// unparseable text is shown as it is.
    /// </summary>
    private static string FormatImportedUtc(string? importedUtc)
    {
        if (DateTime.TryParse(
            importedUtc,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var utc))
        {
            return utc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
        }

        return string.IsNullOrWhiteSpace(importedUtc)
            ? i18n.GetString("DynamoVault.Window.UnknownDate")
            : importedUtc!;
    }

    /// <summary>
    /// Returns true only when the user answers Yes to the Python warning for this graph.
    /// </summary>
    internal bool ConfirmPythonImport(string graphName)
    {
        var dialog = new telretiaDialog(
            i18n.GetString("DynamoVault.PythonWarningTitle"),
            "DynamoVault.PythonWarning",
            TaskDialogIcon.TaskDialogIconWarning)
        {
            MainInstruction = i18n.GetString("DynamoVault.PythonWarningInstruction"),
            MainContent = i18n.GetString("DynamoVault.PythonWarningContent", graphName),
            CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No
        };

        return dialog.Show() == TaskDialogResult.Yes;
    }

    /// <summary>
    /// Rebuilds the graph list and chooses what to select, in this priority: the given storage id
    /// (compared as long values), then the previously selected record id, then the first graph.
    /// </summary>
    internal void SetGraphs(
        string documentTitle,
        IReadOnlyList<DynamoVaultExistingGraph> graphs,
        ElementId? storageIdToSelect = null)
    {
        // The previous record id must be read before `_graphs.Clear()` removes the selected item.
        var selectedRecordId = GetSelectedGraph()?.RecordId;
        var storageIdToSelectValue = storageIdToSelect?.ToLongValue();
        DocumentText.Text = documentTitle ?? string.Empty;
        _graphs.Clear();
        foreach (var graph in graphs ?? Array.Empty<DynamoVaultExistingGraph>())
            _graphs.Add(new DynamoVaultGraphViewItem(graph));

        DynamoVaultGraphViewItem? selected = null;
        if (storageIdToSelectValue.HasValue)
        {
            selected = _graphs.FirstOrDefault(x =>
                x.StorageId.ToLongValue() == storageIdToSelectValue.Value);
        }
        if (selected is null && !string.IsNullOrWhiteSpace(selectedRecordId))
            selected = _graphs.FirstOrDefault(x => x.RecordId == selectedRecordId);
        if (selected is not null)
        {
            GraphListBox.SelectedItem = selected;
            GraphListBox.ScrollIntoView(selected);
        }
        else if (_graphs.Count > 0)
        {
            GraphListBox.SelectedIndex = 0;
            GraphListBox.ScrollIntoView(GraphListBox.SelectedItem);
        }
        // Called explicitly so the details and inputs always match the final selection, whatever
        // `SelectionChanged` already did during the rebuild.
        ShowSelectedGraph();
        // When the selected graph's inputs failed to load, the load-failure status from
        // `ShowSelectedGraph` is kept instead of being overwritten with the graph count.
        if (_inputsLoaded || GetSelectedGraph() is null)
            SetStatus(i18n.GetString("DynamoVault.Window.StatusGraphsLoaded", _graphs.Count));
    }

    internal void SetBusy(bool isBusy)
    {
        // `RefreshButton.IsEnabled` doubles as the idle flag read by `UpdateSelectionState`, so it
        // must be set before that call. Ending the busy state sets no status text.
        RefreshButton.IsEnabled = !isBusy;
        ImportButton.IsEnabled = !isBusy;
        GraphListBox.IsEnabled = !isBusy;
        UpdateSelectionState();
        if (isBusy)
            SetStatus(i18n.GetString("DynamoVault.Window.StatusBusy"));
    }

    internal void SetStatus(string status)
    {
        StatusText.Text = status ?? string.Empty;
    }

    internal void ShowImportResult(DynamoVaultImportResult result)
    {
        if (result is null)
            return;

        // Only the four listed statuses show a toast; any other status shows nothing here.
        switch (result.Status)
        {
            case DynamoVaultImportStatus.DuplicateContent:
                ShowInfo(
                    "DynamoVault.DuplicateHashTitle",
                    "DynamoVault.DuplicateHashContent",
                    result.ExistingGraph?.Name ?? string.Empty);
                break;
            case DynamoVaultImportStatus.InvalidFile:
                ShowError("DynamoVault.InvalidFileTitle", i18n.GetString("DynamoVault.InvalidFileContent"));
                break;
            case DynamoVaultImportStatus.ValidationFailed:
                ShowError(
                    "DynamoVault.ValidationFailedTitle",
                    result.ValidationResult?.UnsupportedNodes.Count > 0
                        ? i18n.GetString(
                            "DynamoVault.UnsupportedNodesContent",
                            result.ValidationResult.GetUnsupportedNodeReport())
                        : string.Join(Environment.NewLine, result.ValidationResult?.Errors ?? new List<string>()));
                break;
            case DynamoVaultImportStatus.Failed:
                ShowError(
                    "DynamoVault.ImportFailedTitle",
                    i18n.GetString("DynamoVault.ImportFailedContent", result.Exception?.Message ?? string.Empty));
                break;
        }
    }

    /// <summary>
    /// This overload translates `contentKey` with `args`; the overload below takes content that is
    /// already text. In both, the title is translated from its key.
    /// </summary>
    internal void ShowError(string titleKey, string contentKey, params object[] args)
    {
        ShowError(titleKey, i18n.GetString(contentKey, args));
    }

    internal void ShowError(string titleKey, string content)
    {
        ToastService.Show(i18n.GetString(titleKey), content, 6, ToastKind.Error);
    }

    internal void ShowWarning(string titleKey, string contentKey, params object[] args)
    {
        ShowWarning(titleKey, i18n.GetString(contentKey, args));
    }

    internal void ShowWarning(string titleKey, string content)
    {
        ToastService.Show(i18n.GetString(titleKey), content, 6, ToastKind.Warning);
    }

    /// <summary>
    /// Does nothing for a null or empty list. Otherwise each result becomes its title and value on
    /// separate lines, blocks are separated by a blank line, and results are ordered by title
    /// ignoring case, with node id as the tie-breaker.
    /// </summary>
    internal void ShowWatchResults(string graphName, IReadOnlyList<DynamoVaultWatchResult>? watchResults)
    {
        if (watchResults is null || watchResults.Count == 0)
            return;

        var content = string.Join(
            Environment.NewLine + Environment.NewLine,
            watchResults
                .OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(x => x.NodeId, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Title + Environment.NewLine + x.Value));
        var dialog = new telretiaDialog(
            i18n.GetString("DynamoVault.WatchResults.Title"),
            "DynamoVault.Window.WatchResults",
            TaskDialogIcon.TaskDialogIconInformation)
        {
            MainInstruction = i18n.GetString("DynamoVault.WatchResults.Instruction", graphName),
            MainContent = content,
            CommonButtons = TaskDialogCommonButtons.Close
        };
        dialog.Show();
    }

    private void RequestRefresh()
    {
        _handler.RequestRefresh();
        RaiseExternalEvent();
    }

    /// <summary>
    /// The window is marked busy before `Raise`; this method clears the busy state only when
    /// `Raise` throws, and it then logs the error and shows it.
    /// </summary>
    private void RaiseExternalEvent()
    {
        try
        {
            SetBusy(true);
            _externalEvent.Raise();
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
            SetBusy(false);
            ShowError("DynamoVault.Window.ExternalEventFailedTitle", "DynamoVault.Window.ExternalEventFailedContent", ex.Message);
        }
    }

    private DynamoVaultGraphViewItem? GetSelectedGraph() => GraphListBox.SelectedItem as DynamoVaultGraphViewItem;

    /// <summary>
    /// The tracking state is reset before the inputs are rebuilt, so `Input_PropertyChanged`
    /// ignores events raised while items are added and the snapshot taken afterwards is the clean
    /// baseline.
    /// </summary>
    private void ShowSelectedGraph()
    {
        var graph = GetSelectedGraph();
        ClearInputs();
        _inputSnapshotJson = string.Empty;
        _hasInputChanges = false;
        _inputsLoaded = false;
        if (graph is null)
        {
            SelectedGraphNameText.Text = i18n.GetString("DynamoVault.Window.NoGraphSelected");
            SelectedGraphDescriptionText.Text = string.Empty;
            SelectedGraphMetaText.Text = string.Empty;
            UpdateSelectionState();
            return;
        }

        SelectedGraphNameText.Text = graph.DisplayName;
        SelectedGraphDescriptionText.Text = graph.Description;
        SelectedGraphMetaText.Text = graph.MetaText;

        try
        {
            var items = DeserializeInputs(graph.InputSummaryJson)
                .Select(descriptor => new DynamoVaultInputViewItem(descriptor))
                .ToList();
            foreach (var input in items)
            {
                input.PropertyChanged += Input_PropertyChanged;
                _inputs.Add(input);
            }
            // The snapshot is taken before `_inputsLoaded` is set, so no change can be measured
            // against a missing baseline.
            _inputSnapshotJson = GetInputSnapshotJson();
            _inputsLoaded = true;
        }
        catch (Exception ex)
        {
            // On any load or parse failure the partial list is removed and `_inputsLoaded` stays
            // false, which keeps Export, Save inputs and Run disabled for this graph.
            ClearInputs();
            Logger.Write("DynamoVault stored inputs could not be loaded. Graph: '" + graph.DisplayName + "'. Editing, saving and execution are blocked.", LogLevel.Error);
            Logger.Write(ex, LogLevel.Error);
            SetStatus(i18n.GetString("DynamoVault.Window.InputsLoadFailed", graph.DisplayName));
        }
        UpdateSelectionState();
    }

    /// <summary>
    /// Handlers are detached before the items are dropped, so old rows can no longer change the
    /// dirty state.
    /// </summary>
    private void ClearInputs()
    {
        foreach (var input in _inputs)
            input.PropertyChanged -= Input_PropertyChanged;
        _inputs.Clear();
    }

    private void Input_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!_inputsLoaded)
            return;
        if (e.PropertyName != nameof(DynamoVaultInputViewItem.Value)
            && e.PropertyName != nameof(DynamoVaultInputViewItem.BooleanValue))
        {
            return;
        }

        // The dirty flag compares the whole snapshot, so editing a value from "2" to "3" marks the
        // inputs changed, and editing it back to "2" clears the flag again.
        _hasInputChanges = !string.Equals(
            _inputSnapshotJson,
            GetInputSnapshotJson(),
            StringComparison.Ordinal);
        UpdateSelectionState();
    }

    private string GetInputSnapshotJson()
    {
        // Serialized in collection order, not in the sorted view order, so the same inputs always
        // give the same text.
        var descriptors = _inputs.Select(x => x.ToDescriptor()).ToList();
        return JsonConvert.SerializeObject(descriptors, Formatting.None);
    }

    private void UpdateSelectionState()
    {
        var hasGraph = GetSelectedGraph() is not null;
        var idle = RefreshButton.IsEnabled;
        // Remove needs only a selected graph and an idle window; Export, Save inputs and Run also
        // require loaded inputs, and Save inputs additionally requires unsaved changes.
        ExportButton.IsEnabled = hasGraph && idle && _inputsLoaded;
        RemoveButton.IsEnabled = hasGraph && idle;
        SaveInputsButton.IsEnabled = hasGraph && idle && _inputsLoaded && _hasInputChanges;
        RunButton.IsEnabled = hasGraph && idle && _inputsLoaded;
    }

    /// <summary>
    /// Converts every row to a descriptor and rewrites numbers into invariant form. It stops at the
    /// first invalid number, shows an error and returns false, and the caller then discards the
    /// partial list.
    /// </summary>
    private bool TryGetEditedInputs(out List<DynamoInputDescriptor> inputs)
    {
        inputs = new List<DynamoInputDescriptor>();
        if (!_inputsLoaded)
            return false;

        foreach (var item in _inputs)
        {
            var descriptor = item.ToDescriptor();
            if (descriptor.Kind == DynamoInputKind.Number)
            {
                if (!TryNormalizeNumber(descriptor.Value, out var normalized))
                {
                    ShowError("DynamoVault.Window.InvalidNumberTitle", "DynamoVault.Window.InvalidNumberContent", item.DisplayName);
                    return false;
                }

                // The normalized text is stored first and then checked by the item's own
                // `IsValidNumber`, which shows the generic invalid-value message when it fails.
                descriptor.Value = normalized;
                if (!item.IsValidNumber(normalized))
                {
                    ShowError("DynamoVault.Window.InvalidNumberTitle", i18n.GetString("DynamoVault.Tools.InvalidValue"));
                    return false;
                }
            }

            inputs.Add(descriptor);
        }

        return true;
    }

    /// <summary>
    /// Throws `InvalidDataException` for blank or null JSON and for any entry that is null, lacks a
    /// NodeId, has an undefined Kind, or holds a Boolean or Number value that does not parse. Two
    /// NodeIds that differ only in case, such as "Node1" and "node1", count as duplicates. Empty
    /// values pass unless `requireValues` is true.
    /// </summary>
    internal static IReadOnlyList<DynamoInputDescriptor> DeserializeInputs(
        string? inputSummaryJson,
        bool requireValues = false)
    {
        if (string.IsNullOrWhiteSpace(inputSummaryJson))
            throw new InvalidDataException("The stored Dynamo input list is empty.");
        // Malformed JSON makes this call throw, and `ShowSelectedGraph` catches that like the
        // other load failures.
        var descriptors = JsonConvert.DeserializeObject<List<DynamoInputDescriptor>>(inputSummaryJson);
        if (descriptors is null || descriptors.Any(input =>
            input is null
            || string.IsNullOrWhiteSpace(input.NodeId)
            || !Enum.IsDefined(typeof(DynamoInputKind), input.Kind)
            || (input.Kind == DynamoInputKind.Boolean
                && (requireValues || !string.IsNullOrEmpty(input.Value))
                && !bool.TryParse(input.Value, out _))
            || (input.Kind == DynamoInputKind.Number
                && (requireValues || !string.IsNullOrEmpty(input.Value))
                && !TryNormalizeNumber(input.Value, out _)))
            || descriptors.GroupBy(input => input.NodeId, StringComparer.OrdinalIgnoreCase)
                .Any(group => group.Count() > 1))
        {
            throw new InvalidDataException("The stored Dynamo input list contains invalid or duplicate entries.");
        }
        return descriptors;
    }

    /// <summary>
    /// Tries invariant parsing first and the current culture second, and always emits invariant
    /// text. For example "2.50" becomes "2.5", and under a culture that uses a comma as decimal
    /// separator, "1,5" fails the invariant parse but succeeds second and becomes "1.5". On failure
    /// the original text (or empty for null) is left in the out value.
    /// </summary>
    private static bool TryNormalizeNumber(string? value, out string normalizedValue)
    {
        normalizedValue = value ?? string.Empty;
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var invariant))
        {
            normalizedValue = invariant.ToString(CultureInfo.InvariantCulture);
            return true;
        }
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var current))
        {
            normalizedValue = current.ToString(CultureInfo.InvariantCulture);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the path itself if it is an existing folder, else its parent folder if that exists,
    /// else empty; for example a file path inside an existing "Data" folder yields that folder.
    /// </summary>
    private static string GetExistingDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;
        if (Directory.Exists(path))
            return path;
        var parent = Path.GetDirectoryName(path);
        return string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent)
            ? string.Empty
            : parent!;
    }

    private static void ShowInfo(string titleKey, string contentKey, params object[] args)
    {
        ToastService.Show(i18n.GetString(titleKey), i18n.GetString(contentKey, args), 6, ToastKind.Information);
    }
}
