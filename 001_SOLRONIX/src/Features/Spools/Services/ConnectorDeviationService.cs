/*
 * Measures the gaps between connected piping connectors of the elements in an element set and
 * collects them into a ConnectorDeviationResult. Analyze walks each element's End and Physical
 * connectors and pairs them with connectors of other elements in the same set. It converts each
 * gap from feet to millimetres and records neighbours, connections, the largest gap and the
 * elements over the ISO tolerance. Split points are skipped throughout, and a load context decides
 * which elements are split points when one is given. When asked, the per-document working-view
 * state is then rewritten so that only the elements found deviating in this set stay marked, while
 * ApplyDeviatingElementStates patches that state from flags computed elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using SOLRONIX.Configuration;
using SOLRONIX.Features.Spools.Models;
using SOLRONIX.Features.Spools.Revit;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Elements;
using SOLRONIX.Revit.WorkingViews.State;

namespace SOLRONIX.Features.Spools.Services
{
    /// <summary>
    /// Service zur Analyse von Connector-Deviationen einer ElementSet.
    /// </summary>
    internal static class ConnectorDeviationService
    {
        /// <summary>
        /// Runs a full analysis that also updates the document state, and returns the largest gap
        /// in millimetres. Any exception is logged and yields 0, the same value a set without gaps
        /// returns.
        /// </summary>
        public static double GetMaxConnectorDeviation(ElementSet elementSet)
        {
            try
            {
                var analysis = Analyze(elementSet, updateDocumentState: true);
                Logger.Write($"Maximum connector deviation in set: {analysis.MaxDistanceMm:0.##} mm");
                return analysis.MaxDistanceMm;
            }
            catch (Exception ex)
            {
                Logger.WriteException("Determine maximum connector deviation", ex);
                return 0;
            }
        }

        /// <summary>
        /// Returns the largest gap in millimetres between this element's connected End or Physical
        /// piping connectors and those of any other non-split element, whether or not that element
        /// is part of a set. Returns 0 for null input, for split points and for elements without
        /// piping connectors.
        /// </summary>
        internal static double GetMaxConnectorDeviationForElement(Element element)
        {
            if (element == null || SplitPointClassifier.IsSplitPoint(element))
            {
                return 0;
            }

            var connectorManager = SpoolConnectorAccess.GetConnectorManager(element);
            var connectors = ElementConnectorAccess.FilterPipingConnectors(connectorManager?.Connectors);
            if (connectors == null)
            {
                return 0;
            }

            var maxDeviationFeet = 0.0;
            foreach (Connector sourceConnector in connectors)
            {
                // Only connected connectors are measured, and on both sides connector types other
                // than End and Physical are excluded.
                if (sourceConnector == null || !sourceConnector.IsConnected)
                {
                    continue;
                }

                if (sourceConnector.ConnectorType != ConnectorType.End &&
                    sourceConnector.ConnectorType != ConnectorType.Physical)
                {
                    continue;
                }

                foreach (Connector targetConnector in sourceConnector.AllRefs.FilterPipingConnectors())
                {
                    var targetElement = targetConnector?.Owner;
                    // Skips the connector itself, connectors owned by this same element and
                    // connectors on split points.
                    if (targetConnector == null ||
                        targetConnector == sourceConnector ||
                        targetElement == null ||
                        targetElement.Id == element.Id ||
                        SplitPointClassifier.IsSplitPoint(targetElement))
                    {
                        continue;
                    }

                    if (targetConnector.ConnectorType != ConnectorType.End &&
                        targetConnector.ConnectorType != ConnectorType.Physical)
                    {
                        continue;
                    }

                    var deviationFeet = ConnectorDeviationCalculator.GetDeviationFeet(
                        sourceConnector,
                        targetConnector);

                    if (deviationFeet > maxDeviationFeet)
                    {
                        maxDeviationFeet = deviationFeet;
                    }
                }
            }

            // Revit lengths are in feet and 1 ft = 304.8 mm, so a 0.01 ft gap returns 3.048 mm.
            return maxDeviationFeet * 304.8;
        }

        /// <summary>
        /// Runs the analysis without a load context, so SplitPointClassifier decides split points
        /// and the deviation uses the two-argument calculation.
        /// </summary>
        public static ConnectorDeviationResult Analyze(ElementSet elementSet, bool updateDocumentState)
        {
            return Analyze(elementSet, updateDocumentState, null);
        }

        /// <summary>
        /// Returns an empty result for a null or empty set. With a load context, split-point checks
        /// and the olet flag come from that context, and the summary log is left out.
        /// </summary>
        internal static ConnectorDeviationResult Analyze(
            ElementSet elementSet,
            bool updateDocumentState,
            SpoolLoadContext loadContext)
        {
            var result = new ConnectorDeviationResult();

            if (elementSet == null || elementSet.IsEmpty)
            {
                Logger.Write("ElementSet is null or empty.", LogLevel.Warning);
                return result;
            }

            // The first pass collects the ids of all non-split elements so that the second pass
            // only pairs connectors whose owners are in the set. The document is taken from the
            // first such element.
            Document doc = null;
            var elementIds = new HashSet<ElementId>();
            foreach (Element element in elementSet)
            {
                if (element == null || IsSplitPoint(element, loadContext))
                {
                    continue;
                }

                elementIds.Add(element.Id);
                if (doc == null)
                {
                    doc = element.Document;
                }
            }

            // processedIds holds the elements already fully handled. Skipping refs to them makes
            // each pair of elements count once, from whichever element comes first in the set.
            var processedIds = new HashSet<ElementId>();
            var missingConnectorManagerCount = 0;

            foreach (Element element in elementSet)
            {
                if (element == null || IsSplitPoint(element, loadContext))
                {
                    continue;
                }

                var connectorManager = SpoolConnectorAccess.GetConnectorManager(element);
                if (connectorManager == null)
                {
                    // Elements without a connector manager are only counted for the debug log.
                    missingConnectorManagerCount++;
                    continue;
                }

                var connectors = connectorManager.Connectors.FilterPipingConnectors();
                if (connectors == null)
                {
                    continue;
                }

                foreach (Connector elementConnector in connectors)
                {
                    if (elementConnector == null)
                    {
                        continue;
                    }

                    foreach (Connector refConnector in elementConnector.AllRefs.FilterPipingConnectors())
                    {
                        if (refConnector == null || refConnector == elementConnector)
                        {
                            continue;
                        }

                        var refElement = refConnector.Owner;
                        if (refElement == null ||
                            refElement.Id == element.Id ||
                            IsSplitPoint(refElement, loadContext) ||
                            !elementIds.Contains(refElement.Id) ||
                            processedIds.Contains(refElement.Id))
                        {
                            continue;
                        }

                        // Neighbours are recorded in both directions before the connection and
                        // type checks. A pair whose connectors are unconnected or of another type
                        // is therefore still listed as neighbours but adds no connection entry.
                        result.AddNeighbor(element.Id, refElement.Id);
                        result.AddNeighbor(refElement.Id, element.Id);

                        if (!elementConnector.IsConnected ||
                            (elementConnector.ConnectorType != ConnectorType.End &&
                             elementConnector.ConnectorType != ConnectorType.Physical))
                        {
                            continue;
                        }

                        if (refConnector.ConnectorType != ConnectorType.End &&
                            refConnector.ConnectorType != ConnectorType.Physical)
                        {
                            continue;
                        }

                        // The load context supplies the olet flag to the calculator, and without a
                        // context the two-argument overload is used.
                        var deviationFeet = loadContext == null
                            ? ConnectorDeviationCalculator.GetDeviationFeet(elementConnector, refConnector)
                            : ConnectorDeviationCalculator.GetDeviationFeet(
                                elementConnector,
                                refConnector,
                                loadContext.IsOlet);
                        var deviationMm = deviationFeet * 304.8;

                        result.Connections.Add(new ConnectorDeviationConnection(
                            element.Id,
                            refElement.Id,
                            deviationMm));

                        if (deviationMm > result.MaxDistanceMm)
                        {
                            result.MaxDistanceMm = deviationMm;
                        }

                        // The tolerance is compared in feet. For example, with a tolerance of
                        // 0.005 ft, a 0.01 ft gap marks both elements. The ids go into a set, so
                        // an element over tolerance on several connectors is listed once, while
                        // MaxDistanceMm covers every measured gap.
                        if (deviationFeet > SettingsManager.Iso.ToleranceInFeet)
                        {
                            result.DeviatingElementIds.Add(element.Id);
                            result.DeviatingElementIds.Add(refElement.Id);
                        }
                    }
                }

                processedIds.Add(element.Id);
            }

            // The document state is only changed when requested and when at least one non-split
            // element supplied a document.
            if (updateDocumentState && doc != null)
            {
                UpdateDeviatingElements(doc, elementSet, result.DeviatingElementIds);
            }

            if (loadContext == null)
            {
                Logger.Write(
                    $"Connector analysis completed for {elementIds.Count} elements. " +
                    $"Maximum deviation: {result.MaxDistanceMm:0.##} mm, " +
                    $"deviating elements: {result.DeviatingElementIds.Count}, " +
                    $"elements without connector manager: {missingConnectorManagerCount}.",
                    LogLevel.Debug);
            }

            return result;
        }

        /// <summary>
        /// Sets or clears the deviating mark for each id: true adds the mark and false removes it.
        /// Ids not in the dictionary keep their current mark. Does nothing for a null document, for
        /// empty input or when the document yields no key.
        /// </summary>
        internal static void ApplyDeviatingElementStates(
            Document doc,
            IReadOnlyDictionary<ElementId, bool> deviationStates)
        {
            if (doc == null || deviationStates == null || deviationStates.Count == 0)
            {
                return;
            }

            var key = WorkingViewStateStore.GetDocumentKey(doc);
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            var state = WorkingViewStateStore.GetOrCreate(doc, key, logCreation: false);
            foreach (var item in deviationStates)
            {
                if (item.Value)
                {
                    state.DeviatingElements.Add(item.Key);
                }
                else
                {
                    state.DeviatingElements.Remove(item.Key);
                }
            }
        }

        /// <summary>
        /// Replaces the marks for this set. Every element in it, split points included, is unmarked
        /// first, and then only the ids found deviating are marked again. Elements that came back
        /// within tolerance therefore lose their mark, while elements outside the set keep theirs.
        /// </summary>
        private static void UpdateDeviatingElements(
            Document doc,
            ElementSet elementSet,
            HashSet<ElementId> deviatingElementIds)
        {
            var key = WorkingViewStateStore.GetDocumentKey(doc);
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            var state = WorkingViewStateStore.GetOrCreate(doc, key, logCreation: false);
            foreach (Element element in elementSet)
            {
                if (element != null)
                {
                    state.DeviatingElements.Remove(element.Id);
                }
            }

            foreach (var elementId in deviatingElementIds)
            {
                state.DeviatingElements.Add(elementId);
            }
        }

        /// <summary>
        /// Uses the load context's classification when a context is given and falls back to
        /// SplitPointClassifier otherwise.
        /// </summary>
        private static bool IsSplitPoint(Element element, SpoolLoadContext loadContext)
        {
            return loadContext?.IsSplitPoint(element) ?? SplitPointClassifier.IsSplitPoint(element);
        }
    }
}
