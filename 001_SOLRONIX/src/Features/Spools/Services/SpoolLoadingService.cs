/*
 * Builds the spool list for the active view. Every visible non-type element is indexed by the
 * piping systems it belongs to, and those systems are resolved and sorted by name. Each system
 * then becomes a SpoolElement holding its visible elements, split points, stored parameters and
 * topology. One SpoolLoadContext is shared across all spools: it carries classification caches,
 * accumulated phase timings and deviation states, and the deviation states are applied to the
 * document only after every spool is built. Timings go to a PerformanceLog and summary lines to
 * the Logger; failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using SOLRONIX.Features.Spools.Models;
using SOLRONIX.Features.Spools.Revit;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Elements;

namespace SOLRONIX.Features.Spools.Services
{
    internal static class SpoolLoadingService
    {
        /// <summary>
        /// Entry point that owns its own PerformanceLog scope; the log is disposed once loading
        /// returns, including on the early null return.
        /// </summary>
        public static List<SpoolElement> LoadVisibleSpools(UIApplication uiapp)
        {
            using (var timing = new PerformanceLog("Load visible spools"))
            {
                return LoadVisibleSpools(uiapp, timing);
            }
        }

        /// <summary>
        /// Returns null only when there is no document or no valid active view, and an empty list
        /// when no visible piping system is found. On an exception it returns the spools built
        /// before it, because the catch only logs.
        /// </summary>
        internal static List<SpoolElement> LoadVisibleSpools(UIApplication uiapp, PerformanceLog timing)
        {
            var stopwatch = Stopwatch.StartNew();
            var doc = uiapp.ActiveUIDocument?.Document;
            var viewId = uiapp.ActiveUIDocument?.ActiveGraphicalView?.Id;
            if (doc == null || viewId is null || viewId == ElementId.InvalidElementId)
                return null;

            var list = new List<SpoolElement>();
            try {
                var phaseStopwatch = Stopwatch.StartNew();
                ICollection<Element> visibleElements;
                using (timing.Measure("Spools: collect visible elements"))
                    visibleElements = new FilteredElementCollector(doc, viewId)
                        .WhereElementIsNotElementType()
                        .ToElements();
                // Each phase reads and then restarts phaseStopwatch, so the summary log can report
                // per-phase durations apart from the PerformanceLog measurements.
                long visibleElementMs = phaseStopwatch.ElapsedMilliseconds;
                phaseStopwatch.Restart();

                Dictionary<ElementId, Element> visibleElementsById;
                Dictionary<ElementId, HashSet<ElementId>> visiblePipingSystemIds;
                using (timing.Measure($"Spools: build visibility index by piping system (Elements={visibleElements.Count})"))
                    visiblePipingSystemIds = GetVisiblePipingSystemElementIds(visibleElements, out visibleElementsById);
                long visibilityIndexMs = phaseStopwatch.ElapsedMilliseconds;
                phaseStopwatch.Restart();
                List<PipingSystem> systems;
                using (timing.Measure("Spools: load and sort piping systems"))
                    systems = GetPipingSystems(doc, visiblePipingSystemIds.Keys);
                long systemLoadMs = phaseStopwatch.ElapsedMilliseconds;
                if (systems.Count == 0)
                    return list;

                // One context is shared by every spool, so classifications are cached across
                // systems and per-spool timings and deviation states accumulate for the summary
                // and the deviation step below.
                var loadContext = new SpoolLoadContext();
                using (timing.Measure($"Spools: build all spools (Systems={systems.Count}, including subphases)"))
                using (timing.Details("Spools: build all spools")) {
                    foreach (var system in systems) {
                        // The indexer cannot miss, because systems were resolved from the keys of
                        // this same dictionary. Passing the element map lets LoadSpool reuse
                        // elements already collected instead of fetching them again.
                        var newElem = LoadSpool(system, visiblePipingSystemIds[system.Id], visibleElementsById, loadContext);
                        // A system whose visible ids yielded no usable element is dropped from the
                        // result.
                        if (newElem.Elements.Size > 0)
                            list.Add(newElem);
                    }
                }

                // Deviation states are applied once, after all spools, so every spool's analysis
                // has added to loadContext.DeviationStates first.
                phaseStopwatch.Restart();
                using (timing.Measure("Spools: apply connector check states"))
                    ConnectorDeviationService.ApplyDeviatingElementStates(doc, loadContext.DeviationStates);
                long deviationMs = phaseStopwatch.ElapsedMilliseconds;

                stopwatch.Stop();
                Logger.Write($"{systems.Count} piping systems found in the active view, " +
                             $"{list.Count} added to the spool editor.");
                Logger.Write($"Spool loading completed in {stopwatch.ElapsedMilliseconds} ms " +
                             $"(visible elements {visibleElementMs} ms, " +
                             $"system index {visibilityIndexMs} ms, " +
                             $"system lookup/sort {systemLoadMs} ms, " +
                             $"spool elements {loadContext.PhysicalElementsMilliseconds} ms, " +
                             $"parameters {loadContext.ParametersMilliseconds} ms, " +
                             $"topology {loadContext.TopologyMilliseconds} ms, " +
                             $"deviation state {deviationMs} ms). " +
                             $"Analyzed elements: {loadContext.AnalyzedElementCount}; " +
                             $"cached split-point classifications: {loadContext.SplitPointClassificationCount}; " +
                             $"cached OLET classifications: {loadContext.OletClassificationCount}.");
            } catch (Exception ex) {
                Logger.Write(ex);
            }
            return list;
        }

        /// <summary>
        /// Builds one spool outside the bulk load. Without a visible-id set it collects every
        /// element of the system. With no element map or shared context, each element is fetched
        /// from the document, split points are classified directly and no timings are recorded.
        /// </summary>
        public static SpoolElement LoadSpool(PipingSystem system, ISet<ElementId> visibleSystemElementIds = null)
        {
            using (var timing = new PerformanceLog("Load single spool")) {
                using var detail = timing.Details("Build single spool");
                return LoadSpool(system, visibleSystemElementIds, null, null);
            }
        }

        /// <summary>
        /// Never returns null. On an empty element set it returns the spool without parameters or
        /// topology; on an exception it logs and returns whatever was filled in so far.
        /// </summary>
        private static SpoolElement LoadSpool(
            PipingSystem system,
            ISet<ElementId> visibleSystemElementIds,
            IReadOnlyDictionary<ElementId, Element> visibleElementsById,
            SpoolLoadContext loadContext)
        {
            using var totalTiming = PerformanceLog.MeasureDetail("Spool: build total");
            SpoolElement spool;
            using (PerformanceLog.MeasureDetail("Spool: initialize identity and export status"))
                spool = new SpoolElement(system);

            var spoolStopwatch = Stopwatch.StartNew();
            long physicalElementsMilliseconds = 0;
            long parametersMilliseconds = 0;
            long topologyMilliseconds = 0;
            try {
                // Local helper that skips nulls and insulation or lining elements, so those never
                // reach Elements or SplitPoints; every split point is also an element of the
                // spool.
                void AddElement(Element element)
                {
                    if (element == null || element is InsulationLiningBase)
                        return;
                    spool.Elements.Insert(element);

                    // With a context the classification goes through it; otherwise
                    // SplitPointClassifier is called directly.
                    bool isSplitPoint = loadContext != null
                        ? loadContext.IsSplitPoint(element)
                        : SplitPointClassifier.IsSplitPoint(element);
                    if (isSplitPoint)
                        spool.SplitPoints.Insert(element);
                }

                var physicalElementsStopwatch = Stopwatch.StartNew();
                using (PerformanceLog.MeasureDetail("Spool: collect elements and assign split points")) {
                    if (visibleSystemElementIds == null) {
                        foreach (var element in PipingSystemElementCollector.Collect(system))
                            AddElement(element);
                    } else {
                        foreach (var elementId in visibleSystemElementIds) {
                            // An id not found in the visible map, or any id when no map is given,
                            // is looked up in the system's document; a null result is then ignored
                            // by AddElement.
                            if (visibleElementsById == null || !visibleElementsById.TryGetValue(elementId, out var element))
                                element = system.Document.GetElement(elementId);
                            AddElement(element);
                        }
                    }
                }
                physicalElementsMilliseconds = physicalElementsStopwatch.ElapsedMilliseconds;

                // Stops before the parameter and topology phases; the bulk loader drops such
                // spools because their element count is zero.
                if (spool.Elements.Size == 0) {
                    Logger.Write("Piping system without visible elements in the active view skipped.", LogLevel.Debug);
                    return spool;
                }

                var phaseStopwatch = Stopwatch.StartNew();
                using (PerformanceLog.MeasureDetail("Spool: load and assign parameters"))
                    spool.Parameters = SpoolParameterService.Load(system);
                parametersMilliseconds = phaseStopwatch.ElapsedMilliseconds;

                phaseStopwatch.Restart();
                using (PerformanceLog.MeasureDetail("Spool: topology and sub-spools total"))
                    SubSpoolService.LoadSubspoolsAndDeviation(spool, loadContext);
                topologyMilliseconds = phaseStopwatch.ElapsedMilliseconds;
                // Timings are recorded only on the success path, so a spool that is skipped or
                // throws adds nothing to the totals.
                loadContext?.RecordSpoolTimings(
                    physicalElementsMilliseconds,
                    parametersMilliseconds,
                    topologyMilliseconds,
                    spool.Elements.Size);

                spoolStopwatch.Stop();
                // Spools taking 250 ms or more in total are logged one by one at debug level, e.g.
                // 300 ms made of 40, 10 and 250 ms phases gives one line.
                if (spoolStopwatch.ElapsedMilliseconds >= 250) {
                    Logger.Write($"Slow spool analysis: {spoolStopwatch.ElapsedMilliseconds} ms total" +
                                 $"(elements {physicalElementsMilliseconds} ms, parameters {parametersMilliseconds} ms, " +
                                 $"topology {topologyMilliseconds} ms, elements {spool.Elements.Size}).",
                                 LogLevel.Debug);
                }
            } catch (Exception ex) {
                Logger.WriteException("Add piping system to spool list", ex);
            }
            return spool;
        }

        /// <summary>
        /// The returned dictionary maps a piping system id to the ids of
        /// its visible elements. The out map holds only elements that belong to at least one piping
        /// system. For example, a pipe in system A and a tee whose connectors report systems A and
        /// B give A → {pipe, tee} and B → {tee}.
        /// </summary>
        private static Dictionary<ElementId, HashSet<ElementId>> GetVisiblePipingSystemElementIds(
            IEnumerable<Element> visibleElements,
            out Dictionary<ElementId, Element> visibleElementsById)
        {
            var elementIdsBySystem = new Dictionary<ElementId, HashSet<ElementId>>();
            visibleElementsById = new Dictionary<ElementId, Element>();
            if (visibleElements == null)
                return elementIdsBySystem;

            var stopwatch = Stopwatch.StartNew();
            int visibleElementCount = 0;
            int unresolvedSystemConnectorCount = 0;
            foreach (var element in visibleElements) {
                if (element == null || element is InsulationLiningBase)
                    continue;
                visibleElementCount++;

                void AddSystem(MEPSystem mepSystem, HashSet<ElementId> ids)
                {
                    if (mepSystem is PipingSystem pipingSystem)
                        ids.Add(pipingSystem.Id);
                }

                var elementSystemIds = new HashSet<ElementId>();
                // Curves take their system from MEPCurve.MEPSystem only and then continue, so
                // their connectors are never inspected; a curve in a non-piping system adds
                // nothing.
                if (element is MEPCurve mepCurve) {
                    AddSystem(mepCurve.MEPSystem, elementSystemIds);
                    foreach (var systemId in elementSystemIds) {
                        if (!elementIdsBySystem.TryGetValue(systemId, out var elementIds)) {
                            elementIds = new HashSet<ElementId>();
                            elementIdsBySystem[systemId] = elementIds;
                        }
                        elementIds.Add(element.Id);
                        visibleElementsById[element.Id] = element;
                    }
                    continue;
                }

                // Other elements gather systems from each of their piping connectors, so one
                // element can land in several systems.
                if (elementSystemIds.Count == 0) {
                    var pipingConnectors = ElementConnectorAccess.FilterPipingConnectors(
                        SpoolConnectorAccess.GetConnectorManager(element)?.Connectors);
                    if (pipingConnectors != null) {
                        foreach (Connector connector in pipingConnectors) {
                            if (connector == null)
                                continue;
                            try {
                                // Reading MEPSystem can throw InvalidOperationException; such
                                // connectors are counted for the debug log and skipped instead of
                                // aborting the index.
                                AddSystem(connector.MEPSystem, elementSystemIds);
                            } catch (InvalidOperationException) {
                                unresolvedSystemConnectorCount++;
                            }
                        }
                    }
                }

                foreach (var systemId in elementSystemIds) {
                    if (!elementIdsBySystem.TryGetValue(systemId, out var elementIds)) {
                        elementIds = new HashSet<ElementId>();
                        elementIdsBySystem[systemId] = elementIds;
                    }
                    elementIds.Add(element.Id);
                    visibleElementsById[element.Id] = element;
                }
            }
            stopwatch.Stop();
            Logger.Write($"Visible piping system index completed in {stopwatch.ElapsedMilliseconds} ms. " +
                         $"{elementIdsBySystem.Count} systems found from {visibleElementCount} visible elements.");
            if (unresolvedSystemConnectorCount > 0) {
                Logger.Write(
                    $"Could not resolve MEPSystem for {unresolvedSystemConnectorCount} visible connectors.",
                    LogLevel.Debug);
            }
            return elementIdsBySystem;
        }

        /// <summary>
        /// Ids that no longer resolve to a PipingSystem are dropped. The rest are sorted by name
        /// with an ordinal, case-insensitive comparer, so the spool order does not depend on
        /// dictionary order.
        /// </summary>
        private static List<PipingSystem> GetPipingSystems(Document doc, IEnumerable<ElementId> systemIds)
        {
            if (doc == null || systemIds == null)
                return new List<PipingSystem>();

            return systemIds
                .Select(doc.GetElement)
                .OfType<PipingSystem>()
                .Where(system => system != null)
                .OrderBy(system => system.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
