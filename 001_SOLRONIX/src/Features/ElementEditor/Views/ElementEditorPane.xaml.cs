/*
 * Declares the pane, the state shared by its partial files and the two save paths. The constructor
 * publishes Instance and wires the request handler. The handler is given a document getter, a
 * preparation callback and an enable callback. ReadDictionaryToModel and WriteDictionary convert
 * between the view model and the string dictionary that the mapping service stores.
 * QueueMappingSave dispatches a write, while Save writes at once and is called from code already
 * inside a request.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Application.Integration;
using SOLRONIX.Features.ElementEditor.Models;
using SOLRONIX.Features.ElementEditor.Models.Connections;
using SOLRONIX.Features.ElementEditor.Revit;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Features.ElementEditor.ViewModels;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Parameters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SOLRONIX.Features.ElementEditor.Views
{
    /// <summary>
    /// Interaction logic for ElementEditorPane.xaml
    /// </summary>
    public partial class ElementEditorPane : Page, IDockablePaneProvider, IElementEditorHost
    {
        private const int MinimumDockPaneWidth = 420;
        public static DockablePaneId PaneId { get; } = SOLRONIXAccess.Host.ElementEditorPaneId;
        /// <summary>
        /// Set by the constructor, so it refers to the last pane created; Shutdown sets it back to
        /// null.
        /// </summary>
        public static ElementEditorPane Instance { get; private set; }
        public ElementSelector ElementSelector { get; private set; }

        /// <summary>
        /// Reports false while the request handler does not exist yet.
        /// </summary>
        private bool IsExecutingRevitRequest =>
            _revitRequests?.IsExecuting ?? false;

        private UIApplication _uiapp;
        private Autodesk.Revit.DB.Document _document;
        private ElementEditorViewModel _viewModel;
        private readonly ElementMappingService _mappingService = new();
        /// <summary>
        /// Holds one value snapshot per grid, taken on first focus and removed when focus leaves
        /// the grid.
        /// </summary>
        private readonly Dictionary<DataGrid, Dictionary<string, string>> _tableFocusValues = new();
        private readonly ParameterCatalogEventHandler _parameterCatalogRequest;
        private readonly ElementEditorRequestHandler _revitRequests;
        private bool _requestedOpen;
        private bool _temporaryHide;
        private bool _wasWorkingView;
        private string _currentSelectionSignature;
        /// <summary>
        /// _selectionLevel is the effective level used for saving; _preferredSelectionLevel is the
        /// user's choice and can differ for curve elements.
        /// </summary>
        private ElementSelector.SelectionLevel _selectionLevel = ElementSelector.SelectionLevel.Family;
        private ElementSelector.SelectionLevel _preferredSelectionLevel =
            ElementSelector.SelectionLevel.Family;
        public ElementEditorPane()
        {
            InitializeComponent();
            Instance = this;
            _parameterCatalogRequest = new ParameterCatalogEventHandler();
            // The enable callback keeps the pane disabled whenever access is unavailable, whatever
            // the handler asks.
            _revitRequests = new ElementEditorRequestHandler(
                () => _document,
                PrepareRevitExecution,
                enabled => IsEnabled = enabled && SOLRONIXAccess.IsAvailable);
            // Unsubscribed again in Shutdown.
            _mappingService.WriteCompleted += MappingService_WriteCompleted;
            // Disabled until an element with cached values is loaded.
            AutoFillButton.IsEnabled = false;
            ResetVisibleGraphicsButton.Content = SOLRONIX.UI.Helpers.ImageHelper.LoadEmbeddedImage(
                "reset.png",
                16,
                16);
            CurrentSelectionInfo.Text = Infrastructure.Localization.LocalizationService.GetString(
                "Pane_NoCurrentSelection");
        }

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;
            // Hidden at start; ShowPane or TogglePane makes it visible.
            data.VisibleByDefault = false;
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Tabbed,
                MinimumWidth = MinimumDockPaneWidth
            };
        }

        private void Dispatch(Action action, bool disablePane = true)
        {
            // If the handler is missing, the action is silently not run.
            _revitRequests?.Dispatch(action, disablePane);
        }

        // read from the general model and write to the ViewModel
        public void ReadDictionaryToModel(Dictionary<string, string> dictionary)
        {
            ElementMappingMapper.ReadInto(dictionary, _viewModel);
        }

        // read from the ViewModel to save it in the mapping
        public Dictionary<string, string> WriteDictionary()
        {
            return ElementMappingMapper.Write(_viewModel);
        }

        private void SaveChosenComponentMapping()
        {
            // Nothing is saved without a view model and a still-valid root element.
            if (_viewModel == null || ElementSelector?.RootElement?.IsValidObject != true)
            {
                return;
            }

            Dictionary<string, string> currentValues = WriteDictionary();
            QueueMappingSave(currentValues);
        }

        private void RefreshAutoFillAvailability()
        {
            Autodesk.Revit.DB.Element rootElement = ElementSelector?.RootElement;
            bool autoFillExists = FamilyCacheHelper.ContainsCache(rootElement);
            if (_viewModel != null)
            {
                _viewModel.AutoFillExists = autoFillExists;
            }

            AutoFillButton.IsEnabled = autoFillExists;
        }

        private void QueueMappingSave(Dictionary<string, string> currentValues)
        {
            // The request is built now from the current values, selector and level. Only the write
            // itself runs later in the dispatched action.
            ElementMappingWriteRequest request = _mappingService.CreateWriteRequest(
                currentValues,
                ElementSelector,
                _selectionLevel);

            // The pane stays enabled while this write runs.
            Dispatch(() => _mappingService.Save(request), disablePane: false);
        }

        private void Save()
        {
            // Writes directly with no dispatch; the same validity checks as the queued path apply.
            if (_viewModel?.CanExecute != true
                || ElementSelector?.RootElement?.IsValidObject != true)
            {
                return;
            }

            Dictionary<string, string> currentValues = WriteDictionary();
            ElementMappingWriteRequest request = _mappingService.CreateWriteRequest(
                currentValues,
                ElementSelector,
                _selectionLevel);
            _mappingService.Save(request);
        }
    }
}
