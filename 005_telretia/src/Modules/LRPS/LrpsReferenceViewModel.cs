/*
 * Describes an octree as a flat node list, where RootNodeIndex and ChildNodeIndices refer to
 * positions in Nodes and each node lists volume element info indices within its bounding box.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace telretia.Modules.LRPS
{
    public class LrpsOctreeInfo
    {
        public int RootNodeIndex { get; set; }
        public List<LrpsOctreeNodeInfo> Nodes { get; set; }
    }

    public class LrpsOctreeNodeInfo
    {
        public XYZWrapper BoundingBoxMin { get; set; }
        public XYZWrapper BoundingBoxMax { get; set; }
        public List<int> ChildNodeIndices { get; set; }
        public List<int> VolumeElementInfoIndices { get; set; }
    }
}
