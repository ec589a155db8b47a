/*
 * Builds a flat, index-based octree over volume bounding boxes. Build collects the elements with
 * finite bounds and unions them into the root box. BuildNode then recursively splits a node into
 * eight octants and pushes each element into the first octant that wholly contains it, while
 * elements straddling a split plane stay on the node. Nodes live in one list and refer to children
 * and elements by index into that list and into the input list, so the input order must stay fixed
 * after building. Splitting stops at depth 8, at 32 or fewer elements, or when a box has no
 * extent.
 */
using System;
using System.Collections.Generic;

namespace telretia.Modules.LRPS;

internal static class LrpsOctreeBuilder
{
    /// <summary>
    /// Depth 0 is the root, so at most nine levels exist.
    /// </summary>
    private const int MaxDepth = 8;
    /// <summary>
    /// A node with this many elements or fewer becomes a leaf without being split.
    /// </summary>
    private const int MaxElementCountPerNode = 32;
    /// <summary>
    /// Slack used both for containment tests and for deciding whether a box still has extent, so
    /// boxes that touch a split plane within rounding still fit a child.
    /// </summary>
    private const double BoundsTolerance = 1e-9;

    internal static LrpsOctreeInfo Build(IList<VolumeElementInfo> volumeElementInfos)
    {
        // Null or empty input yields null, as does input where no element has usable bounds.
        if (volumeElementInfos is null || volumeElementInfos.Count == 0)
        {
            return null;
        }

        var validElementIndices = new List<int>();

        if (!TryGetValidElementBounds(volumeElementInfos, validElementIndices, out LrpsAabb rootBounds))
        {
            return null;
        }

        var nodes = new List<LrpsOctreeNodeInfo>();
        // The root is always node 0, since it is the first node added.
        int rootNodeIndex = AddNode(nodes, rootBounds);

        BuildNode(
            nodes,
            rootNodeIndex,
            rootBounds,
            validElementIndices,
            volumeElementInfos,
            depth: 0);

        return new LrpsOctreeInfo
        {
            RootNodeIndex = rootNodeIndex,
            Nodes = nodes,
        };
    }

    private static void BuildNode(
        List<LrpsOctreeNodeInfo> nodes,
        int nodeIndex,
        LrpsAabb nodeBounds,
        List<int> elementIndices,
        IList<VolumeElementInfo> volumeElementInfos,
        int depth)
    {
        var node = nodes[nodeIndex];

        // Leaf case: all remaining elements are stored on this node. A crowded cluster that never
        // separates ends as one large leaf at depth 8.
        if (depth >= MaxDepth
            || elementIndices.Count <= MaxElementCountPerNode
            || !CanSplit(nodeBounds))
        {
            node.VolumeElementInfoIndices.AddRange(elementIndices);
            return;
        }

        LrpsAabb[] childBounds = CreateChildBounds(nodeBounds);
        List<int>[] childElementIndices = CreateChildElementLists();
        var currentNodeElementIndices = new List<int>();

        // Bounds are rechecked per element, and an element failing the check is dropped from this
        // subtree.
        foreach (int elementIndex in elementIndices)
        {
            if (!TryGetElementBounds(volumeElementInfos[elementIndex], out LrpsAabb elementBounds))
            {
                continue;
            }

            int containingChildIndex = GetContainingChildIndex(childBounds, elementBounds);

            // -1 means no octant holds the whole box, so the element straddles a midplane and is
            // kept on this node. For example, with node X from 0 to 3 the midplane is 1.5, and a
            // box from 1 to 2 stays here.
            if (containingChildIndex < 0)
            {
                currentNodeElementIndices.Add(elementIndex);
            }
            else
            {
                childElementIndices[containingChildIndex].Add(elementIndex);
            }
        }

        node.VolumeElementInfoIndices.AddRange(currentNodeElementIndices);

        // Empty octants get no node, so a node has at most eight children. Child nodes are
        // appended depth-first, so a child's index is always greater than its parent's.
        for (int childIndex = 0; childIndex < childElementIndices.Length; childIndex++)
        {
            if (childElementIndices[childIndex].Count == 0)
            {
                continue;
            }

            int childNodeIndex = AddNode(nodes, childBounds[childIndex]);

            node.ChildNodeIndices.Add(childNodeIndex);

            BuildNode(
                nodes,
                childNodeIndex,
                childBounds[childIndex],
                childElementIndices[childIndex],
                volumeElementInfos,
                depth + 1);
        }
    }

