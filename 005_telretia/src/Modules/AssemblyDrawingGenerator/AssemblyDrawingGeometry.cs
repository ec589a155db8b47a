/*
 * Measures an assembly's members, including nested subcomponents, in the assembly's own
 * coordinates. TryRead fills the minimum and maximum corners and one center per member; size,
 * center, projected extent, projected bounds and side score all build on these. Every bound grows
 * through IncludePoint. Tag points are read separately for one element in a view, by sampling
 * triangles of visible faces and meshes with accumulated instance transforms.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace telretia.Modules.AssemblyDrawingGenerator;

internal sealed class AssemblyDrawingGeometry
{
    private XYZ _minimum;
    private XYZ _maximum;
    internal Transform Transform { get; private set; }
    internal XYZ Minimum => _minimum;
    internal XYZ Maximum => _maximum;
    internal XYZ Size => Maximum - Minimum;
    internal XYZ Center => (Minimum + Maximum) * 0.5;
    /// <summary>
    /// True only when the bounds exceed 300 mm along all three local axes; the tiny tolerance keeps
    /// a size of exactly 300 mm, after unit conversion rounding, from counting.
    /// </summary>
    internal bool IsThreeDimensional
    {
        get
        {
            const double minimumMillimeters = 300.0;
            const double tolerance = 1e-9;
            var minimum = UnitUtils.ConvertToInternalUnits(minimumMillimeters, UnitTypeId.Millimeters) + tolerance;
            return Size.X > minimum && Size.Y > minimum && Size.Z > minimum;
        }
    }

    internal static AssemblyDrawingGeometry Read(Document document, AssemblyInstance assembly) =>
        TryRead(document, assembly) ?? throw new AssemblyDrawingException("AssemblyDrawingGenerator_NoGeometry", assembly.AssemblyTypeName);

    internal static AssemblyDrawingGeometry TryRead(Document document, AssemblyInstance assembly)
    {
        var result = new AssemblyDrawingGeometry { Transform = assembly.GetTransform() };
        // The inverse carries model points into assembly coordinates, so the bounds stay aligned
        // with the assembly's own axes rather than the model's.
        var inverse = result.Transform.Inverse;
        using var options = new Options { DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = false };
        var visited = new HashSet<ElementId>();
        // Depth-first walk over member ids; nested family subcomponents are pushed onto the same
        // stack so their geometry counts too.
        var pending = new Stack<ElementId>(assembly.GetMemberIds());
        while (pending.Count > 0)
        {
            var memberId = pending.Pop();
            // A member reached twice, for instance both as a direct member and as a subcomponent,
            // is measured only once.
            if (!visited.Add(memberId))
                continue;
            var element = document.GetElement(memberId);
            if (element is FamilyInstance familyInstance)
            {
                foreach (var subComponentId in familyInstance.GetSubComponentIds())
                    pending.Push(subComponentId);
            }
            using var memberGeometry = element?.get_Geometry(options);
            if (memberGeometry == null)
                continue;
            XYZ localMinimum = null, localMaximum = null;
            ReadPhysicalBounds(memberGeometry, inverse, ref localMinimum, ref localMaximum);
            // Elements without a solid with faces or a mesh add neither a center nor bounds.
            if (localMinimum == null)
                continue;
            result.MemberCenters.Add((localMinimum + localMaximum) * 0.5);
            IncludePoint(localMinimum, ref result._minimum, ref result._maximum);
            IncludePoint(localMaximum, ref result._minimum, ref result._maximum);
        }
        // Null when no member contributed a point, which Read turns into an exception.
        return result.Minimum == null ? null : result;
    }

    /// <summary>
    /// Gathers candidate tag positions on the element's geometry as shown in the given view, in
    /// model coordinates, starting from the identity transform.
    /// </summary>
    internal static List<XYZ> ReadTagPoints(Element element, View view)
    {
        var result = new List<XYZ>();
        using var options = new Options { View = view, IncludeNonVisibleObjects = false };
        using var geometry = element.get_Geometry(options);
        if (geometry != null)
            ReadTagSurfacePoints(geometry, Transform.Identity, result);
        return result;
    }

    private static void ReadTagSurfacePoints(IEnumerable<GeometryObject> geometry, Transform transform, List<XYZ> points)
    {
        foreach (var item in geometry)
        {
            if (item is GeometryInstance instance)
            {
                using var symbolGeometry = instance.GetSymbolGeometry();
                ReadTagSurfacePoints(symbolGeometry, transform.Multiply(instance.Transform), points);
            }
            else if (item is Solid solid)
            {
                foreach (Face face in solid.Faces)
                {
                    if (((GeometryObject)face).Visibility == Visibility.Invisible)
                        continue;
                    using var mesh = face.Triangulate();
                    AddTagMeshPoints(mesh, transform, points);
                }
            }
            else if (item is Mesh mesh && ((GeometryObject)mesh).Visibility != Visibility.Invisible)
                AddTagMeshPoints(mesh, transform, points);
        }
    }

    private static void AddTagMeshPoints(Mesh mesh, Transform transform, List<XYZ> points)
    {
        // Samples about eight triangles per mesh: with 20 triangles the stride is ceil(2.5) = 3,
        // visiting indices 0, 3, ..., 18, seven triangles; meshes with eight or fewer use every
        // triangle.
        var stride = Math.Max(1, (int)Math.Ceiling(mesh.NumTriangles / 8.0));
        for (var index = 0; index < mesh.NumTriangles; index += stride)
        {
            var triangle = mesh.get_Triangle(index);
            var vertex0 = triangle.get_Vertex(0);
            var vertex1 = triangle.get_Vertex(1);
            var vertex2 = triangle.get_Vertex(2);
            if ((vertex1 - vertex0).CrossProduct(vertex2 - vertex0).GetLength() <= 1e-12)
                continue;
            points.Add(transform.OfPoint((vertex0 + vertex1 + vertex2) / 3.0));
            // Besides the centroid, three points sit just inside each corner; the weights 0.96,
            // 0.02, 0.02 sum to one, so each stays on the triangle's plane.
            points.Add(transform.OfPoint(vertex0 * 0.96 + vertex1 * 0.02 + vertex2 * 0.02));
            points.Add(transform.OfPoint(vertex0 * 0.02 + vertex1 * 0.96 + vertex2 * 0.02));
            points.Add(transform.OfPoint(vertex0 * 0.02 + vertex1 * 0.02 + vertex2 * 0.96));
        }
    }

    private static void ReadPhysicalBounds(IEnumerable<GeometryObject> geometry, Transform transform, ref XYZ minimum, ref XYZ maximum)
    {
        foreach (var item in geometry)
        {
            if (item is GeometryInstance instance)
            {
                using var symbolGeometry = instance.GetSymbolGeometry();
                ReadPhysicalBounds(symbolGeometry, transform.Multiply(instance.Transform), ref minimum, ref maximum);
            }
            else if (item is Solid solid && solid.Faces.Size > 0)
            {
                using var solidBounds = solid.GetBoundingBox();
                for (var corner = 0; corner < 8; corner++)
                {
                    // Bits 0, 1 and 2 of the corner index choose Min or Max for X, Y and Z; corner
                    // 5 (binary 101) gives Max.X, Min.Y, Max.Z.
                    var source = new XYZ(
                        (corner & 1) == 0 ? solidBounds.Min.X : solidBounds.Max.X,
                        (corner & 2) == 0 ? solidBounds.Min.Y : solidBounds.Max.Y,
                        (corner & 4) == 0 ? solidBounds.Min.Z : solidBounds.Max.Z);
                    // The solid's box has its own transform, applied before the accumulated one,
                    // so all eight corners end up in assembly coordinates.
                    IncludePoint(transform.OfPoint(solidBounds.Transform.OfPoint(source)), ref minimum, ref maximum);
                }
            }
            else if (item is Mesh mesh)
            {
                foreach (var vertex in mesh.Vertices)
                    IncludePoint(transform.OfPoint(vertex), ref minimum, ref maximum);
            }
        }
    }

    private static void IncludePoint(XYZ point, ref XYZ minimum, ref XYZ maximum)
    {
        // A null bound adopts the point itself, which is how the first point starts both corners.
        minimum = minimum == null
            ? point
            : new XYZ(Math.Min(minimum.X, point.X), Math.Min(minimum.Y, point.Y), Math.Min(minimum.Z, point.Z));
        maximum = maximum == null
            ? point
            : new XYZ(Math.Max(maximum.X, point.X), Math.Max(maximum.Y, point.Y), Math.Max(maximum.Z, point.Z));
    }

    internal double ProjectedExtent(XYZ direction)
    {
        var localDirection = Transform.Inverse.OfVector(direction);
        // Width of the local box along a unit direction: for local direction (0.6, 0.8, 0) and
        // size (10, 5, 2) the extent is 6 + 4 = 8.
        return Math.Abs(localDirection.X) * Size.X
            + Math.Abs(localDirection.Y) * Size.Y
            + Math.Abs(localDirection.Z) * Size.Z;
    }

    internal (XYZ Minimum, XYZ Maximum) ProjectedBounds(Transform target, IEnumerable<XYZ> additionalPoints = null)
    {
        var targetInverse = target.Inverse;
        XYZ minimum = null, maximum = null;
        for (var corner = 0; corner < 8; corner++)
        {
            var local = new XYZ(
                (corner & 1) == 0 ? Minimum.X : Maximum.X,
                (corner & 2) == 0 ? Minimum.Y : Maximum.Y,
                (corner & 4) == 0 ? Minimum.Z : Maximum.Z);
            // Corners go from assembly coordinates to model coordinates, then into the target
            // transform's frame; extra points are expected in model coordinates.
            IncludePoint(targetInverse.OfPoint(Transform.OfPoint(local)), ref minimum, ref maximum);
        }
        if (additionalPoints != null)
            foreach (var point in additionalPoints)
                IncludePoint(targetInverse.OfPoint(point), ref minimum, ref maximum);
        return (minimum, maximum);
    }

    internal double SideScore(XYZ direction)
    {
        var local = Transform.Inverse.OfVector(direction).Normalize();
        var extent = Math.Max(ProjectedExtent(direction), 1e-9);
        // A member center ahead of the center plane counts one plus 0.01 times its distance over
        // the extent, one within 1e-9 of the plane counts 0.5, one behind counts zero; a center 4
        // ahead with extent 8 scores 1.005.
        return MemberCenters.Sum(point =>
        {
            var signedDistance = (point - Center).DotProduct(local);
            return signedDistance > 1e-9
                ? 1.0 + signedDistance / extent * 0.01
                : Math.Abs(signedDistance) <= 1e-9
                    ? 0.5
                    : 0.0;
        });
    }

    internal List<XYZ> MemberCenters { get; } = new();
}
