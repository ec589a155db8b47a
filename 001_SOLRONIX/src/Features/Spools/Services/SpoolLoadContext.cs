/*
 * Caches, for one spool load, whether elements are split points or OLET components, keyed by
 * element id. Each answer is worked out once and then reused, with false results stored too. The
 * context also adds up timing figures and element counts across calls and collects a deviating or
 * not flag for each element. All state lives in the instance, so a new context starts with empty
 * caches and zero totals.
 */
using Autodesk.Revit.DB;
using SOLRONIX.Export.Pcf;
using SOLRONIX.Features.Spools.Revit;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Persistence;
using System;
using System.Collections.Generic;

namespace SOLRONIX.Features.Spools.Services
{
    internal sealed class SpoolLoadContext
    {
        /// <summary>
        /// Both classification caches keep negative answers as well, so a non-matching element is
        /// also classified only once.
        /// </summary>
        private readonly Dictionary<ElementId, bool> _splitPointByElementId = new Dictionary<ElementId, bool>();
        private readonly Dictionary<ElementId, bool> _oletByElementId = new Dictionary<ElementId, bool>();
        private readonly Dictionary<ElementId, bool> _deviationStateByElementId = new Dictionary<ElementId, bool>();

        public long PhysicalElementsMilliseconds { get; private set; }
        public long ParametersMilliseconds { get; private set; }
        public long TopologyMilliseconds { get; private set; }

        public int AnalyzedElementCount { get; private set; }
        public int SplitPointClassificationCount => _splitPointByElementId.Count;
        public int OletClassificationCount => _oletByElementId.Count;

        public IReadOnlyDictionary<ElementId, bool> DeviationStates
        {
            get { return _deviationStateByElementId; }
        }

        public bool IsSplitPoint(Element element)
        {
            using (PerformanceLog.MeasureDetail("Spool: split point classification including cache"))
            {
                if (element == null)
                {
                    return false;
                }

                ElementId id = element.Id;
                if (_splitPointByElementId.TryGetValue(id, out bool cached))
                {
                    return cached;
                }

                // Null elements return false before this point and are never cached.
                cached = SplitPointClassifier.IsSplitPoint(element);
                _splitPointByElementId[id] = cached;
                return cached;
            }
        }

        public bool IsOlet(Element element)
        {
            using (PerformanceLog.MeasureDetail("Spool: OLET classification including cache and mapping"))
            {
                if (element == null)
                {
                    return false;
                }

                ElementId id = element.Id;
                if (_oletByElementId.TryGetValue(id, out bool cached))
                {
                    return cached;
                }

                // An element counts as an OLET only when its effective mapping has a COMPONENTTYPE
                // entry equal to OLET, ignoring case; a missing entry gives false.
                var mapping = DocumentDataStore.GetEffectiveElementMapping(element);
                if (mapping.TryGetValue(
                        "COMPONENTTYPE",
                        out string componentType))
                {
                    cached = string.Equals(componentType, "OLET",
                        StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    cached = false;
                }

                _oletByElementId[id] = cached;
                return cached;
            }
        }

        /// <summary>
        /// Values are added to the running totals rather than replacing them, so two calls with 10
        /// and 15 physical-element milliseconds leave PhysicalElementsMilliseconds at 25.
        /// </summary>
        public void RecordSpoolTimings(
            long physicalElementsMilliseconds,
            long parametersMilliseconds,
            long topologyMilliseconds,
            int analyzedElementCount)
        {
            PhysicalElementsMilliseconds += physicalElementsMilliseconds;
            ParametersMilliseconds += parametersMilliseconds;
            TopologyMilliseconds += topologyMilliseconds;
            AnalyzedElementCount += analyzedElementCount;
        }

        /// <summary>
        /// Marks every given element as not deviating and then every listed id as deviating, so an
        /// id in both ends up true. Ids that appear only in the deviating set are added as true,
        /// and later calls overwrite earlier entries for the same id. DeviationStates exposes this
        /// same dictionary, so it reflects every later call.
        /// </summary>
        public void RecordDeviationState(ElementSet elements, ISet<ElementId> deviatingElementIds)
        {
            if (elements == null)
            {
                return;
            }

            foreach (Element element in elements)
            {
                if (element != null)
                {
                    _deviationStateByElementId[element.Id] = false;
                }
            }

            // With a null deviating set, the given elements stay recorded as false.
            if (deviatingElementIds == null)
            {
                return;
            }

            foreach (ElementId id in deviatingElementIds)
            {
                _deviationStateByElementId[id] = true;
            }
        }
    }
}