    /// <summary>
    /// Fills validElementIndices with the positions of elements that have usable bounds and returns
    /// their union as the root box. For boxes (0,0,0)-(1,1,1) and (2,-1,0)-(3,0,4) the root is
    /// (0,-1,0)-(3,1,4). Returns false when no element qualifies.
    /// </summary>
    private static bool TryGetValidElementBounds(
        IList<VolumeElementInfo> volumeElementInfos,
        List<int> validElementIndices,
        out LrpsAabb rootBounds)
    {
        rootBounds = default;

        bool foundValidBounds = false;

        for (int elementIndex = 0; elementIndex < volumeElementInfos.Count; elementIndex++)
        {
            if (!TryGetElementBounds(volumeElementInfos[elementIndex], out LrpsAabb elementBounds))
            {
                continue;
            }

            validElementIndices.Add(elementIndex);

            if (!foundValidBounds)
            {
                rootBounds = elementBounds;
                foundValidBounds = true;
            }
            else
            {
                rootBounds = Expand(rootBounds, elementBounds);
            }
        }

        return foundValidBounds;
    }

    private static bool TryGetElementBounds(
        VolumeElementInfo volumeElementInfo,
        out LrpsAabb bounds)
    {
        bounds = default;

        if (volumeElementInfo is null
            || volumeElementInfo.BoundingBoxMin is null
            || volumeElementInfo.BoundingBoxMax is null)
        {
            return false;
        }

        XYZWrapper min = volumeElementInfo.BoundingBoxMin;
        XYZWrapper max = volumeElementInfo.BoundingBoxMax;

        if (!IsValid(min) || !IsValid(max))
        {
            return false;
        }

        // Corners are sorted per axis, so a reversed pair such as min X 5 and max X 2 still gives
        // a box from 2 to 5.
        bounds = new LrpsAabb
        {
            MinX = Math.Min(min.X, max.X),
            MinY = Math.Min(min.Y, max.Y),
            MinZ = Math.Min(min.Z, max.Z),

            MaxX = Math.Max(min.X, max.X),
            MaxY = Math.Max(min.Y, max.Y),
            MaxZ = Math.Max(min.Z, max.Z),
        };

        return true;
    }

    /// <summary>
    /// Returns the index the new node will occupy, read before the add. Nodes are never removed, so
    /// the index stays valid.
    /// </summary>
    private static int AddNode(List<LrpsOctreeNodeInfo> nodes, LrpsAabb bounds)
    {
        int nodeIndex = nodes.Count;

        nodes.Add(new LrpsOctreeNodeInfo
        {
            BoundingBoxMin = new XYZWrapper
            {
                X = bounds.MinX,
                Y = bounds.MinY,
                Z = bounds.MinZ,
            },

            BoundingBoxMax = new XYZWrapper
            {
                X = bounds.MaxX,
                Y = bounds.MaxY,
                Z = bounds.MaxZ,
            },

            ChildNodeIndices = new List<int>(),
            VolumeElementInfoIndices = new List<int>(),
        });

        return nodeIndex;
    }

