/*
 * The reference JSON: one ReferenceData per exported file, with a header, the parameter and
 * category definitions, and the exported volumes. Each volume holds its planar faces as triangles,
 * its parameter values keyed by ParameterReference and its bounding box. The octree over the volume
 * boxes is built when the data is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace telretia.Modules.LRPS
{
    /// <summary>
    /// Plain data classes that Json.NET reads and writes as the reference file, holding Revit's
    /// BuiltInParameter, StorageType and BuiltInCategory values directly. Geometry is kept in
    /// wrapper classes rather than Revit's XYZ, each with a public parameterless constructor for
    /// the reader. LrpsSpatialMatcher takes the triangles, the stored boxes and the octree from
    /// them. Before a ReferenceData is written, its OnSerializing callback fills in a missing
    /// octree. UpdateBoundsFromFaces recomputes a volume's box from its own triangles.
    /// </summary>
    public enum CoordinateSystemOption
    {
        Internal,
        Project,
        Shared,
        SurveyPoint
    }

    public interface ISelectableViewModel
    {
        bool IsChecked { get; set; }
        string ParameterName { get; }
    }

    /// <summary>
    /// LrpsSpatialMatcher caches prepared geometry against this object itself, so a freshly read
    /// file gets a new cache entry.
    /// </summary>
    public class ReferenceData
    {
        public DateTime DateTime { get; set; }
        public string UserName { get; set; }
        public string ModelName { get; set; }
        public string RevitVersion { get; set; }
        public string AddInVersion { get; set; }
        public string ExportScope { get; set; }
        public string ExportSchemaVersion { get; set; }
        public bool IncludeEmptyParameters { get; set; }
        public CoordinateSystemOption CoordinateSystemOption { get; set; }
        public int TotalVolumeElementsCount { get; set; }
        public int TotalFacesCount { get; set; }
        public int TotalParameterValuesCount { get; set; }
        public int SkippedElements { get; set; }
        public List<ParameterDefinition> ParameterDefinitions { get; set; }
        public List<ModelCategoryDefinition> ModelCategoryDefinitions { get; set; }
        public List<VolumeElementInfo> VolumeElementInfo { get; set; }
        public LrpsOctreeInfo Octree { get; set; }

        /// <summary>
        /// Json.NET calls this before writing; an octree already set is kept, and a file without a
        /// volume list is written without one.
        /// </summary>
        [OnSerializing]
        internal void OnSerializing(StreamingContext context)
        {
            if (Octree == null && VolumeElementInfo != null)
                Octree = LrpsOctreeBuilder.Build(VolumeElementInfo);
        }
    }

    public class ParameterDefinition
    {
        public string ParameterReference { get; set; }
        public string ParameterName { get; set; }
        public Guid Guid { get; set; }
        public bool IsShared { get; set; }
        public BuiltInParameter? BuiltInParameter { get; set; }
        public StorageType StorageType { get; set; }
        public string Datatype { get; set; }
        public string DataTypeId { get; set; }
        public string ParameterGroupId { get; set; }
        public int BuiltInParameterGroupId { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Visible and UserModifiable start true, so a JSON object that omits them reads back as
        /// true rather than false.
        /// </summary>
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public bool HideWhenNoValue { get; set; }
        public bool IsTypeParameter { get; set; }
    }

    public class ModelCategoryDefinition
    {
        public string CategoryReference { get; set; }
        public string CategoryName { get; set; }
        public long CategoryId { get; set; }
        public BuiltInCategory? BuiltInCategory { get; set; }
    }

    public class ParameterValueReference
    {
        public string ParameterReference { get; set; }
        /// <summary>
        /// Typed as object so values of every storage type share one list.
        /// </summary>
        public object Value { get; set; }
    }

    public class VolumeElementInfo
    {
        public long ElementId { get; set; }
        public int FacesCount { get; set; }
        public int ParameterCount { get; set; }
        public List<ParameterValueReference> ParameterValues { get; set; }
        public List<FaceWrapper> Faces { get; set; }
        public XYZWrapper BoundingBoxMin { get; set; }
        public XYZWrapper BoundingBoxMax { get; set; }

        /// <summary>
        /// Sets the bounds to the box around every triangle vertex. Returns false and leaves the
        /// bounds as they are when the faces hold no finite vertex.
        /// </summary>
        public bool UpdateBoundsFromFaces()
        {
            // Gathers every corner of every triangle, skipping null faces, triangles and vertices
            // and any vertex with a NaN or infinite coordinate.
            var points = (Faces ?? new List<FaceWrapper>())
                .Where(face => face?.Triangles != null)
                .SelectMany(face => face.Triangles)
                .Where(triangle => triangle != null)
                .SelectMany(triangle => new[] { triangle.A, triangle.B, triangle.C })
                .Where(point => point != null && IsFinite(point.X) && IsFinite(point.Y) && IsFinite(point.Z))
                .ToList();

            // The box is left untouched here, so an earlier box survives when none of the volume's
            // geometry is usable.
            if (points.Count == 0)
                return false;

            // Each axis is taken separately: for vertices (0,0,0), (2,1,5) and (-1,3,2) the box
            // runs from (-1,0,0) to (2,3,5).
            BoundingBoxMin = new XYZWrapper { X = points.Min(p => p.X), Y = points.Min(p => p.Y), Z = points.Min(p => p.Z) };
            BoundingBoxMax = new XYZWrapper { X = points.Max(p => p.X), Y = points.Max(p => p.Y), Z = points.Max(p => p.Z) };
            return true;
        }

        private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    public class XYZWrapper
    {
        public XYZWrapper() { }

        /// <summary>
        /// Copies the three coordinates from a Revit XYZ; the wrapper keeps no link to it.
        /// </summary>
        public XYZWrapper(XYZ point)
        {
            X = point.X;
            Y = point.Y;
            Z = point.Z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    /// <summary>
    /// Origin and Normal are carried in the file, but the matcher reads only Triangles.
    /// </summary>
    public class FaceWrapper
    {
        public FaceWrapper() { }

        public FaceWrapper(XYZWrapper origin, XYZWrapper normal, List<TriangleWrapper> triangles)
        {
            Origin = origin;
            Normal = normal;
            Triangles = triangles;
        }

        public XYZWrapper Origin { get; set; }
        public XYZWrapper Normal { get; set; }
        public List<TriangleWrapper> Triangles { get; set; }
    }

    /// <summary>
    /// The matcher flattens A, B and C in this order into nine doubles, so vertex order decides the
    /// edges used in its crossing test.
    /// </summary>
    public class TriangleWrapper
    {
        public TriangleWrapper() { }

        public TriangleWrapper(XYZWrapper a, XYZWrapper b, XYZWrapper c)
        {
            A = a;
            B = b;
            C = c;
        }

        public XYZWrapper A { get; set; }
        public XYZWrapper B { get; set; }
        public XYZWrapper C { get; set; }
    }
}
