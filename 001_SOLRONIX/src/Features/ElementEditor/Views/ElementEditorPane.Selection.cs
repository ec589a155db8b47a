/*
 * Follows the current selection in the model. RefreshCurrentSelectionInfo builds a signature of
 * the selected ids and acts only when it differs from the last one. A single allowed element is
 * loaded into a fresh view model; any other selection clears it. The info text and a PCF check of
 * that element are then shown. Two selection levels are kept: the preferred one chosen by the user
 * and the effective one used for saving. They can differ, because curve elements cannot be mapped
 * at family level. The radio buttons and the count labels mirror the effective level.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Features.ElementEditor.Models;
using SOLRONIX.Features.ElementEditor.Revit;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Features.ElementEditor.ViewModels;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Elements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SOLRONIX.Features.ElementEditor.Views
{
    public partial class ElementEditorPane
    {
        /// <summary>
        /// Does nothing unless a pane exists, a document is open, the working view is active and
        /// the pane is shown.
        /// </summary>
        public static void RefreshCurrentSelectionInfo(UIApplication app)
        {
            ElementEditorPane instance = Instance;
            Autodesk.Revit.DB.Document document = app?.ActiveUIDocument?.Document;
            if (instance == null ||
                document == null ||
                !ElementEditorContext.IsWorkingView(app))
            {
                return;
            }

            try
            {
                DockablePane pane = app.GetDockablePane(PaneId);
                if (!pane.IsShown())
                {
                    return;
                }

                instance.EnsureDocument(app);
                List<ElementId> selectedIds =
                    ElementEditorSelectionReader.GetSelectedIds(app.ActiveUIDocument);
                string signature = ElementEditorSelectionReader.GetSelectionSignature(selectedIds);
                // An unchanged selection leaves everything as is, so repeated calls do not rebuild
                // the model.
                bool selectionChanged = !string.Equals(
                    signature,
                    instance._currentSelectionSignature,
                    StringComparison.Ordinal);
                if (selectionChanged)
                {
                    instance._currentSelectionSignature = signature;
                    // Only one selected element that passes ElementSelectionFilter is loaded; an
                    // empty, multiple or rejected selection clears the model.
                    if (selectedIds.Count == 1)
                    {
                        Autodesk.Revit.DB.Element selectedElement =
                            document.GetElement(selectedIds[0]);
                        if (selectedElement != null &&
                            new ElementSelectionFilter().AllowElement(selectedElement))
                        {
                            // The selector may have been dropped by a document change, so it is
                            // recreated here before loading.
                            instance.ElementSelector ??= new ElementSelector(
                                app.ActiveUIDocument,
                                notMapping: true);
                            instance.LoadSelectedElement(selectedElement.Id);
                        }
                        else
                        {
                            instance.ClearSelectedElementModel();
                        }
                    }
                    else
                    {
                        instance.ClearSelectedElementModel();
                    }

                    instance.UpdateCurrentSelectionInfo(document, selectedIds);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at debug level and not rethrown, so a failed refresh does not
                // interrupt the caller.
                Logger.Write(ex, LogLevel.Debug);
            }
        }

        private void UpdateCurrentSelectionInfo(Autodesk.Revit.DB.Document document,
            IList<ElementId> selectedIds)
        {
            if (CurrentSelectionInfo == null)
            {
                return;
            }

            // Old check text is cleared first; for a single element CheckElement fills it again.
            ClearCurrentSelectionCheckInfo();
            int selectedCount = selectedIds?.Count ?? 0;
            if (selectedCount == 0)
            {
                CurrentSelectionInfo.Text = LocalizationService.GetString("Pane_NoCurrentSelection");
            }
            else if (selectedCount > 1)
            {
                CurrentSelectionInfo.Text = LocalizationService.GetString(
                    "Pane_MultipleCurrentSelection",
                    selectedCount);
            }
            else
            {
                Autodesk.Revit.DB.Element selectedElement = document.GetElement(selectedIds[0]);
                if (selectedElement == null)
                {
                    // An id that no longer resolves to an element is shown like an empty
                    // selection.
                    CurrentSelectionInfo.Text =
                        LocalizationService.GetString("Pane_NoCurrentSelection");
                }
                else
                {
                    CurrentSelectionInfo.Text =
                        ElementEditorSelectionReader.GetElementInfo(document, selectedElement);
                    CheckElement(selectedElement);
                }
            }
        }

        private void ClearCurrentSelectionCheckInfo()
        {
            if (CurrentSelectionCheckInfo == null)
            {
                return;
            }

            CurrentSelectionCheckInfo.Text = string.Empty;
            CurrentSelectionCheckInfo.Visibility = Visibility.Collapsed;
        }

        private void ShowCurrentSelectionCheckInfo(string text)
        {
            if (CurrentSelectionCheckInfo == null)
            {
                return;
            }

            CurrentSelectionCheckInfo.Text = text ?? string.Empty;
            CurrentSelectionCheckInfo.Visibility = string.IsNullOrWhiteSpace(text)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private void ClearSelectedElementModel()
        {
            _viewModel = null;
            DataContext = null;
            // Focus snapshots belong to the discarded model, so they are dropped with it.
            _tableFocusValues.Clear();
            AutoFillButton.IsEnabled = false;
            ElementSelector?.Clear();
            UpdateSelectionInfo();
        }

        /// <summary>
        /// Element and Type buttons are checked at once; SetEffectiveSelectionLevel later sets all
        /// three buttons when the possibly dispatched change runs.
        /// </summary>
        public void SelectMappingLevel(ElementSelector.SelectionLevel level)
        {
            if (level == ElementSelector.SelectionLevel.Element)
            {
                SelectElementButton.IsChecked = true;
            }
            if (level == ElementSelector.SelectionLevel.Type)
            {
                SelectTypeButton.IsChecked = true;
            }
            ChangeSelectionLevel(level);
        }

        private void LoadSelectedElement(ElementId selectedId)
        {
            // Loading always starts from a cleared model, so a failed load leaves the pane empty.
            ClearSelectedElementModel();

            if (ElementSelector == null)
            {
                return;
            }

            ElementSelector.SelectionLevel preferredLevel = _preferredSelectionLevel;
            _selectionLevel = preferredLevel;
            ElementSelector.Select(preferredLevel, selectedId);

            if (ElementSelector.RootElement == null)
            {
                // No root element was resolved: the counts are refreshed and no view model is
                // built.
                UpdateSelectionInfo();
                return;
            }

            ElementSelector.SelectionLevel effectiveLevel = _preferredSelectionLevel;
            // Curve elements are promoted from Family to Type. Example: with Family preferred, a
            // pipe shows Type checked. _preferredSelectionLevel stays Family, so a fitting
            // selected next loads at Family again.
            if (ElementSelector.RootElement is MEPCurve &&
                effectiveLevel == ElementSelector.SelectionLevel.Family)
            {
                effectiveLevel = ElementSelector.SelectionLevel.Type;
            }
            SetEffectiveSelectionLevel(effectiveLevel);

            ConnectorSet c = ElementConnectorAccess.GetConnectorSet(ElementSelector.RootElement);
            // An element with no connector set or zero connectors gets no view model, and the pane
            // stays unbound.
            int? connectorCount = c?.Cast<Connector>().ToList().Count();
            if (connectorCount == null || connectorCount < 1) {
                return;
            }

            _viewModel = new ElementEditorViewModel(connectorCount, ElementSelector.RootElement, this);
            DataContext = _viewModel;
            _viewModel.IsPipe = ElementSelector.RootElement is MEPCurve;

            // Stored mapping values are loaded after the view model is bound.
            _mappingService.LoadFromElement(ElementSelector.RootElement,_viewModel);

            _viewModel.AutoFillExists = FamilyCacheHelper.ContainsCache(ElementSelector.RootElement);
            AutoFillButton.IsEnabled = _viewModel.AutoFillExists;

            // When exactly one component type is possible it is chosen automatically.
            if (_viewModel.AvailableComponentTypes.Length == 1)
            {
                _viewModel.ComponentType = _viewModel.AvailableComponentTypes[0];
            }
        }

        public void ChangeSelectionLevel(ElementSelector.SelectionLevel selectionLevel)
        {
            if (!IsExecutingRevitRequest)
            {
                Dispatch(() => ChangeSelectionLevel(selectionLevel), disablePane: true);
                return;
            }

            SetEffectiveSelectionLevel(selectionLevel);
        }

        private void SetEffectiveSelectionLevel(ElementSelector.SelectionLevel selectionLevel)
        {
            // _selectionLevel is the level that QueueMappingSave and Save pass to the mapping
            // service.
            _selectionLevel = selectionLevel;
            SelectFamilyButton.IsChecked = selectionLevel == ElementSelector.SelectionLevel.Family;
            SelectTypeButton.IsChecked = selectionLevel == ElementSelector.SelectionLevel.Type;
            SelectElementButton.IsChecked = selectionLevel == ElementSelector.SelectionLevel.Element;
            ElementSelector.SelectionLevelChanged(selectionLevel);
            UpdateSelectionInfo();
        }

        private void CheckElement(Autodesk.Revit.DB.Element element)
        {
            if (element == null)
            {
                return;
            }

            // The element is checked alone as a one-item list; blank formatted text hides the
            // check line.
            List<ParsingResult> results = PcfBuilder.CheckElements(
                new List<Autodesk.Revit.DB.Element> { element });
            ShowCurrentSelectionCheckInfo(ElementCheckMessageFormatter.Format(results));
        }

        private void UpdateSelectionInfo()
        {
            if (FamilySelectionCount == null ||
                TypeSelectionCount == null ||
                ElementSelectionCount == null)
            {
                return;
            }

            FamilySelectionCount.Text = $"{ElementSelector?.FamilySelection?.Count ?? 0}";
            TypeSelectionCount.Text = $"{ElementSelector?.TypeSelection?.Count ?? 0}";
            // The element count is only ever 0 or 1, depending on whether a root element exists.
            ElementSelectionCount.Text = $"{(ElementSelector?.RootElement != null ? 1 : 0)}";
        }

    }
}