    private static LrpsAabb[] CreateChildBounds(LrpsAabb bounds)
    {
        double middleX = (bounds.MinX + bounds.MaxX) * 0.5;
        double middleY = (bounds.MinY + bounds.MaxY) * 0.5;
        double middleZ = (bounds.MinZ + bounds.MaxZ) * 0.5;

        var childBounds = new LrpsAabb[8];

        for (int childIndex = 0; childIndex < childBounds.Length; childIndex++)
        {
            // Bits of the child index pick the upper half per axis: bit 0 for X, bit 1 for Y, bit
            // 2 for Z. Child 5 (binary 101) is upper X, lower Y, upper Z.
            bool useMaxX = (childIndex & 1) != 0;
            bool useMaxY = (childIndex & 2) != 0;
            bool useMaxZ = (childIndex & 4) != 0;

            childBounds[childIndex] = new LrpsAabb
            {
                MinX = useMaxX ? middleX : bounds.MinX,
                MinY = useMaxY ? middleY : bounds.MinY,
                MinZ = useMaxZ ? middleZ : bounds.MinZ,

                MaxX = useMaxX ? bounds.MaxX : middleX,
                MaxY = useMaxY ? bounds.MaxY : middleY,
                MaxZ = useMaxZ ? bounds.MaxZ : middleZ,
            };
        }

        return childBounds;
    }

    private static List<int>[] CreateChildElementLists()
    {
        var childElementIndices = new List<int>[8];

        for (int childIndex = 0; childIndex < childElementIndices.Length; childIndex++)
        {
            childElementIndices[childIndex] = new List<int>();
        }

        return childElementIndices;
    }

    private static int GetContainingChildIndex(
        LrpsAabb[] childBounds,
        LrpsAabb elementBounds)
    {
        // Octants are tested in index order, so a box lying exactly on a midplane, which fits both
        // neighbours within the tolerance, goes to the lower-numbered one.
        for (int childIndex = 0; childIndex < childBounds.Length; childIndex++)
        {
            if (Contains(childBounds[childIndex], elementBounds))
            {
                return childIndex;
            }
        }

        return -1;
    }

    private static bool Contains(
        LrpsAabb containerBounds,
        LrpsAabb elementBounds)
    {
        return elementBounds.MinX >= containerBounds.MinX - BoundsTolerance
               && elementBounds.MinY >= containerBounds.MinY - BoundsTolerance
               && elementBounds.MinZ >= containerBounds.MinZ - BoundsTolerance

               && elementBounds.MaxX <= containerBounds.MaxX + BoundsTolerance
               && elementBounds.MaxY <= containerBounds.MaxY + BoundsTolerance
               && elementBounds.MaxZ <= containerBounds.MaxZ + BoundsTolerance;
    }

    private static LrpsAabb Expand(
        LrpsAabb currentBounds,
        LrpsAabb elementBounds)
    {
        return new LrpsAabb
        {
            MinX = Math.Min(currentBounds.MinX, elementBounds.MinX),
            MinY = Math.Min(currentBounds.MinY, elementBounds.MinY),
            MinZ = Math.Min(currentBounds.MinZ, elementBounds.MinZ),

            MaxX = Math.Max(currentBounds.MaxX, elementBounds.MaxX),
            MaxY = Math.Max(currentBounds.MaxY, elementBounds.MaxY),
            MaxZ = Math.Max(currentBounds.MaxZ, elementBounds.MaxZ),
        };
    }

    /// <summary>
    /// True if any axis is wider than the tolerance. A box collapsed to a point on all three axes
    /// cannot be divided and becomes a leaf.
    /// </summary>
    private static bool CanSplit(LrpsAabb bounds)
    {
        return bounds.MaxX - bounds.MinX > BoundsTolerance
               || bounds.MaxY - bounds.MinY > BoundsTolerance
               || bounds.MaxZ - bounds.MinZ > BoundsTolerance;
    }

    private static bool IsValid(XYZWrapper point)
    {
        return IsValid(point.X)
               && IsValid(point.Y)
               && IsValid(point.Z);
    }

    /// <summary>
    /// Rejects NaN and positive or negative infinity; a single such coordinate disqualifies the
    /// whole element.
    /// </summary>
    private static bool IsValid(double value)
    {
        return !double.IsNaN(value)
               && !double.IsInfinity(value);
    }

    /// <summary>
    /// Axis-aligned box used only while building; node boxes are copied out as XYZWrapper pairs.
    /// </summary>
    private struct LrpsAabb
    {
        internal double MinX;
        internal double MinY;
        internal double MinZ;

        internal double MaxX;
        internal double MaxY;
        internal double MaxZ;
    }
}
