/*
 * Follows the Revit selection and loads a single selected element into the editor at a chosen
 * mapping level. RefreshCurrentSelectionInfo compares a signature of the selected ids with the
 * last one. Only when it has changed does it load one accepted element through LoadSelectedElement
 * or clear the model, then update the info text and run an export check. LoadSelectedElement
 * selects at the preferred level, works out the effective level and builds a view model only for
 * elements with at least one connector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Export;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Features.ElementEditor.Revit;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Features.ElementEditor.ViewModels;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Elements;
using Visibility = System.Windows.Visibility;

namespace SOLRONIX.Features.ElementEditor.Views
{
    public partial class ElementEditorPane
    {
        
        public static void RefreshCurrentSelectionInfo(UIApplication app)
        {
            var pane = Instance;
            var uiDocument = app?.ActiveUIDocument;
            var document = uiDocument?.Document;

            // Nothing happens unless the pane exists, a document is open, the working view is
            // active and the dock pane is shown.
            if (pane == null || document == null || !ElementEditorContext.IsWorkingView(app))
                return;

            try
            {
                var dockablePane = app.GetDockablePane(PaneId);

                if (!dockablePane.IsShown())
                    return;

                pane.EnsureDocument(app);

                var selectedIds = ElementEditorSelectionReader.GetSelectedIds(uiDocument);
                var selectionSignature = ElementEditorSelectionReader.GetSelectionSignature(selectedIds);
                // An ordinal comparison of signatures lets repeated calls with the same selection
                // skip the reload entirely.
                var selectionChanged = !string.Equals(selectionSignature, pane._currentSelectionSignature, StringComparison.Ordinal);

                if (selectionChanged)
                {
                    pane._currentSelectionSignature = selectionSignature;

                    // Only a single element that ElementSelectionFilter accepts is loaded. Zero
                    // elements, several elements or a rejected element all clear the model. The
                    // selector is created here if a document notification nulled it.
                    if (selectedIds.Count == 1)
                    {
                        var element = document.GetElement(selectedIds[0]);

                        if (element != null && new ElementSelectionFilter().AllowElement(element))
                        {
                            if (pane.ElementSelector == null)
                                pane.ElementSelector = new ElementSelector(uiDocument, true);

                            pane.LoadSelectedElement(element.Id);
                        }
                        else
                        {
                            pane.ClearSelectedElementModel();
                        }
                    }
                    else
                    {
                        pane.ClearSelectedElementModel();
                    }

                    pane.UpdateCurrentSelectionInfo(document, selectedIds);
                }
            }
            catch (Exception ex)
            {
                // Failures while reading the selection are logged at debug level and not rethrown.
                Logger.Write(ex, LogLevel.Debug);
            }
        }

        /// <summary>
        /// Null controls mean the page is not initialised yet. The text depends on the count: no
        /// ids give the empty message, 3 ids give the multiple message with 3, and one existing
        /// element gives its info text plus the check result.
        /// </summary>
        private void UpdateCurrentSelectionInfo(Document document, IList<ElementId> selectedIds)
        {
            if (CurrentSelectionInfo == null)
                return;

            ClearCurrentSelectionCheckInfo();

            var count = selectedIds?.Count ?? 0;
            if (count == 0)
            {
                CurrentSelectionInfo.Text = LocalizationService.GetString("Pane_NoCurrentSelection");
                return;
            }

            if (count != 1)
            {
                CurrentSelectionInfo.Text = LocalizationService.GetString("Pane_MultipleCurrentSelection", count);
                return;
            }

            var element = document.GetElement(selectedIds[0]);
            if (element == null)
            {
                CurrentSelectionInfo.Text = LocalizationService.GetString("Pane_NoCurrentSelection");
                return;
            }

            CurrentSelectionInfo.Text = ElementEditorSelectionReader.GetElementInfo(document, element);
            CheckElement(element);
        }

        private void ClearCurrentSelectionCheckInfo()
        {
            if (CurrentSelectionCheckInfo == null)
                return;

            CurrentSelectionCheckInfo.Text = string.Empty;
            CurrentSelectionCheckInfo.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Null text is shown as empty. The block is visible only when the text has a
        /// non-whitespace character.
        /// </summary>
        private void ShowCurrentSelectionCheckInfo(string text)
        {
            if (CurrentSelectionCheckInfo == null)
                return;

            CurrentSelectionCheckInfo.Text = text ?? string.Empty;
            CurrentSelectionCheckInfo.Visibility = string.IsNullOrWhiteSpace(text)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// The focus snapshots are cleared together with the view model they were taken from. The
        /// auto-fill button stays disabled until an element with a view model is loaded.
        /// </summary>
        private void ClearSelectedElementModel()
        {
            _viewModel = null;
            DataContext = null;
            _tableFocusValues.Clear();
            AutoFillButton.IsEnabled = false;
            ElementSelector?.Clear();
            UpdateSelectionInfo();
        }

        public void SelectMappingLevel(ElementSelector.SelectionLevel level)
        {
            // Only Element and Type set a button here. SetEffectiveSelectionLevel then sets all
            // three buttons to match the level once ChangeSelectionLevel runs.
            if (level == ElementSelector.SelectionLevel.Element)
                SelectElementButton.IsChecked = true;
            if (level == ElementSelector.SelectionLevel.Type)
                SelectTypeButton.IsChecked = true;

            ChangeSelectionLevel(level);
        }

        private void LoadSelectedElement(ElementId selectedId)
        {
            ClearSelectedElementModel();
            
            if (ElementSelector == null)
                return;

            // The preferred level is the one the user last picked; the effective level worked out
            // below may differ from it.
            var requestedLevel = _preferredSelectionLevel;
            _selectionLevel = requestedLevel;
            ElementSelector.Select(requestedLevel, selectedId);

            if (ElementSelector.RootElement == null)
            {
                UpdateSelectionInfo();
                return;
            }

            var selectionLevel = _preferredSelectionLevel;

            // When Family is requested for an MEPCurve, the effective level falls back to Type,
            // while the preferred level stays Family for the next element.
            if (ElementSelector.RootElement is MEPCurve && selectionLevel == ElementSelector.SelectionLevel.Family)
                selectionLevel = ElementSelector.SelectionLevel.Type;

            SetEffectiveSelectionLevel(selectionLevel);

            var connectorSet = ElementConnectorAccess.GetConnectorSet(ElementSelector.RootElement);
            var connectorCount = connectorSet?.Cast<Connector>().ToList().Count();

            // An element whose connector set is null or empty gets no view model and leaves the
            // editor empty. A pipe with 2 connectors gets a view model built with a count of 2.
            if (connectorCount == null || connectorCount < 1)
                return;

            _viewModel = new ElementEditorViewModel(connectorCount, ElementSelector.RootElement, this);

            DataContext = _viewModel;

            _viewModel.IsPipe = ElementSelector.RootElement is MEPCurve;

            _mappingService.LoadFromElement(ElementSelector.RootElement, _viewModel);

            if (ElementSelector.RootElement == null)
            {
                Logger.Write("RootElement is null", LogLevel.Error);
                return;
            }

            _viewModel.AutoFillExists = FamilyCacheHelper.ContainsCache(ElementSelector.RootElement);
            AutoFillButton.IsEnabled = _viewModel.AutoFillExists;

            // When exactly one component type is available, it is chosen automatically.
            if (_viewModel.AvailableComponentTypes.Length == 1)
            {
                _viewModel.ComponentType = _viewModel.AvailableComponentTypes[0];
            }
        }

        public void ChangeSelectionLevel(ElementSelector.SelectionLevel selectionLevel)
        {
            // Like the click handlers, this re-enters through Dispatch with the pane disabled, so
            // the level change runs during a request.
            if (!IsExecutingRevitRequest)
            {
                Dispatch(() => ChangeSelectionLevel(selectionLevel), disablePane: true);
                return;
            }

            SetEffectiveSelectionLevel(selectionLevel);
        }

        /// <summary>
        /// Expects ElementSelector to be set. Stores the effective level that later saves use,
        /// keeps the three buttons mutually exclusive and refreshes the counts.
        /// </summary>
        private void SetEffectiveSelectionLevel(ElementSelector.SelectionLevel selectionLevel)
        {
            _selectionLevel = selectionLevel;

            SelectFamilyButton.IsChecked = selectionLevel == ElementSelector.SelectionLevel.Family;
            SelectTypeButton.IsChecked = selectionLevel == ElementSelector.SelectionLevel.Type;
            SelectElementButton.IsChecked = selectionLevel == ElementSelector.SelectionLevel.Element;

            ElementSelector.SelectionLevelChanged(selectionLevel);

            UpdateSelectionInfo();
        }
        
        private void CheckElement(Element element)
        {
            if (element == null)
                return;

            var errors = PcfBuilder.CheckElements(new List<Element> { element });
            ShowCurrentSelectionCheckInfo(ElementCheckMessageFormatter.Format(errors));
        }



        private void UpdateSelectionInfo()
        {
            if (FamilySelectionCount == null || TypeSelectionCount == null || ElementSelectionCount == null)
                return;
            
            // A missing selector or selection shows 0. The element count is 1 or 0, depending on
            // whether a root element exists.
            FamilySelectionCount.Text = ElementSelector?.FamilySelection?.Count.ToString() ?? "0";
            TypeSelectionCount.Text = ElementSelector?.TypeSelection?.Count.ToString() ?? "0";
            ElementSelectionCount.Text = ElementSelector?.RootElement != null ? "1" : "0";
        }



    }
}
