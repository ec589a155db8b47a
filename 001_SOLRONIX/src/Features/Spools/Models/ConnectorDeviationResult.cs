/*
 * Collects the outcome of a connector deviation check: the largest distance found, every measured
 * connection, the ids of deviating elements and a directed map of neighboring elements.
 */
using Autodesk.Revit.DB;

using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Features.Spools.Models;

internal sealed class ConnectorDeviationResult
{
    public double MaxDistanceMm { get; set; }

    public List<ConnectorDeviationConnection> Connections { get; } = new List<ConnectorDeviationConnection>();

    public HashSet<ElementId> DeviatingElementIds { get; } = new HashSet<ElementId>();

    /// <summary>
    /// Maps an element id to the ids recorded as its neighbors; entries exist only for ids passed
    /// as the first argument of AddNeighbor.
    /// </summary>
    private readonly Dictionary<ElementId, HashSet<ElementId>> _neighbors = new Dictionary<ElementId, HashSet<ElementId>>();

    /// <summary>
    /// Records one direction only: after AddNeighbor(a, b), GetNeighborIds(b) does not include a
    /// unless AddNeighbor(b, a) is also called. Repeated pairs are ignored by the hash set.
    /// </summary>
    public void AddNeighbor(ElementId firstElementId, ElementId secondElementId)
    {
        if (!_neighbors.TryGetValue(firstElementId, out var firstNeighbors))
        {
            firstNeighbors = new HashSet<ElementId>();
            _neighbors[firstElementId] = firstNeighbors;
        }

        firstNeighbors.Add(secondElementId);
    }

    /// <summary>
    /// Unknown ids give an empty sequence, so callers can iterate without a check; for known ids
    /// the stored set itself is returned, not a copy.
    /// </summary>
    public IEnumerable<ElementId> GetNeighborIds(ElementId elementId)
        => _neighbors.TryGetValue(elementId, out var neighbors)
            ? neighbors
            : Enumerable.Empty<ElementId>();
}

internal sealed class ConnectorDeviationConnection
{
    public ConnectorDeviationConnection(ElementId firstElementId, ElementId secondElementId, double distanceMm)
    {
        FirstElementId = firstElementId;
        SecondElementId = secondElementId;
        DistanceMm = distanceMm;
    }

    public ElementId FirstElementId { get; }

    public ElementId SecondElementId { get; }

    public double DistanceMm { get; }
}
