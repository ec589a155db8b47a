/*
 * Handles the pane's UI events and turns them into mapping saves, cache operations and model
 * commands. Handlers that touch the model re-enter themselves through Dispatch, so their real body
 * runs only while _revitRequests reports that it is executing. Table edits are detected by
 * comparing a mapping snapshot taken when a grid gains focus with one taken when focus leaves that
 * grid. Write results come back through MappingService_WriteCompleted, which is moved onto the UI
 * thread and only logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Commands;
using SOLRONIX.Export;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Features.ElementEditor.Models;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Features.ElementEditor.Revit;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Elements;
using SOLRONIX.Revit.Parameters;
using SOLRONIX.Revit.WorkingViews.Visualization;
using SOLRONIX.UI;
using SOLRONIX.UI.Helpers;



namespace SOLRONIX.Features.ElementEditor.Views
{
    public partial class ElementEditorPane
    {
        
        /// <summary>
        /// GotKeyboardFocus bubbles up from each cell, so only the first focus into a grid stores a
        /// snapshot. Later moves between its cells keep that original snapshot.
        /// </summary>
        private void DataGrid_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!(sender is DataGrid grid) || _viewModel == null)
                return;

            if (_tableFocusValues.ContainsKey(grid))
                return;

            _tableFocusValues[grid] = WriteDictionary();
        }

        private void DataGrid_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (!(sender is DataGrid grid))
                return;

            // Moving to another cell of the same grid also raises this event, so the comparison
            // waits until focus has left the grid. While the pane is disabled the snapshot is kept
            // for a later focus loss.
            if (grid.IsKeyboardFocusWithin || !IsEnabled)
                return;

            if (!_tableFocusValues.TryGetValue(grid, out var before))
                return;

            _tableFocusValues.Remove(grid);

            // Committing the cell and then the row pushes any edit still in progress into the view
            // model before the mapping is read back.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);

            var current = WriteDictionary();

            // A save is queued only for a real change, only when the view model allows execution,
            // and only when the root element still exists in the document.
            if (!ElementMappingMapper.AreEqual(before, current) &&
                _viewModel?.CanExecute == true &&
                ElementSelector?.RootElement?.IsValidObject == true)
            {
                QueueMappingSave(current);
            }
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsExecutingRevitRequest)
            {
                Dispatch(() => RadioButton_Checked(sender, e), disablePane: true);
                return;
            }

            if (!(sender is RadioButton button))
                return;

            // The level comes from the sender's name: SelectTypeButton gives Type, and any unknown
            // sender gives None. The choice is kept as the preferred level for later loads.
            var level = button.Name switch
            {
                nameof(SelectFamilyButton) => ElementSelector.SelectionLevel.Family,
                nameof(SelectTypeButton) => ElementSelector.SelectionLevel.Type,
                nameof(SelectElementButton) => ElementSelector.SelectionLevel.Element,
                _ => ElementSelector.SelectionLevel.None
            };

            _preferredSelectionLevel = level;
            ChangeSelectionLevel(level);
        }

        private void AutoFill(object sender, RoutedEventArgs e)
        {
            if (!IsExecutingRevitRequest)
            {
                Dispatch(() => AutoFill(sender, e), disablePane: true);
                return;
            }

            if (ElementSelector?.RootElement == null)
                return;

            // Loads the cache into the pane for the root element. Save is then called directly
            // rather than queued, because this code already runs inside a dispatched request.
            FamilyCacheHelper.LoadCache(ElementSelector.RootElement, this);

            if (_viewModel?.CanExecute != true)
                return;

            Save();
        }

        private void ChooseButtonComponentType_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null)
                return;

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

            // Making the Revit main window the owner lets CenterOwner place the dialog over that
            // window.
            new System.Windows.Interop.WindowInteropHelper(window)
                .Owner = _uiapp.MainWindowHandle;

            // Cancelling the dialog leaves the view model unchanged.
            if (window.ShowDialog() != true)
                return;

            _viewModel.ComponentType = window.SelectedComponentType;
            _viewModel.SKey = window.SelectedSKey;
            _viewModel.PlaceholderEndType = window.SelectedEndType;
            // The four chosen values go into the view model first, because the mapping that is
            // queued for saving is built from it.
            _viewModel.EndConnections = window.SelectedEndConnections.ToList();

            SaveChosenComponentMapping();
        }



        private void AutoFillModelButton_Click(object sender, RoutedEventArgs e)
        {
            Dispatch(() => {
                // The id is read before the command runs so the same element can be reloaded
                // afterwards. It is null when nothing is selected, and then no reload happens;
                // there is also no reload when the command does not succeed.
                var elementId = ElementSelector?.RootElement?.Id;
            
                Result result = AutoFillCommand.Run(_uiapp);

                if (result == Result.Succeeded && elementId != null && elementId != ElementId.InvalidElementId)
                {
                    LoadSelectedElement(elementId);
                }
            });
        }
        
        private void CheckModelButton_Click(object sender, RoutedEventArgs e)
        {
            Dispatch(() => {
                CheckModelCommand.Run(_uiapp);
            });
        }

        private void ResetVisibleGraphicsButton_Click(object sender, RoutedEventArgs e)
        {
            Dispatch(() =>
            {
                var uiDocument = _uiapp?.ActiveUIDocument;
                var document = uiDocument?.Document;
                var view = uiDocument?.ActiveGraphicalView;

                if (document == null || view == null)
                    return;

                // The colour reset runs in its own transaction. The check text is cleared only
                // when the commit reports Committed.
                using var transaction = new Transaction(document, LocalizationService.GetString("WorkingView_ResetVisibleGraphicsTransaction"));

                try
                {
                    transaction.Start();

                    WorkingViewGraphicsResetService.ResetColors(document, view);

                    if (transaction.Commit() == TransactionStatus.Committed)
                        ClearCurrentSelectionCheckInfo();
                }
                catch
                {
                    // On any failure, a transaction that is still started is rolled back and the
                    // exception is rethrown to the dispatcher.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                        transaction.RollBack();

                    throw;
                }
            });
        }
        
        private void ImportCacheButton_Click(object sender, RoutedEventArgs e)
        {
            bool merged = FamilyCacheHelper.ImportCacheFileAndMerge();

            // The auto-fill button is refreshed only when the import reports that a merge took
            // place.
            if (!merged)
                return;

            RefreshAutoFillAvailability();
        }

        private void ExportCacheButton_Click(object sender, RoutedEventArgs e)
        {
            FamilyCacheHelper.SaveCurrentCacheFileAs();
        }

        private void MappingService_WriteCompleted(ElementWriteResult result)
        {
            // When the event is raised off the UI thread, the method re-posts itself with
            // BeginInvoke and returns, so the checks below always run on the dispatcher thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => MappingService_WriteCompleted(result)));
                return;
            }

            if (result == null)
            {
                Logger.Write(LocalizationService.GetString("ElementWrite_NoResult"), LogLevel.Warning);
                return;
            }

            if (result.Aborted)
            {
                var message = !string.IsNullOrEmpty(result.MessageKey)
                    ? LocalizationService.GetString(result.MessageKey)
                    : LocalizationService.GetString("ElementWrite_Error");

                Logger.Write(message, LogLevel.Warning);
                return;
            }

            // Outcomes are checked in this order: aborted, then failed, then skipped. With Written
            // 5, Skipped 2 and Failed 1, only the failure error is logged. With Failed 0, the
            // skipped warning shows 5 and 2. A clean write logs nothing.
            if (result.Failed > 0)
            {
                Logger.Write(
                    LocalizationService.GetString("ElementWrite_Failed", result.Written, result.Skipped, result.Failed),
                    LogLevel.Error);

                return;
            }

            if (result.Skipped > 0)
            {
                Logger.Write(
                    LocalizationService.GetString("ElementWrite_Skipped", result.Written, result.Skipped),
                    LogLevel.Warning);
            }
        }


    }
}
