/*
 * Handles the pane's WPF events. Grid focus events snapshot the mapping when focus enters a grid,
 * then queue a save on leaving only if the values differ. Handlers that touch the model go through
 * Dispatch. Several of them re-dispatch themselves so their body runs only while
 * IsExecutingRevitRequest is true. Mapping write results arrive on MappingService_WriteCompleted
 * and are logged on the UI thread.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Application.Integration;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Features.ElementEditor.Models;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Features.ElementEditor.Revit;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Features.ElementEditor.ViewModels;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Elements;
using SOLRONIX.Revit.Parameters;
using SOLRONIX.UI.Helpers;
using SOLRONIX.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace SOLRONIX.Features.ElementEditor.Views
{
    public partial class ElementEditorPane
    {
        private void DataGrid_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The snapshot is taken once per grid. The ContainsKey check keeps the original values
            // while focus moves between cells of the same grid.
            if (sender is not DataGrid grid || _viewModel == null || _tableFocusValues.ContainsKey(grid))
            {
                return;
            }

            _tableFocusValues[grid] = WriteDictionary();
        }

        private void DataGrid_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // IsKeyboardFocusWithin is still true when focus only moved to another cell inside
            // this grid, so that case is not treated as leaving.
            if (sender is not DataGrid grid || grid.IsKeyboardFocusWithin || !IsEnabled)
            {
                return;
            }

            if (!_tableFocusValues.TryGetValue(grid, out Dictionary<string, string> previousValues))
            {
                return;
            }

            // The snapshot is removed first, so the next focus entry takes a fresh one.
            _tableFocusValues.Remove(grid);
            // Cell then row are committed so that edits still open in an editor reach the view
            // model before WriteDictionary reads it.
            grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

            Dictionary<string, string> currentValues = WriteDictionary();
            // A save is queued only on a real change. Example: a cell goes from "A" to "B" and
            // focus leaves, so a save is queued. If the user typed "A" back before leaving, the
            // dictionaries match and nothing is written.
            if (!ElementMappingMapper.AreEqual(previousValues, currentValues) &&
                _viewModel?.CanExecute == true &&
                ElementSelector?.RootElement?.IsValidObject == true)
            {
                QueueMappingSave(currentValues);
            }
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsExecutingRevitRequest)
            {
                // Outside a request the handler queues itself and returns; the queued call
                // re-enters and runs the body below.
                Dispatch(() => RadioButton_Checked(sender, e), disablePane: true);
                return;
            }

            if (sender is not RadioButton radioButton)
            {
                return;
            }

            // The level is chosen by the control name set in the XAML; any other sender maps to
            // None.
            ElementSelector.SelectionLevel selectionLevel = radioButton.Name switch
            {
                "SelectFamilyButton" => ElementSelector.SelectionLevel.Family,
                "SelectTypeButton" => ElementSelector.SelectionLevel.Type,
                "SelectElementButton" => ElementSelector.SelectionLevel.Element,
                _ => ElementSelector.SelectionLevel.None
            };
            // The choice is stored as the preferred level, so LoadSelectedElement reuses it for
            // the next selected element.
            _preferredSelectionLevel = selectionLevel;
            ChangeSelectionLevel(selectionLevel);
        }

        private void AutoFill(object sender, RoutedEventArgs e)
        {
            if (!IsExecutingRevitRequest)
            {
                Dispatch(() => AutoFill(sender, e), disablePane: true);
                return;
            }

            if (ElementSelector?.RootElement == null)
            {
                return;
            }

            // The cached values are loaded into the pane, which passes itself as the target.
            FamilyCacheHelper.LoadCache(ElementSelector.RootElement, this);
            if (_viewModel?.CanExecute == true)
            {
                // Save writes immediately rather than queueing, because this body already runs
                // inside a request.
                Save();
            }
        }

        private void ChooseButtonComponentType_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null)
            {
                return;
            }

            SKeyCatalog.Load();
            var window = new ComponentSelectionWindow(
                _viewModel.AvailableComponentTypes,
                _viewModel.SelectedElementSearchText,
                _viewModel.SelectedElementConnectorCount,
                _viewModel.SKeyString,
                _viewModel.EndConnections,
                _viewModel.SelectedElementIsPipe,
                _viewModel.SelectedElementPartType,
                _viewModel.SelectedElementIsFlexPipe)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            new WindowInteropHelper(window).Owner = _uiapp.MainWindowHandle;
            // On cancel the view model is left untouched and nothing is saved.
            if (window.ShowDialog() != true)
            {
                return;
            }

            _viewModel.ComponentType = window.SelectedComponentType;
            _viewModel.SKey = window.SelectedSKey;
            _viewModel.PlaceholderEndType = window.SelectedEndType;
            // The chosen end connections are copied into a new list for the view model.
            _viewModel.EndConnections = window.SelectedEndConnections.ToList();
            SaveChosenComponentMapping();
        }

        private void AutoFillModelButton_Click(object sender, RoutedEventArgs e)
        {
            Dispatch(() =>
            {
                // The root id is read before the command runs, so the same element can be reloaded
                // afterwards to show the filled values. Reload happens only on success with a
                // valid id.
                ElementId rootId = ElementSelector?.RootElement?.Id;
                Result result = AutoFillCommand.Run(_uiapp);
                if (result == Result.Succeeded &&
                    rootId != null &&
                    rootId != ElementId.InvalidElementId)
                {
                    LoadSelectedElement(rootId);
                }
            });
        }

        private void CheckModelButton_Click(object sender, RoutedEventArgs e)
        {
            Dispatch(() => CheckModelCommand.Run(_uiapp));
        }

        private void ResetVisibleGraphicsButton_Click(object sender, RoutedEventArgs e)
        {
            Dispatch(() =>
            {
                UIDocument uiDocument = _uiapp?.ActiveUIDocument;
                Autodesk.Revit.DB.Document document = uiDocument?.Document;
                View graphicalView = uiDocument?.ActiveGraphicalView;
                if (document == null || graphicalView == null)
                {
                    return;
                }

                using var transaction = new Transaction(
                    document,
                    LocalizationService.GetString("WorkingView_ResetVisibleGraphicsTransaction"));
                try
                {
                    transaction.Start();
                    SOLRONIX.Revit.WorkingViews.Visualization.WorkingViewGraphicsResetService.ResetColors(document, graphicalView);
                    // The check text is cleared only once the colour reset is committed, because
                    // it describes the colours shown before.
                    if (transaction.Commit() == TransactionStatus.Committed)
                    {
                        ClearCurrentSelectionCheckInfo();
                    }
                }
                catch
                {
                    // A failure rolls back a transaction still open and rethrows, so the
                    // dispatcher sees the error.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                    {
                        transaction.RollBack();
                    }

                    throw;
                }
            });
        }

        private void ImportCacheButton_Click(object sender, RoutedEventArgs e)
        {
            if (!FamilyCacheHelper.ImportCacheFileAndMerge())
            {
                // The import reports false when nothing was merged, so availability is left as is.
                return;
            }

            RefreshAutoFillAvailability();
        }

        private void ExportCacheButton_Click(object sender, RoutedEventArgs e)
        {
            FamilyCacheHelper.SaveCurrentCacheFileAs();
        }

        private void MappingService_WriteCompleted(ElementWriteResult result)
        {
            // Write results can arrive off the UI thread; the call is re-posted to the dispatcher
            // before touching anything.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => MappingService_WriteCompleted(result)));
                return;
            }

            // Only problems are logged, and the checks run in order of severity. A result with
            // nothing failed or skipped logs nothing.
            if (result == null)
            {
                Logger.Write(LocalizationService.GetString("ElementWrite_NoResult"), LogLevel.Warning);
            }
            else if (result.Aborted)
            {
                string message = !string.IsNullOrEmpty(result.MessageKey)
                    ? LocalizationService.GetString(result.MessageKey)
                    : LocalizationService.GetString("ElementWrite_Error");
                Logger.Write(message, LogLevel.Warning);
            }
            else if (result.Failed > 0)
            {
                Logger.Write(LocalizationService.GetString("ElementWrite_Failed",
                    result.Written, result.Skipped, result.Failed), LogLevel.Error);
            }
            else if (result.Skipped > 0)
            {
                Logger.Write(LocalizationService.GetString("ElementWrite_Skipped",
                    result.Written, result.Skipped), LogLevel.Warning);
            }
        }

    }
}
