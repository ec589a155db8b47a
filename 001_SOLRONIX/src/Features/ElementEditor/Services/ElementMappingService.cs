/*
 * Moves component mappings between the document and the element editor. LoadFromElement fills the
 * view model from the element's effective stored mapping. CreateWriteRequest turns the chosen
 * selection level into a scope and the list of elements that scope covers. Save writes the values
 * through DocumentDataStore for the root element and scope, runs a PCF build over the affected
 * elements as a check, and reports the outcome through WriteCompleted. Save rechecks the request
 * because the root element may have become invalid since it was built.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Features.ElementEditor.Configuration;
using SOLRONIX.Features.ElementEditor.Models;
using SOLRONIX.Features.ElementEditor.Revit;
using SOLRONIX.Features.ElementEditor.ViewModels;
using SOLRONIX.Infrastructure.Localization;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence;
using SOLRONIX.Revit.Parameters;
using System;
using System.Collections.Generic;
using System.Linq;
using SOLRONIX.Persistence.Models;

namespace SOLRONIX.Features.ElementEditor.Services
{
    internal sealed class ElementMappingService
    {
        /// <summary>
        /// Raised once for each Save that passes validation, with either the computed result or an
        /// aborted result after an exception; it is not raised when the request is rejected up
        /// front.
        /// </summary>
        public event Action<ElementWriteResult>? WriteCompleted;

        public void LoadFromElement(
            Element element,
            ElementEditorViewModel model)
        {
            ElementMappingMapper.ReadInto(
                DocumentDataStore.GetEffectiveElementMapping(element),
                model);

            // Pipes with no stored component type default to the catalog entry named PIPE; if the
            // catalog has no such entry, the type stays null.
            if (element is Pipe
                && model.ComponentType is null)
            {
                model.ComponentType = ComponentCatalog.ComponentTypes
                    .FirstOrDefault(component => component.Name == "PIPE");
            }
        }

        public ElementMappingWriteRequest CreateWriteRequest(
            Dictionary<string, string> values,
            ElementSelector selector,
            ElementSelector.SelectionLevel selectionLevel)
        {
            var rootElement = selector.RootElement;

            // Element level always yields just the root. Any other unknown level yields an empty
            // list here, but the scope switch below then throws, so an unknown level never
            // produces a request.
            var affectedElements = selectionLevel switch
            {
                ElementSelector.SelectionLevel.Family => selector.FamilySelection.ToList(),
                ElementSelector.SelectionLevel.Type => selector.TypeSelection.ToList(),
                ElementSelector.SelectionLevel.Element => new List<Element>
                {
                    selector.RootElement
                },
                _ => new List<Element>()
            };

            var scope = selectionLevel switch
            {
                ElementSelector.SelectionLevel.Family => MappingScope.Family,
                ElementSelector.SelectionLevel.Type => MappingScope.Type,
                ElementSelector.SelectionLevel.Element => MappingScope.Element,
                _ => throw new InvalidOperationException(
                    LocalizationService.GetString("ElementWrite_NoScope"))
            };

            return new ElementMappingWriteRequest(
                values,
                rootElement,
                affectedElements,
                scope);
        }

        public void Save(ElementMappingWriteRequest request)
        {
            // IsValidObject rejects a root element that was deleted or invalidated after the
            // request was made. An empty target list leaves nothing to write, so the method only
            // logs a warning and raises no event.
            if (request.Values == null
                || request.RootElement?.IsValidObject != true
                || request.AffectedElements == null
                || request.AffectedElements.Count == 0)
            {
                Logger.Write(
                    "Component mapping not saved: request is no longer valid.",
                    LogLevel.Warning);
                return;
            }

            Logger.Write(
                $"Component mapping started. " +
                $"Scope={request.Scope}, " +
                $"Targets={request.AffectedElements.Count}, " +
                $"Values={request.Values.Count}.");

            // This call sits outside the try block, so an exception from the family cache reaches
            // the caller and WriteCompleted is not raised.
            FamilyCacheHelper.SaveCache(
                request.Values,
                request.RootElement);

            Logger.Write("Family cache step completed.", LogLevel.Debug);

            try
            {
                int affectedCount = request.AffectedElements.Count;
                // The store receives only the root, the scope and the values, and it returns a
                // single flag, so the counts below are all-or-nothing: with 5 targets, success
                // gives Written 5 and Failed 0, while failure gives Written 0, Failed 5 and
                // Aborted.
                bool success = DocumentDataStore.ApplyElementMapping(
                    request.RootElement,
                    request.Scope,
                    request.Values);

                var result = new ElementWriteResult
                {
                    Total = affectedCount,
                    Written = success ? affectedCount : 0,
                    Failed = success ? 0 : affectedCount,
                    Aborted = !success,
                    MessageKey = success ? null : "ElementWrite_Error"
                };

                PcfBuilder.ParsingErrorType? pipelineValidation = null;
                if (success)
                {
                    // The PCF build runs only after a successful write, over the affected
                    // elements; its result appears only in the log line below and does not change
                    // the write result.
                    pipelineValidation = PcfBuilder.BuildPcf(
                        request.AffectedElements,
                        null,
                        false);
                }

                Logger.Write(
                    success
                        ? $"Component mapping completed. Targets={affectedCount}, PcfCheck={pipelineValidation}."
                        : $"Component mapping failed. Targets={affectedCount}.",
                    success ? LogLevel.Info : LogLevel.Error);

                WriteCompleted?.Invoke(result);
            }
            catch (Exception ex)
            {
                Logger.WriteException(
                    "Save component mapping",
                    ex);

                WriteCompleted?.Invoke(
                    new ElementWriteResult
                    {
                        Total = request.AffectedElements?.Count ?? 0,
                        Failed = request.AffectedElements?.Count ?? 0,
                        Aborted = true,
                        MessageKey = "ElementWrite_Error"
                    });
            }
        }
    }
}
