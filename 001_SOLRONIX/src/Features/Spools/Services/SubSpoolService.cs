/*
 * Splits a spool into sub-spools by breadth-first traversal of its members, treating split-point
 * fittings as barriers that belong to no sub-spool, and gives each sub-spool its largest connector
 * deviation. LoadSubspoolsAndDeviation is the full path: it analyzes the connector graph once,
 * records deviation states in the optional load context, builds sub-spools from the analysis's
 * neighbor ids and takes deviations from the analyzed connections. The public GetSubspools
 * overload has no analysis, so it walks Revit connectors directly and measures each sub-spool
 * separately.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Elements;
using SOLRONIX.Features.Spools.Models;
using SOLRONIX.Features.Spools.Revit;

namespace SOLRONIX.Features.Spools.Services
{
    internal static class SubSpoolService
    {
        /// <summary>
        /// Gets the subspools of a given spool.
        /// </summary>
        /// <param name="doc">The document object.</param>
        /// <param name="spoolElements">The spool elements.</param>
        /// <param name="spoolName">The name of the spool.</param>
        /// <returns>A list of subspools.</returns>
        public static List<SubSpoolElement> GetSubspools(Document doc, ElementSet spoolElements, string spoolName)
        {
            return GetSubspools(doc, spoolElements, spoolName, null, null);
        }

        /// <summary>
        /// Splits a single spool into subspools along split points.
        /// Split points are not included in any subspool and segment the spool into its manufacturable
        /// sections. A spool with fewer than two subspools after splitting is treated as unsplittable
        /// and an empty list is returned.
        /// </summary>
        private static List<SubSpoolElement> GetSubspools(Document doc, ElementSet spoolElements, string spoolName, ConnectorDeviationResult deviationAnalysis, SpoolLoadContext loadContext)
        {
            // Iterate over the spool elements and find the subspools
            var subspools = new List<SubSpoolElement>();
            // Shared across all traversals, so every element ends up in exactly one sub-spool.
            var visited = new HashSet<ElementId>();

            // Members that belong to this spool (split points are deliberately excluded).
            var spoolElementIds = new HashSet<ElementId>();
            // Turns neighbor ids from the deviation analysis back into elements; ids outside this
            // spool have no entry and are not followed.
            var spoolElementsById = new Dictionary<ElementId, Element>();

            foreach (Element element in spoolElements)
            {
                if (element == null)
                    continue;

                spoolElementIds.Add(element.Id);
                spoolElementsById[element.Id] = element;
            }

            // Split points delineate the spool but are neither traversed nor assigned to a subspool.
            var splitPointIds = new HashSet<ElementId>();
            foreach (Element element in spoolElements)
            {
                // A load context, when given, decides what is a split point; otherwise
                // SplitPointClassifier checks the family, type and element name.
                if (loadContext?.IsSplitPoint(element) ?? SplitPointClassifier.IsSplitPoint(element))
                    splitPointIds.Add(element.Id);
            }

            // Iterate over the spool elements
            int subspoolCount = 1;
            // Each element not yet reached starts a new component. Example: for a chain A-B-S-C-D
            // where S is a split point and A comes first in the set, A collects A and B into
            // spoolName-1, then C collects C and D into spoolName-2, and S is in neither.
            foreach (Element element in spoolElements)
            {
                // Skip already visited elements and split points
                if (visited.Contains(element.Id) || splitPointIds.Contains(element.Id))
                    continue;

                // Split the spool into subspools along its split points.
                var subspoolElement = new SubSpoolElement { Name = $"{spoolName}-{subspoolCount}" };
                var queue = new Queue<Element>();
                queue.Enqueue(element);

                // Iterate over the connected elements until the first split point is reached
                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();

                    // An element can be queued by two neighbors before it is dequeued, so the
                    // visited check is repeated here.
                    if (visited.Contains(current.Id) || splitPointIds.Contains(current.Id))
                        continue;

                    subspoolElement.Elements.Insert(current);
                    visited.Add(current.Id);

                    if (deviationAnalysis != null)
                    {
                        // With an analysis, adjacency comes from its neighbor graph, and the
                        // continue below skips the connector walk.
                        foreach (var neighborId in deviationAnalysis.GetNeighborIds(current.Id))
                        {
                            if (visited.Contains(neighborId) || splitPointIds.Contains(neighborId))
                                continue;

                            if (spoolElementsById.TryGetValue(neighborId, out var neighborElement))
                                queue.Enqueue(neighborElement);
                        }

                        continue;
                    }

                    var connectorManager = SpoolConnectorAccess.GetConnectorManager(current);
                    if (connectorManager == null) continue;

                    // Without an analysis, neighbors are the owners of the connectors referenced
                    // by each piping connector. They are limited to members of this spool, so the
                    // walk never leaves the spool.
                    foreach (Connector connector in connectorManager.Connectors.FilterPipingConnectors())
                    {
                        foreach (Connector other in connector.AllRefs.FilterPipingConnectors())
                        {
                            // Get the next elements
                            var neighbor = other.Owner;
                            if (neighbor == null || visited.Contains(neighbor.Id) || splitPointIds.Contains(neighbor.Id)) continue;
                            if (!spoolElementIds.Contains(neighbor.Id)) continue;

                            queue.Enqueue(neighbor);
                        }
                    }
                }

                // Add the current subspool to the list of subspools
                if (subspoolElement.Elements.Size > 0)
                {
                    // The counter advances only for kept sub-spools, so the names stay
                    // consecutive.
                    subspools.Add(subspoolElement);
                    subspoolCount++;
                }
            }

            // Spools without at least two split-delimited sections are not split.
            if (subspools.Count < 2)
                return new List<SubSpoolElement>();

            // The largest connector deviation within each subspool is assigned to it.
            if (deviationAnalysis != null)
                ApplyDeviationsToSubspools(deviationAnalysis, subspools);
            else
            {
                // Without an analysis, ConnectorDeviationService measures each sub-spool on its
                // own elements.
                foreach (var subspool in subspools)
                    subspool.MaxError = ConnectorDeviationService.GetMaxConnectorDeviation(subspool.Elements);
            }

            return subspools;
        }

        /// <summary>
        /// Does nothing when the spool or its piping system is missing, leaving SubSpools and
        /// MaxError as they were. The analysis must run first because it feeds both the
        /// deviation-state recording and the sub-spool split.
        /// </summary>
        internal static void LoadSubspoolsAndDeviation(SpoolElement spool, SpoolLoadContext loadContext = null)
        {
            if (spool == null || spool.PipingSystem == null)
                return;

            ConnectorDeviationResult deviationAnalysis;
            using (PerformanceLog.MeasureDetail("Spool: analyze connector graph and deviations"))
            {
                // The document state is updated here only when no load context is supplied; a
                // load context collects the states and the loader applies them after all spools.
                deviationAnalysis = ConnectorDeviationService.Analyze(spool.Elements, updateDocumentState: loadContext == null, loadContext: loadContext);
            }

            using (PerformanceLog.MeasureDetail("Spool: collect deviation states"))
            {
                loadContext?.RecordDeviationState(spool.Elements, deviationAnalysis.DeviatingElementIds);
            }

            using (PerformanceLog.MeasureDetail("Spool: build sub-spools and assign deviations"))
            {
                // The same analysis and load context are handed to the split, so the neighbor ids
                // and split-point decisions come from them.
                spool.SubSpools = GetSubspools(spool.PipingSystem.Document, spool.Elements, spool.Name, deviationAnalysis, loadContext);
            }
            // The spool keeps the analysis maximum over all connections, including those touching
            // split points or joining two sub-spools, so it can exceed every sub-spool value.
            spool.MaxError = deviationAnalysis.MaxDistanceMm;
        }

        /// <summary>
        /// Gives each sub-spool the largest distance among analyzed connections whose two elements
        /// both lie in it. A sub-spool with no such connection gets 0.
        /// </summary>
        private static void ApplyDeviationsToSubspools(ConnectorDeviationResult analysis, List<SubSpoolElement> subSpools)
        {
            using (PerformanceLog.MeasureDetail("Sub-spools: assign deviations from connector analysis"))
            {
                if (subSpools == null || subSpools.Count == 0)
                    return;

                var subSpoolIndexByElementId = new Dictionary<ElementId, int>();
                for (int subSpoolIndex = 0; subSpoolIndex < subSpools.Count; subSpoolIndex++)
                {
                    foreach (Element element in subSpools[subSpoolIndex].Elements)
                    {
                        if (element != null)
                            subSpoolIndexByElementId[element.Id] = subSpoolIndex;
                    }
                }

                var subSpoolMaxErrorMm = new double[subSpools.Count];
                // Connections that have an end outside every sub-spool, such as a split point, or
                // that join two sub-spools are ignored. Example: A-B at 0.4 mm and B-C at 1.2 mm,
                // both in sub-spool 0, give it 1.2; B-S at 2.0 mm with split point S is not
                // counted.
                foreach (var connection in analysis.Connections)
                {
                    if (subSpoolIndexByElementId.TryGetValue(connection.FirstElementId, out int firstIndex) &&
                        subSpoolIndexByElementId.TryGetValue(connection.SecondElementId, out int secondIndex) &&
                        firstIndex == secondIndex &&
                        connection.DistanceMm > subSpoolMaxErrorMm[firstIndex])
                    {
                        subSpoolMaxErrorMm[firstIndex] = connection.DistanceMm;
                    }
                }

                for (int subSpoolIndex = 0; subSpoolIndex < subSpools.Count; subSpoolIndex++)
                    subSpools[subSpoolIndex].MaxError = subSpoolMaxErrorMm[subSpoolIndex];
            }
        }
    }
}
