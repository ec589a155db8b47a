// Stand-in for Autodesk RevitAPI (host program, not served by any registry): geometry objects as
// plain containers. A solid holds the faces and edges a caller gives it; nothing is computed
// beyond point arithmetic (curve evaluation, box of given points).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum Visibility { Visible = 0, Highlight = 1, Contextual = 2, Invisible = 3 }
    public enum FindReferenceTarget { Element, Mesh, Edge, Curve, Face, All }
    public enum ElementReferenceType { REFERENCE_TYPE_NONE, REFERENCE_TYPE_LINEAR, REFERENCE_TYPE_SURFACE, REFERENCE_TYPE_FOREIGN, REFERENCE_TYPE_INSTANCE, REFERENCE_TYPE_CUT_EDGE, REFERENCE_TYPE_MESH, REFERENCE_TYPE_SUBELEMENT }

    public partial class GeometryObject
    {
        public Visibility Visibility { get; set; } = Visibility.Visible;
    }

    public partial class GeometryElement
    {
        public GeometryElement(IEnumerable<GeometryObject> objects) { foreach (var item in objects) Add(item); }
    }

    public partial class GeometryInstance : GeometryObject
    {
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform) { SymbolGeometry = symbolGeometry; Transform = transform; }
        public GeometryElement SymbolGeometry { get; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => SymbolGeometry;
    }

    public partial class Options : IDisposable
    {
        public void Dispose() { }
    }

    public partial class Element
    {
        /// <summary>Stand-in only: the geometry this element shows, as a caller built it.</summary>
        public GeometryElement Geometry { get; set; }
        /// <summary>
        /// The options are ignored here, so detail level, view and computed references make no
        /// difference, unlike Revit, whose geometry depends on them.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => Geometry;
    }

    public partial class Solid
    {
        public FaceArray Faces { get; } = new FaceArray();
        public EdgeArray Edges { get; } = new EdgeArray();
        /// <summary>Stand-in only: the box the caller gives the solid.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; } = new BoundingBoxXYZ();
        public BoundingBoxXYZ GetBoundingBox() => BoundingBox;
        public double Volume { get; set; }
    }

    public partial class BoundingBoxXYZ : IDisposable { public void Dispose() { } }

    public partial class Mesh
    {
        private readonly List<MeshTriangle> _triangles = new List<MeshTriangle>();
        public Mesh() { }
        public Mesh(IEnumerable<XYZ> vertices) { Vertices = vertices.ToList(); for (var i = 0; i + 2 < Vertices.Count; i += 3) _triangles.Add(new MeshTriangle(Vertices[i], Vertices[i + 1], Vertices[i + 2])); }
        public IList<XYZ> Vertices { get; } = new List<XYZ>();
        public int NumTriangles => _triangles.Count;
        public MeshTriangle get_Triangle(int index) => _triangles[index];
    }

    public partial class MeshTriangle
    {
        private readonly XYZ[] _vertices;
        public MeshTriangle(XYZ a, XYZ b, XYZ c) { _vertices = new[] { a, b, c }; }
        public XYZ get_Vertex(int index) => _vertices[index];
    }

    public abstract partial class Face : GeometryObject
    {
        public Reference Reference { get; set; }
        public double Area { get; set; }
        /// <summary>Stand-in only: the triangulation the caller gives the face.</summary>
        public Mesh Mesh { get; set; } = new Mesh();
        public Mesh Triangulate() => Mesh;
    }

    public partial class PlanarFace : Face
    {
        public XYZ FaceNormal { get; set; } = XYZ.BasisZ;
        public XYZ Origin { get; set; } = XYZ.Zero;
    }

    public partial class Edge : GeometryObject
    {
        private readonly Reference[] _endReferences = new Reference[2];
        public Edge(Curve curve) { Curve = curve; }
        public Curve Curve { get; }
        public Reference Reference { get; set; }
        public Curve AsCurve() => Curve;
        /// <summary>
        /// Nothing fills the end references, so this always gives null in this stub, unlike Revit,
        /// which returns a reference to the edge's end point when the geometry was computed with
        /// references.
        /// </summary>
        public Reference GetEndPointReference(int index) => _endReferences[index];
    }

    public partial class FaceArray : System.Collections.IEnumerable
    {
        private readonly List<Face> _items = new List<Face>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(Face face) => _items.Add(face);
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class EdgeArray : System.Collections.IEnumerable
    {
        private readonly List<Edge> _items = new List<Edge>();
        public int Size => _items.Count;
        public void Append(Edge edge) => _items.Add(edge);
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Curve
    {
        public double GetEndParameter(int index) => index == 0 ? StartParameter : EndParameter;
        protected double StartParameter { get; set; }
        protected double EndParameter { get; set; } = 1;
        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
    }


    public partial class Arc
    {
        public XYZ Center { get; private set; }
        public double Radius { get; private set; }
        public XYZ XDirection { get; private set; }
        public XYZ YDirection { get; private set; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis) =>
            new Arc { Center = center, Radius = radius, StartParameter = startAngle, EndParameter = endAngle, XDirection = xAxis.Normalize(), YDirection = yAxis.Normalize() };
        public override double Length => Radius * (EndParameter - StartParameter);
        public override XYZ GetEndPoint(int index) => Evaluate(index, true);
        public override Curve CreateTransformed(Transform transform) =>
            new Arc { Center = transform.OfPoint(Center), Radius = Radius, StartParameter = StartParameter, EndParameter = EndParameter, XDirection = transform.OfVector(XDirection), YDirection = transform.OfVector(YDirection) };
        public new XYZ Evaluate(double parameter, bool normalized)
        {
            var angle = normalized ? StartParameter + (EndParameter - StartParameter) * parameter : parameter;
            return Center + XDirection * (Radius * Math.Cos(angle)) + YDirection * (Radius * Math.Sin(angle));
        }
        /// <summary>
        /// The arc always gives nine evenly spaced points in this stub, unlike Revit, which picks
        /// the number of points from its tessellation tolerance.
        /// </summary>
        public override IList<XYZ> Tessellate() => Enumerable.Range(0, 9).Select(i => Evaluate(i / 8.0, true)).ToList();
    }

    public partial class Reference
    {
        public ElementReferenceType ElementReferenceType { get; set; } = ElementReferenceType.REFERENCE_TYPE_NONE;
        /// <summary>
        /// This stub joins the element's unique id and the reference type's name, which is not the
        /// format Revit produces and cannot be parsed back by Revit.
        /// </summary>
        public string ConvertToStableRepresentation(Document document) => document.GetElement(ElementId)?.UniqueId + ":" + ElementReferenceType;
    }

    public partial class View3D
    {
        /// <summary>Stand-in only: surface hits as (point, reference) pairs a caller registered for ReferenceIntersector.</summary>
        public List<(XYZ Point, Reference Reference)> RayHits { get; } = new List<(XYZ, Reference)>();
    }

    public partial class ReferenceWithContext : IDisposable
    {
        public ReferenceWithContext(Reference reference, double proximity) { _reference = reference; Proximity = proximity; }
        private readonly Reference _reference;
        public double Proximity { get; }
        public Reference GetReference() => _reference;
        public void Dispose() { }
    }

    /// <summary>Stand-in: finds the hits a caller registered on the ray's line; without any, the ray meets the
    /// planar faces (their triangulation) of the solids of the elements the view shows.</summary>
    public partial class ReferenceIntersector
    {
        public ReferenceIntersector(View3D view) { View = view; }
        public View3D View { get; }
        /// <summary>
        /// Find ignores the target type in this stub, so face hits come back whatever is set,
        /// unlike Revit, which filters hits by it.
        /// </summary>
        public FindReferenceTarget TargetType { get; set; } = FindReferenceTarget.Element;
        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction)
        {
            var d = direction.Normalize();
            if (View.RayHits.Count > 0)
                return View.RayHits.Where(h => { var v = h.Point - origin; var t = v.DotProduct(d); return t >= 0 && (v - d * t).GetLength() < 1e-6; })
                    .Select(h => new ReferenceWithContext(h.Reference, (h.Point - origin).GetLength())).ToList();
            var hits = new List<ReferenceWithContext>();
            foreach (var element in new FilteredElementCollector(View.Document, View.Id))
                foreach (var face in element.get_Geometry(null)?.OfType<Solid>().SelectMany(solid => solid.Faces.OfType<PlanarFace>()) ?? Enumerable.Empty<PlanarFace>())
                {
                    var along = face.FaceNormal.DotProduct(d);
                    var t = Math.Abs(along) < 1e-12 ? -1 : face.FaceNormal.DotProduct(face.Origin - origin) / along;
                    var mesh = face.Triangulate();
                    if (t >= 0 && face.Reference != null && Enumerable.Range(0, mesh.NumTriangles).Any(i => Inside(mesh.get_Triangle(i), origin + d * t)))
                        hits.Add(new ReferenceWithContext(face.Reference, t));
                }
            return hits;
        }

        private static bool Inside(MeshTriangle triangle, XYZ point)
        {
            var a = triangle.get_Vertex(0); var b = triangle.get_Vertex(1); var c = triangle.get_Vertex(2);
            var normal = (b - a).CrossProduct(c - a);
            return new[] { (a, b), (b, c), (c, a) }.All(edge => (edge.Item2 - edge.Item1).CrossProduct(point - edge.Item1).DotProduct(normal) >= -1e-9);
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public partial class RegenerationFailedException : ApplicationException
    {
        public RegenerationFailedException() { }
        public RegenerationFailedException(string message) : base(message) { }
    }
}
