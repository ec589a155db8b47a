/*
 * Colours each element named in a list of check results by writing a solid surface fill pattern
 * and colour into the working view's graphic overrides. Apply looks up the model's session state,
 * resolves the working view from its cached id, and keeps one result per element. It then picks a
 * colour through GetElementCheckColor and writes only overrides that differ from what Revit
 * already holds. ParsingVisualStates and WorkingViewElementOverridesCache are updated for every
 * element, so later check or selection passes can skip Revit reads. SetElementOverrides is called
 * without starting a transaction, so the caller must have one open on the document.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence;
using SOLRONIX.Revit.Elements;
using SOLRONIX.Revit.WorkingViews.Caching;
using SOLRONIX.Revit.WorkingViews.State;
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Revit.WorkingViews.Visualization
{
    /// <summary>
    /// Applies check results.
    /// </summary>
    internal static class WorkingViewCheckVisualizer
    {
        /// <summary>
        /// Applies check results.
        /// </summary>
        public static void Apply(Document doc, List<ParsingResult> parsingResults)
        {
            // Do nothing when input is invalid
            if (doc == null || parsingResults == null || parsingResults.Count == 0)
            {
                return;
            }

            // Resolve runtime state for this model.
            // DocumentKey identifies model path/title to keep multi-document state isolated.
            if (!WorkingViewStateStore.TryGet(doc, out var state))
            {
                // Apply never creates state. Without an entry made earlier through
                // WorkingViewStateStore.GetOrCreate for this document key, the results are
                // ignored.
                return;
            }

            // Resolve active working view from cached id.
            // This keeps visualization independent from UI control references.
            View view = doc.GetElement(state.WorkingViewId) as View;
            // An invalid or no longer existing WorkingViewId also resolves to null and ends the
            // pass without changes.
            if (view == null)
            {
                return;
            }
            // Runs before the loop reads ParsingVisualStates for this view.
            WorkingViewVisualStateCache.EnsureParsingForView(view, state);

            // Shared pattern for all check overrides.
            ElementId patternId = state.SurfaceForegroundPatternId;

            // Skip writing identical overrides again. This keeps repeated check runs
            // responsive because OGS generation is often slower than the PCF check itself.
            HashSet<ElementId> deviatingElements = state.DeviatingElements;

            // These counters only feed the debug log line. Every result either takes the cache-hit
            // branch or reads overrides, so cacheHits plus overridesRead equals the number of
            // prioritized results.
            int cacheHits = 0;
            int overridesRead = 0;
            int overridesWritten = 0;

            // Revit allows one override per element per view. Keep the most severe result,
            // otherwise repeated iterator passes can leave worse results depending on result order.
            List<ParsingResult> prioritizedResults;
            using (PerformanceLog.DetailMeasurement _ = PerformanceLog.MeasureDetail("Visualization: group and prioritize results"))
            {
                // Results without an element are dropped and the rest are grouped by element id.
                // Each group then keeps its first Error, else its first Warning, else its first
                // entry. Example: Okay, Warning, Error for one pipe keeps the Error; Okay then
                // Warning keeps the Warning; two Okay results keep the first.
                prioritizedResults = parsingResults
                    .Where(result => result?.Element != null)
                    .GroupBy(result => result.Element.Id)
                    .Select(group =>
                        group.FirstOrDefault(result => result.Type == PcfBuilder.ParsingErrorType.Error)
                        ?? group.FirstOrDefault(result => result.Type == PcfBuilder.ParsingErrorType.Warning)
                        ?? group.First())
                    .ToList();
            }

            // Apply one override per affected element.
            foreach (ParsingResult result in prioritizedResults)
            {
                Element el = result.Element;
                ElementId elementId = el.Id;
                Color color;
                using (PerformanceLog.DetailMeasurement _ = PerformanceLog.MeasureDetail("Visualization: determine target color total"))
                {
                    color = GetElementCheckColor(result, deviatingElements);
                }
                // Only the pattern id and the three RGB channels take part in the comparison
                // below.
                ParsingVisualState desiredState = new ParsingVisualState(patternId, color);

                // A valid session state is enough to skip the Revit API read. Check and selection
                // visualization use the same active view, so removing the read also removes a
                // second OGS generation from a selection-change operation.
                if (state.ParsingVisualStates.TryGetValue(elementId, out ParsingVisualState currentState)
                    && currentState.Equals(desiredState))
                {
                    cacheHits++;
                    continue;
                }

                OverrideGraphicSettings overrides;
                using (PerformanceLog.DetailMeasurement _ = PerformanceLog.MeasureDetail("Visualization: GetElementOverrides"))
                {
                    // The returned settings are changed in place and written back whole. This
                    // keeps transparency and line colours already set on the element, such as the
                    // selection highlighting.
                    overrides = view.GetElementOverrides(elementId);
                }
                overridesRead++;

                bool changed = false;

                using (PerformanceLog.DetailMeasurement _ = PerformanceLog.MeasureDetail("Visualization: compare and prepare graphic values"))
                {
                    // Keep the minimal required state for this visualization pass.
                    if (overrides.SurfaceForegroundPatternId != patternId)
                    {
                        overrides.SetSurfaceForegroundPatternId(patternId);
                        changed = true;
                    }

                    // Translate semantic state to solid fill color.
                    if (!RevitColorComparer.AreEqual(overrides.SurfaceForegroundPatternColor, color))
                    {
                        overrides.SetSurfaceForegroundPatternColor(color);
                        changed = true;
                    }
                }

                if (changed)
                {
                    using (PerformanceLog.DetailMeasurement _ = PerformanceLog.MeasureDetail("Visualization: SetElementOverrides"))
                    {
                        view.SetElementOverrides(elementId, overrides);
                    }
                    overridesWritten++;
                }

                // store the current color state even when no write was necessary. This makes it
                // safe to skip future API reads when selection changes and the check result is unchanged.
                using (PerformanceLog.DetailMeasurement _ = PerformanceLog.MeasureDetail("Visualization: synchronize graphics cache"))
                {
                    // The cache receives the settings that now match the view, whether or not they
                    // were written. This lets a later selection pass read the check colour from
                    // the cache.
                    WorkingViewElementOverridesCache.Store(view, state, elementId, overrides);
                }
                // After this, the next Apply with the same pattern and colour for this element
                // takes the cache-hit branch.
                state.ParsingVisualStates[elementId] = desiredState;
            }

            Logger.Write(
                $"Parsing OGS: {overridesWritten}/{prioritizedResults.Count} written, {overridesRead} read, {cacheHits} cache hits",
                LogLevel.Debug);
        }

        /// <summary>
        /// Gets the color for a check result. Connectorless elements, equipment, and
        /// connector deviations get their own colors instead of relying on the report text.
        /// </summary>
        private static Color GetElementCheckColor(ParsingResult result, HashSet<ElementId> deviatingElements)
        {
            // The checks run in a fixed order and the first match wins: no connector set, then
            // equipment, then connector deviation, then the result type.
            Element element = result.Element;

            // An element without connectors gets NoConnectorColor even when its kept result is an
            // Error, because this test comes first.
            if (!ElementHasConnector(element))
            {
                return WorkingViewVisualSettings.NoConnectorColor;
            }

            if (IsEquipment(element))
            {
                return WorkingViewVisualSettings.EquipmentColor;
            }

            // A deviating element is coloured as a deviation only while its kept result is not an
            // Error. Example: deviating with Warning or Okay gives ConnectorDeviationColor, while
            // deviating with Error falls through to ErrorColor.
            if (deviatingElements.Contains(element.Id)
                && result.Type != PcfBuilder.ParsingErrorType.Error)
            {
                return WorkingViewVisualSettings.ConnectorDeviationColor;
            }

            return WorkingViewVisualSettings.GetColorFor(result.Type);
        }

        private static bool ElementHasConnector(Element element)
        {
            using (PerformanceLog.DetailMeasurement _ = PerformanceLog.MeasureDetail("Visualization: read ConnectorSet for color selection"))
            {
                // Any non-null connector set counts as having connectors, even an empty one.
                return ElementConnectorAccess.GetConnectorSet(element) != null;
            }
        }

        private static bool IsEquipment(Element element)
        {
            using (PerformanceLog.DetailMeasurement _ = PerformanceLog.MeasureDetail("Visualization: equipment detection including mapping"))
            {
                if (element == null) return false;

                // effektive Mapping-Informationen holen
                var mapping = DocumentDataStore.GetEffectiveElementMapping(element);
                // Elements without an effective mapping, or whose mapping lacks a COMPONENTTYPE
                // entry, never count as equipment.
                if (mapping == null) return false;

                // PCF-Komponententyp nachschlagen
                if (!mapping.TryGetValue("COMPONENTTYPE", out string componentType))
                    return false;

                // EQUIPMENT?
                return string.Equals(componentType, "EQUIPMENT", System.StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
