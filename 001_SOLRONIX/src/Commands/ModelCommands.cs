/*
 * The element editor's whole-model actions, run from its pane inside the API context. AutoFill
 * gives every piping element of the active view that has no stored mapping the entry the family
 * cache holds for its family (or, for pipes, its type), stored for that element alone, so mappings
 * already stored at any level stay as they are. CheckModel runs the PCF
 * check over the view's piping elements, colours them by result and shows the worst result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Features.ElementEditor.Revit;
using SOLRONIX.Features.ElementEditor.Services;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence;
using SOLRONIX.Persistence.Models;
using SOLRONIX.Revit.Parameters;
using SOLRONIX.Revit.WorkingViews;
using SOLRONIX.UI.Dialogs;

namespace SOLRONIX.Commands
{
    internal static class ModelElements
    {
        /// <summary>
        /// The elements of the active view the editor can map: family instances and MEP curves of
        /// the working view's categories, without insulation.
        /// </summary>
        internal static List<Element> Collect(UIApplication uiApplication)
        {
            Document document = uiApplication?.ActiveUIDocument?.Document;
            View view = uiApplication?.ActiveUIDocument?.ActiveGraphicalView;
            if (document == null || view == null)
            {
                return new List<Element>();
            }

            var filter = new ElementSelectionFilter();
            var categories = new HashSet<ElementId>(WorkingViewCategories.ModelCategoryIds);
            return new FilteredElementCollector(document, view.Id)
                .WhereElementIsNotElementType()
                .Where(element => element.Category != null && categories.Contains(element.Category.Id) && filter.AllowElement(element))
                .ToList();
        }
    }

    internal static class AutoFillCommand
    {
        internal static Result Run(UIApplication uiApplication)
        {
            Document document = uiApplication?.ActiveUIDocument?.Document;
            if (document == null)
            {
                return Result.Cancelled;
            }

            try
            {
                int filled = 0;
                int failed = 0;
                using (var transaction = new Transaction(document, "SOLRONIX - Auto Fill Model"))
                {
                    transaction.Start();
                    foreach (Element element in ModelElements.Collect(uiApplication))
                    {
                        if (!FamilyCacheHelper.ContainsCache(element)
                            || DocumentDataStore.GetEffectiveElementMapping(element).Count > 0)
                        {
                            continue;
                        }

                        Dictionary<string, string> values = ParameterHelper.ParseStringToDictionary(FamilyCacheHelper.LoadCache(element));
                        if (values.Count == 0)
                        {
                            continue;
                        }

                        // Element scope: a family or type write would drop the element entries below it.
                        if (DocumentDataStore.ApplyElementMapping(element, MappingScope.Element, values.ToDictionary(v => v.Key, v => v.Value)))
                        {
                            filled++;
                        }
                        else
                        {
                            failed++;
                        }
                    }

                    if (transaction.Commit() != TransactionStatus.Committed)
                    {
                        DocumentDataStore.Invalidate(document);
                        Logger.Write("Auto fill model did not commit.", LogLevel.Error);
                        return Result.Failed;
                    }
                }
                DocumentDataStore.Invalidate(document);

                Logger.Write($"Auto fill model: {filled} mappings filled from the family cache, {failed} failed.", filled > 0 ? LogLevel.Success : LogLevel.Info);
                TaskDialog.Show(LocalizationService.GetString("AutoFill_Title"),
                    LocalizationService.GetString("AutoFill_Result", filled, failed));
                return failed == 0 ? Result.Succeeded : Result.Failed;
            }
            catch (Exception ex)
            {
                DocumentDataStore.Invalidate(document);
                Logger.WriteException("Auto fill model", ex);
                return Result.Failed;
            }
        }
    }

    internal static class CheckModelCommand
    {
        internal static Result Run(UIApplication uiApplication)
        {
            try
            {
                List<Element> elements = ModelElements.Collect(uiApplication);
                if (elements.Count == 0)
                {
                    TaskDialog.Show(LocalizationService.GetString("CheckModel_Title"), LocalizationService.GetString("CheckModel_NoElements"));
                    return Result.Cancelled;
                }

                List<ParsingResult> results = PcfBuilder.CheckElements(elements);
                PcfBuilder.VisualizeValidationResults(results);

                PcfBuilder.ParsingErrorType worst = ParsingResult.GetWorstResult(results);
                int errors = results.Count(r => r.Type == PcfBuilder.ParsingErrorType.Error);
                int warnings = results.Count(r => r.Type == PcfBuilder.ParsingErrorType.Warning);
                Logger.Write($"Model check: {elements.Count} elements, {errors} errors, {warnings} warnings.");
                ModelCheckDialog.Show(worst, LocalizationService.GetString("CheckModel_Title"),
                    LocalizationService.GetString("CheckModel_Result", elements.Count, errors, warnings));
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Logger.WriteException("Check model", ex);
                return Result.Failed;
            }
        }
    }
}
