/*
 * Shows the document's stored freezes (named element snapshots) beside a panel for creating,
 * renaming, deleting and reselecting them. Every action runs through Run, which can skip it, close
 * the window or turn an exception into a status message. Changes to stored freezes go through
 * Mutate inside one Revit transaction, then Refresh reloads all freezes and re-evaluates them
 * against the current model. The create panel uses the selection saved by RefreshSelection, not
 * the live selection, so it reflects the selection at window open or after the last Select.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using telretia.Core;
using Settings = telretia.Core.Settings.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace telretia.Modules.DocumentEditHistory.Windows;

public partial class DocumentEditHistoryFreezeWindow : Window
{
    private readonly UIDocument _uiDocument;
    private readonly Document _document;
    /// <summary>
    /// Set only by RefreshSelection, at construction and after Select, and used by Create as the
    /// ids to capture.
    /// </summary>
    private ICollection<ElementId> _selection;
    private List<FreezeDisplayItem> _items = new();

    internal DocumentEditHistoryFreezeWindow(UIDocument uiDocument, bool createFromSelection)
    {
        InitializeComponent();
        _uiDocument = uiDocument;
        _document = uiDocument.Document;
        CreateNameTextBox.Text = i18n.GetString("DocumentEditHistoryFreeze_DefaultName", DateTime.Now.ToString("g", CultureInfo.CurrentCulture));
        // Runs before Refresh so the create panel's hint and button state are set even if Run
        // skips or closes.
        RefreshSelection();
        Run(() => Refresh());
        Loaded += delegate
        {
            if (createFromSelection)
            {
                CreateNameTextBox.Focus();
                CreateNameTextBox.SelectAll();
            }
        };
        // The handler is removed on Closed so the static event does not keep this closed window
        // alive or call Close on it again.
        DocumentEditHistoryService.LicenseUnavailable += Close;
        Closed += delegate { DocumentEditHistoryService.LicenseUnavailable -= Close; };
    }

    /// <summary>
    /// Read-only view of one freeze; all text is built once in the constructor, so a rename or
    /// model change shows only after Refresh builds new items.
    /// </summary>
    public sealed class FreezeDisplayItem
    {
        internal DocumentEditHistoryFreeze Freeze { get; }
        public string Name => Freeze.Name;
        public string CreatedText { get; }
        public string CountsText { get; }
        public List<FrozenElementDisplayItem> Elements { get; }

        internal FreezeDisplayItem(
            DocumentEditHistoryFreeze freeze,
            List<DocumentEditHistoryFreezeElementStatus> statuses)
        {
            Freeze = freeze;
            CreatedText = i18n.GetString(
                "DocumentEditHistoryFreeze_Created",
                freeze.CreatedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
                freeze.CreatedBy);
            // Arguments are total, still present, changed and missing counts; for example, 5
            // statuses with 1 deleted and 2 changed give 5, 4, 2, 1.
            CountsText = i18n.GetString(
                "DocumentEditHistoryFreeze_Counts",
                statuses.Count,
                statuses.Count(x => !x.IsDeleted),
                statuses.Count(x => x.IsChanged),
                statuses.Count(x => x.IsDeleted));
            // Missing elements come first, then changed ones, then the rest; LINQ ordering is
            // stable, so ties keep the order of the statuses list.
            Elements = statuses
                .OrderByDescending(x => x.IsDeleted)
                .ThenByDescending(x => x.IsChanged)
                .Select(x => new FrozenElementDisplayItem
                {
                    ElementText = i18n.GetString(
                        "DocumentEditHistoryFreeze_Element",
                        x.Frozen.Snapshot.ElementId,
                        x.Frozen.Snapshot.CategoryName ?? string.Empty,
                        x.Frozen.Name),
                    StatusText = (x.IsDeleted
                        ? i18n.GetString("DocumentEditHistoryFreeze_Missing")
                        : x.Current == null
                            ? i18n.GetString("DocumentEditHistoryFreeze_Unavailable")
                            : !DocumentEditHistoryFreezeService.HasGeometry(x.Current)
                                && !DocumentEditHistoryFreezeService.HasGeometry(x.Frozen.Snapshot)
                                    ? i18n.GetString("DocumentEditHistoryFreeze_Unavailable")
                                    : i18n.GetString(x.IsChanged
                                        ? "DocumentEditHistoryFreeze_Changed"
                                        : "DocumentEditHistoryFreeze_Unchanged"))
                        + (x.AddedChildCount + x.RemovedChildCount == 0 || x.IsDeleted
                            ? string.Empty
                            : Environment.NewLine + i18n.GetString(
                                "DocumentEditHistoryFreeze_Membership",
                                x.AddedChildCount,
                                x.RemovedChildCount))
                })
                .ToList();
        }
    }

    public sealed class FrozenElementDisplayItem
    {
        public string ElementText { get; set; }
        public string StatusText { get; set; }
    }

    private FreezeDisplayItem Selected => FreezesListBox.SelectedItem as FreezeDisplayItem;

    /// <summary>
    /// With no id given, the current selection is kept across the rebuild; when that freeze is gone
    /// the first item is chosen, and with no freezes the selection is null.
    /// </summary>
    private void Refresh(string selectedId = null)
    {
        selectedId ??= Selected?.Freeze.Id;
        // One cache is shared by every freeze evaluated in this refresh and dropped afterwards.
        var cache = new Dictionary<string, DocumentEditHistoryElementSnapshot>(StringComparer.Ordinal);
        // Negative settings are clamped to zero, then millimetres are divided by 304.8 to give
        // feet, the Revit internal length unit; 1 mm gives about 0.00328.
        double tolerance = Math.Max(0.0, Settings.DocumentEditHistoryCompareToleranceMm.Value) / 304.8;
        _items = DocumentEditHistoryFreezeStorage.Load(_document)
            .Select(freeze => new FreezeDisplayItem(
                freeze,
                DocumentEditHistoryFreezeService.Evaluate(_document, freeze, tolerance, cache)))
            .ToList();
        FreezesListBox.ItemsSource = _items;
        FreezesListBox.SelectedItem = _items.FirstOrDefault(x => x.Freeze.Id == selectedId) ?? _items.FirstOrDefault();
        UpdateSelection();
        StatusTextBlock.Text = i18n.GetString("DocumentEditHistoryFreeze_Loaded", _items.Count);
    }

    /// <summary>
    /// Both names are trimmed and compared case-insensitively, so a new name that differs from a
    /// stored one only by spaces or case is rejected. exceptId skips the freeze being renamed so it
    /// can keep its own name or change only its case.
    /// </summary>
    private bool ValidateName(string name, TextBlock validationText, string exceptId = null)
    {
        validationText.Text = string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            validationText.Text = i18n.GetString("DocumentEditHistoryFreeze_NameRequired");
            return false;
        }
        // Storage is reloaded here, so the check uses what the document holds now, not the list on
        // screen.
        if (DocumentEditHistoryFreezeStorage.Load(_document).Any(
            x => x.Id != exceptId && string.Equals(x.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            validationText.Text = i18n.GetString("DocumentEditHistoryFreeze_NameExists");
            return false;
        }
        return true;
    }

    private void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        Run(() =>
        {
            if (!ValidateName(CreateNameTextBox.Text, CreateNameValidationText)) return;
            var freeze = DocumentEditHistoryFreezeService.Capture(_document, _selection, CreateNameTextBox.Text);
            // An empty capture is reported and nothing is written to the document.
            if (freeze.Elements.Count == 0)
            {
                StatusTextBlock.Text = i18n.GetString("DocumentEditHistoryFreeze_NoElements");
                return;
            }
            Mutate("DocumentEditHistoryFreeze_Create", () => DocumentEditHistoryFreezeStorage.Save(_document, freeze));
            // Passing the new id makes the just-created freeze the selected item.
            Refresh(freeze.Id);
        });
    }

    private void RenameButton_Click(object sender, RoutedEventArgs e)
    {
        Run(() =>
        {
            var selected = Selected;
            if (selected == null || !ValidateName(RenameTextBox.Text, RenameNameValidationText, selected.Freeze.Id))
                return;
            string old = selected.Freeze.Name;
            // The in-memory freeze is changed before saving; if saving fails its old name is
            // restored, and the rethrow reaches Run, which logs it and shows the error status.
            try
            {
                selected.Freeze.Name = RenameTextBox.Text.Trim();
                Mutate("DocumentEditHistoryFreeze_Rename", () => DocumentEditHistoryFreezeStorage.Save(_document, selected.Freeze));
            }
            catch
            {
                selected.Freeze.Name = old;
                throw;
            }
            Refresh(selected.Freeze.Id);
        });
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        Run(() =>
        {
            var selected = Selected;
            if (selected == null) return;
            // Any answer but Yes, including closing the dialog, cancels the delete.
            if (new telretiaDialog(i18n.GetString("DocumentEditHistoryFreeze_Delete"), "DocumentEditHistory.DeleteFreeze", TaskDialogIcon.TaskDialogIconWarning)
                {
                    Owner = this,
                    MainInstruction = i18n.GetString("DocumentEditHistoryFreeze_DeleteConfirm", selected.Freeze.Name),
                    CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No
                }.ShowDialog() != TaskDialogResult.Yes)
                return;
            Mutate("DocumentEditHistoryFreeze_Delete", () => DocumentEditHistoryFreezeStorage.Delete(_document, selected.Freeze));
            // The deleted freeze's id no longer matches, so selection falls back to the first
            // remaining freeze.
            Refresh();
        });
    }

    private void SelectButton_Click(object sender, RoutedEventArgs e)
    {
        Run(() =>
        {
            if (Selected == null) return;
            // Elements are found by UniqueId; missing ones are skipped, so the count shown covers
            // only elements that still exist.
            var ids = Selected.Freeze.Elements
                .Select(x => _document.GetElement(x.Snapshot.UniqueId))
                .Where(x => x != null)
                .Select(x => x.Id)
                .ToList();
            _uiDocument.Selection.SetElementIds(ids);
            // Updates the saved selection so a later Create captures what was just selected.
            RefreshSelection();
            StatusTextBlock.Text = i18n.GetString("DocumentEditHistoryFreeze_Selected", ids.Count);
        });
    }

    /// <summary>
    /// An exception from action, or a failed start or commit, throws to Run's handler; disposing an
    /// uncommitted Revit transaction rolls it back.
    /// </summary>
    private void Mutate(string transactionKey, Action action)
    {
        using var transaction = new Transaction(
            _document,
            i18n.GetString(transactionKey));
        if (transaction.Start() != TransactionStatus.Started)
            throw new InvalidOperationException("The document history freeze transaction could not start.");
        action();
        if (transaction.Commit() != TransactionStatus.Committed)
            throw new InvalidOperationException("The document history freeze transaction did not commit.");
    }

    private void Run(Action action)
    {
        // A null operation makes the action a silent no-op.
        using var operation = TelretiaRuntime.EnterOperation();
        if (operation == null) return;
        // If the service is disabled the window closes and the action is not run.
        if (!DocumentEditHistoryService.IsEnabled)
        {
            Close();
            return;
        }
        // Exceptions never leave Run; they are logged and shown only in the status line.
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Logger.Write(ex, LogLevel.Error);
            StatusTextBlock.Text = i18n.GetString("DocumentEditHistoryFreeze_Error");
        }
    }

    private void UpdateSelection()
    {
        ElementsListBox.ItemsSource = Selected?.Elements;
        RenameNameValidationText.Text = string.Empty;
        RenameTextBox.Text = Selected?.Name ?? string.Empty;
        // Rename and Delete write to the document and so need a writable one; Select only changes
        // the UI selection and stays enabled.
        RenameButton.IsEnabled = DeleteButton.IsEnabled = Selected != null && !_document.IsReadOnly;
        SelectButton.IsEnabled = Selected != null;
    }

    private void RefreshSelection()
    {
        _selection = _uiDocument.Selection.GetElementIds();
        SelectionTextBlock.Text = i18n.GetString("DocumentEditHistoryFreeze_SelectionHint", _selection.Count);
        // Create needs a writable document and at least one selected element.
        CreateButton.IsEnabled = !_document.IsReadOnly && _selection.Count > 0;
    }

    /// <summary>
    /// Typing clears only the validation message of the box being edited.
    /// </summary>
    private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender == CreateNameTextBox)
            CreateNameValidationText.Text = string.Empty;
        else if (sender == RenameTextBox)
            RenameNameValidationText.Text = string.Empty;
    }

    private void FreezesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSelection();

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => Run(() => Refresh());

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
