#if LRPS_MODULE
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using telretia.Core;

namespace telretia.Modules.LRPS
{
    /// <summary>
    /// External command to export the selected elements, or the visible masses of the active view, to an LRPS JSON file.
    /// </summary>
    [TransactionAttribute(TransactionMode.ReadOnly)]
    public class ExportLrpsJsonCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData,
                             ref string message,
                             ElementSet elementSet)
        {
            using var operation = TelretiaRuntime.EnterOperation();
            if (operation is null) return Result.Cancelled;

            try
            {
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document doc = uidoc.Document;
                string userName = commandData.Application.Application.Username;
                var selectedElementIds = uidoc.Selection.GetElementIds().ToList();
                bool exportSelection = selectedElementIds.Any();

                TaskDialogResult selectionResult = ShowCoordinateSystemDialog(exportSelection, selectedElementIds.Count);
                if (selectionResult == TaskDialogResult.Cancel)
                {
                    Logger.Write("Coordinate system selection was cancelled by user.", LogLevel.Info);
                    return Result.Cancelled;
                }

                CoordinateSystemOption coordinateSystemOption = GetCoordinateSystemOption(selectionResult);
                var exportElements = new List<Element>();
                var exportCategories = new HashSet<Category>();
                CollectSelectedElements(doc, selectedElementIds, exportElements, exportCategories);

                if (exportElements.Any())
                {
                    Logger.Write($"Exporting {exportElements.Count} selected element(s).", LogLevel.Info);
                    return LrpsJsonExportService.Export(
                        exportElements,
                        exportCategories,
                        doc,
                        userName,
                        "SelectedElements",
                        coordinateSystemOption);
                }

                CollectVisibleMasses(doc, exportElements, exportCategories);
                Logger.Write($"Exporting {exportElements.Count} visible mass element(s) from the active view.", LogLevel.Info);
                return LrpsJsonExportService.Export(
                    exportElements,
                    exportCategories,
                    doc,
                    userName,
                    "VisibleMassesInActiveView",
                    coordinateSystemOption);
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                Logger.Write("LRPS JSON export was cancelled by user.", LogLevel.Info);
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Logger.Write("LRPS JSON export failed while preparing or exporting document data.", LogLevel.Error);
                Logger.Write(ex, LogLevel.Error);

                message = i18n.GetString("LRPS_ExportFailed");
                return Result.Failed;
            }
        }

        private static TaskDialogResult ShowCoordinateSystemDialog(bool exportSelection, int selectedElementCount)
        {
            var dialog = new telretiaDialog(
                i18n.GetString("LRPS_CoordinateSelectionDialogTitle"),
                "LRPS_CoordinateSelectionDialogHelp",
                TaskDialogIcon.TaskDialogIconInformation)
            {
                MainInstruction = i18n.GetString("LRPS_CoordinateSelectionDialogMainInstruction"),
                MainContent = exportSelection
                    ? i18n.GetString("LRPS_ExportScopeSelection", selectedElementCount)
                    : i18n.GetString("LRPS_ExportScopeVisibleMasses")
            };

            dialog.AddCommandLink(
                TaskDialogCommandLinkId.CommandLink1,
                i18n.GetString("LRPS_CoordinateSelectionCommandLink1"));
            dialog.AddCommandLink(
                TaskDialogCommandLinkId.CommandLink2,
                i18n.GetString("LRPS_CoordinateSelectionCommandLink2"));
            dialog.AddCommandLink(
                TaskDialogCommandLinkId.CommandLink3,
                i18n.GetString("LRPS_CoordinateSelectionCommandLink3"));
            dialog.AddCommandLink(
                TaskDialogCommandLinkId.CommandLink4,
                i18n.GetString("LRPS_CoordinateSelectionCommandLink4"));
            dialog.CommonButtons = TaskDialogCommonButtons.Cancel;

            return dialog.Show();
        }

        private static void CollectSelectedElements(
            Document doc,
            List<ElementId> selectedElementIds,
            List<Element> exportElements,
            HashSet<Category> exportCategories)
        {
            foreach (ElementId elementId in selectedElementIds)
            {
                Element? element = doc.GetElement(elementId);
                if (element == null)
                {
                    continue;
                }

                exportElements.Add(element);
                exportCategories.Add(element.Category);
            }
        }

        private static void CollectVisibleMasses(
            Document doc,
            List<Element> exportElements,
            HashSet<Category> exportCategories)
        {
            var collector = new FilteredElementCollector(doc, doc.ActiveView.Id);
            collector.OfCategory(BuiltInCategory.OST_Mass).WhereElementIsNotElementType();
            foreach (Element element in collector)
            {
                exportElements.Add(element);
            }

            exportCategories.Add(Category.GetCategory(doc, BuiltInCategory.OST_Mass));
        }

        private static CoordinateSystemOption GetCoordinateSystemOption(TaskDialogResult result)
        {
            return result switch
            {
                TaskDialogResult.CommandLink1 => CoordinateSystemOption.Internal,
                TaskDialogResult.CommandLink2 => CoordinateSystemOption.Project,
                TaskDialogResult.CommandLink3 => CoordinateSystemOption.Shared,
                TaskDialogResult.CommandLink4 => CoordinateSystemOption.SurveyPoint,
                _ => CoordinateSystemOption.Internal
            };
        }
    }
}
#endif // LRPS_MODULE
