/*
 * Gathers the physical elements of one piping system. Members listed by the system seed a
 * breadth-first queue, and the walk then follows connected physical connectors to elements of the
 * same system. Enqueue is the single gate for both seeding and traversal, so the insulation,
 * allowed-set and duplicate rules hold for every element. The result is in dequeue order, seeds
 * first.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using SOLRONIX.Infrastructure.Logging;
using SOLRONIX.Revit.Elements;
using System.Collections.Generic;

namespace SOLRONIX.Features.Spools.Revit
{
    /// <summary>
    /// Contains all elements of a piping system including 
    /// equipment and physically connected pipes, fittings, accessories and fabrication parts.
    /// 
    /// Revit separates piping systems into:
    /// - PipingNetwork: pipes, fittings, fabrication parts, equipment
    /// - Elements: accessories, attached equipment connectors, valves
    /// - BaseEquipment
    /// </summary>
    internal static class PipingSystemElementCollector
    {
        public static List<Element> Collect(PipingSystem system, ISet<ElementId> allowedElementIds = null)
        {
            Logger.Write("Collecting physical elements of a piping system.", LogLevel.Debug);
            var elements = new List<Element>();

            var visitedIds = new HashSet<ElementId>();
            var queue = new Queue<Element>();
            int networkElementCount;

            foreach (Element element in system.PipingNetwork)
                Enqueue(element, allowedElementIds, visitedIds, queue);

            foreach (Element element in system.Elements)
                Enqueue(element, allowedElementIds, visitedIds, queue);

            // Seeds are the piping network, the system's element list and the base equipment; the
            // visited set collapses overlaps between them.
            Enqueue(system.BaseEquipment, allowedElementIds, visitedIds, queue);

            // Everything visited so far is a seed, so this count lets the log separate seeds from
            // elements found only by traversal. For example, 40 seeds and 46 results log 6.
            networkElementCount = visitedIds.Count;

            // Traverse physical connectors and add elements implicitly connected 
            // via those connectors (e.g. fittings, flanges).
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                elements.Add(current);

                // Elements whose connectors cannot be read stay in the result but are not
                // expanded.
                var connectorSet = GetConnectors(current);
                if (connectorSet == null)
                    continue;

                foreach (Connector connector in connectorSet)
                {
                    if (!connector.IsConnected || !IsPhysicalConnector(connector))
                        continue;

                    foreach (Connector other in connector.AllRefs.FilterPipingConnectors())
                    {
                        if (other?.Owner == null || other.Owner.Id.Equals(current.Id))
                            continue;

                        // Skip irrelevant connectors (e.g. separated MEP systems)
                        if (!IsPhysicalConnector(other))
                            continue;

                        // Require proper connection and only follow elements of the same piping system
                        if (!connector.IsConnectedTo(other))
                            continue;

                        // Only owners whose connector reports this same system id are followed. A
                        // connector with no system stops the walk there, which keeps neighboring
                        // systems out.
                        var otherSystem = other.MEPSystem;
                        if (otherSystem != null && otherSystem.Id.Equals(system.Id))
                            Enqueue(other.Owner, allowedElementIds, visitedIds, queue);
                    }
                }
            }

            Logger.Write($"Piping system analyzed: {elements.Count} physical elements found." +
                            $"{elements.Count - networkElementCount} elements were found only by connector traversal.", LogLevel.Debug);

            return elements;
        }

        /// <summary>
        /// Finds the connector set of MEP elements.
        /// MEP curves, family instances and fabrication parts expose their connectors differently
        /// and must be differentiated.
        /// </summary>
        private static ConnectorSet GetConnectors(Element element)
        {
            // Pipes, ducts, conduits
            if (element is MEPCurve mepCurve)
                return (mepCurve.ConnectorManager?.Connectors).FilterPipingConnectors();

            if (element is FamilyInstance familyInstance)
                return (familyInstance.MEPModel?.ConnectorManager?.Connectors).FilterPipingConnectors();

            // Fabrication parts
            if (element is FabricationPart fabricationPart)
                return (fabricationPart.ConnectorManager?.Connectors).FilterPipingConnectors();

            // Other element types have no connector set and are treated as leaves.
            return null;
        }

        /// <summary>
        /// End, curve and physical connectors count; other connector types are not followed.
        /// </summary>
        private static bool IsPhysicalConnector(Connector connector)
        {
            return connector.ConnectorType == ConnectorType.End ||
                    connector.ConnectorType == ConnectorType.Curve ||
                    connector.ConnectorType == ConnectorType.Physical;
        }

        private static void Enqueue(
            Element element,
            ISet<ElementId> allowedElementIds,
            HashSet<ElementId> visitedIds,
            Queue<Element> queue)
        {
            if (element == null) return;

            // Dämmung und Auskleidung werden nicht als PipingSystem-Element übernommen.
            if (element is InsulationLiningBase) return;

            // A null allowed set means no restriction; otherwise elements outside it are neither
            // returned nor traversed through.
            if (allowedElementIds != null && !allowedElementIds.Contains(element.Id)) return;

            // HashSet.Add returns false for an id already seen, so each element is queued at most
            // once and cycles in the network end.
            if (!visitedIds.Add(element.Id))
                return;

            queue.Enqueue(element);
        }
    }
}
