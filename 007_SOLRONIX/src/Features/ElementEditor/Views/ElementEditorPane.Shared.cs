/*
 * Holds the pane's shared state and wiring: the static Instance, the request handler that runs
 * queued actions, the mapping service and the two selection levels. Mapping values flow from the
 * view model into a string dictionary through ElementMappingMapper, then into a write request
 * built from the selector and the effective level. QueueMappingSave dispatches that write, while
 * Save performs it directly for code that is already inside a request.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Features.ElementEditor.Models;
using SOLRONIX.Features.ElementEditor.Revit;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Features.ElementEditor.ViewModels;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.UI.Helpers;

namespace SOLRONIX.Features.ElementEditor.Views
{
    public partial class ElementEditorPane
    {

        private static readonly DockablePaneId _paneId = SOLRONIX.Application.Integration.SOLRONIXAccess.Host.ElementEditorPaneId;
        
        public static DockablePaneId PaneId => _paneId;

        /// <summary>
        /// Set by the constructor, so it refers to the last pane created; Shutdown clears it.
        /// </summary>
        public static ElementEditorPane Instance { get; private set; }

        public ElementSelector ElementSelector { get; private set; }

        private bool IsExecutingRevitRequest => _revitRequests?.IsExecuting == true;

        private readonly ElementMappingService _mappingService = new ElementMappingService();
        /// <summary>
        /// Holds one snapshot per grid, taken when focus enters the grid and removed when focus
        /// leaves it.
        /// </summary>
        private readonly Dictionary<DataGrid, Dictionary<string, string>> _tableFocusValues =
            new Dictionary<DataGrid, Dictionary<string, string>>();
        
        /// <summary>
        /// The effective level used when writing. It can differ from the preferred level the user
        /// picked, for example Type for an MEPCurve when Family was preferred.
        /// </summary>
        private ElementSelector.SelectionLevel _selectionLevel = ElementSelector.SelectionLevel.Family;
        private ElementSelector.SelectionLevel _preferredSelectionLevel = ElementSelector.SelectionLevel.Family;

        public ElementEditorPane()
        {
            InitializeComponent();

            Instance = this;

            _parameterCatalogRequest = new ParameterCatalogEventHandler();
            // The handler reads the current document through a getter and calls
            // PrepareRevitExecution before it runs actions. Its enable callback sets IsEnabled,
            // which also requires SOLRONIXAccess to be available.
            _revitRequests = new ElementEditorRequestHandler(
                () => _document,
                PrepareRevitExecution,
                enabled => IsEnabled = enabled && SOLRONIX.Application.Integration.SOLRONIXAccess.IsAvailable);

            _mappingService.WriteCompleted += MappingService_WriteCompleted;
            AutoFillButton.IsEnabled = false;
            ResetVisibleGraphicsButton.Content = ImageHelper.LoadEmbeddedImage("reset.png", 16, 16);
            CurrentSelectionInfo.Text = LocalizationService.GetString("Pane_NoCurrentSelection");
        }

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;
            data.VisibleByDefault = false;
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Right,
                MinimumWidth = MinimumDockPaneWidth
            };
        }

        /// <summary>
        /// Does nothing when the request handler is null. disablePane defaults to true.
        /// </summary>
        private void Dispatch(Action action, bool disablePane = true)
        {
            _revitRequests?.Dispatch(action, disablePane);
        }

        public void ReadDictionaryToModel(Dictionary<string, string> dictionary)
        {
            ElementMappingMapper.ReadInto(dictionary, _viewModel);
        }

        public Dictionary<string, string> WriteDictionary()
        {
            return ElementMappingMapper.Write(_viewModel);
        }

        private void SaveChosenComponentMapping()
        {
            if (_viewModel == null || ElementSelector?.RootElement?.IsValidObject != true)
                return;

            var values = WriteDictionary();
            QueueMappingSave(values);
        }
        
        private void RefreshAutoFillAvailability()
        {
            var element = ElementSelector?.RootElement;
            var exists = FamilyCacheHelper.ContainsCache(element);

            if (_viewModel != null)
                _viewModel.AutoFillExists = exists;

            AutoFillButton.IsEnabled = exists;
        }

        private void QueueMappingSave(Dictionary<string, string> currentValues)
        {
            // The request is built now, capturing the current selector and effective level. Only
            // the save itself is deferred, and the pane is left enabled while it waits.
            var request = _mappingService.CreateWriteRequest(currentValues, ElementSelector, _selectionLevel);
            Dispatch(() => _mappingService.Save(request), disablePane: false);
        }

        private void Save()
        {
            // Requires a view model that can execute and a root element that is still valid in the
            // document; otherwise nothing is written.
            if (_viewModel?.CanExecute != true || ElementSelector?.RootElement?.IsValidObject != true)
                return;

            var values = WriteDictionary();
            var request = _mappingService.CreateWriteRequest(values, ElementSelector, _selectionLevel);
            _mappingService.Save(request);
        }
    }
}
