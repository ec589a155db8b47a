// Stand-in for Autodesk RevitAPI (host program, not served by any registry): what the LRPS module
// touches — base points, groups that are ungrouped and rebuilt from their members (with their group
// types), model lines and direct shapes, planar faces with their UV box and normal, geometry moved
// by a transform, the ownership failures, disposable transforms and the 3D view orientation; all
// kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class BasePoint : Element
    {
        /// <summary>
        /// Position can be set directly in this stub, whereas Revit's BasePoint.Position is
        /// read-only and the point is moved through the element instead.
        /// </summary>
        public XYZ Position { get; set; } = XYZ.Zero;
        public bool IsShared { get; set; }
    }

    public partial class ModelLine : Element { }

    public partial class DirectShape : Element { }

    public partial class FilteredElementCollector
    {
        public static bool IsViewValidForElementIteration(Document document, ElementId viewId) =>
            document?.GetElement(viewId) is View view && !view.IsTemplate;
    }

    public partial class Transform : IDisposable
    {
        /// <summary>
        /// Disposing does nothing here, whereas in Revit it frees the native object behind the
        /// transform.
        /// </summary>
        public void Dispose() { }
    }

    public partial class Group
    {
        public GroupType GroupType => Document?.GetElement(GetTypeId()) as GroupType;

        /// <summary>Deletes the group and gives back its members, which are then in no group.</summary>
        public ICollection<ElementId> UngroupMembers()
        {
            Document.RequireTransaction();
            var members = MemberIds.ToList();
            foreach (var id in members)
            {
                var member = Document.GetElement(id);
                if (member != null) { member.GroupId = ElementId.InvalidElementId; Document.NoteModified(id); }
            }
            Document.Delete(Id);
            return members;
        }
    }

    public partial class GroupType : ElementType
    {
        /// <summary>The group instances of this type in its document.</summary>
        public GroupSet Groups
        {
            get
            {
                var set = new GroupSet();
                foreach (var group in Document.AllElements.OfType<Group>().Where(g => g.GetTypeId() == Id)) set.Insert(group);
                return set;
            }
        }
    }

    public partial class GroupSet : System.Collections.IEnumerable
    {
        private readonly List<Group> _items = new List<Group>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Insert(Group group) => _items.Add(group);
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; }
        public UV Max { get; }
    }

    public partial class GeometryElement
    {
        /// <summary>A copy with every solid, face, mesh, curve and instance moved by the transform.</summary>
        public GeometryElement GetTransformed(Transform transform) => new GeometryElement(this.Select(item => Transformed(item, transform)));

        private static GeometryObject Transformed(GeometryObject item, Transform transform)
        {
            switch (item)
            {
                case Solid solid:
                    var box = solid.BoundingBox;
                    var corners = (from x in new[] { box.Min.X, box.Max.X } from y in new[] { box.Min.Y, box.Max.Y } from z in new[] { box.Min.Z, box.Max.Z }
                                   select transform.OfPoint(new XYZ(x, y, z))).ToList();
                    var moved = new Solid
                    {
                        Volume = solid.Volume,
                        BoundingBox = new BoundingBoxXYZ
                        {
                            Min = new XYZ(corners.Min(c => c.X), corners.Min(c => c.Y), corners.Min(c => c.Z)),
                            Max = new XYZ(corners.Max(c => c.X), corners.Max(c => c.Y), corners.Max(c => c.Z))
                        }
                    };
                    foreach (Face face in solid.Faces) moved.Faces.Append((Face)Transformed(face, transform));
                    foreach (Edge edge in solid.Edges) moved.Edges.Append(new Edge(edge.Curve.CreateTransformed(transform)) { Reference = edge.Reference });
                    return moved;
                case PlanarFace face:
                    return new PlanarFace
                    {
                        Origin = transform.OfPoint(face.Origin), FaceNormal = transform.OfVector(face.FaceNormal), UVBox = face.UVBox,
                        Area = face.Area, Reference = face.Reference, Mesh = (Mesh)Transformed(face.Mesh, transform)
                    };
                case Mesh mesh:
                    return new Mesh(mesh.Vertices.Select(transform.OfPoint));
                case Curve curve:
                    return curve.CreateTransformed(transform);
                case GeometryInstance instance:
                    return new GeometryInstance(instance.SymbolGeometry, transform.Multiply(instance.Transform));
                default:
                    // Any other geometry object, such as a point or polyline, comes back unmoved
                    // and is the same object as in the source, whereas Revit's GetTransformed
                    // moves every object.
                    return item;
            }
        }
    }

    public partial class PlanarFace
    {
        /// <summary>Stand-in only: the UV box a caller gives the face (null when not set).</summary>
        public BoundingBoxUV UVBox { get; set; }
        /// <summary>
        /// This gives back only what a caller stored, or null if nothing was stored, whereas Revit
        /// works the box out from the face itself.
        /// </summary>
        public BoundingBoxUV GetBoundingBox() => UVBox;
        /// <summary>A plane's normal is the same at every point.</summary>
        public XYZ ComputeNormal(UV point) => FaceNormal;
    }

    public static partial class BuiltInFailures
    {
        public static partial class EditingFailures
        {
            public static FailureDefinitionId OwnedByOther { get; } = new FailureDefinitionId(new Guid("3b8a1f5e-6c2d-4e7a-9f10-2b4c6d8e0a11"));
            public static FailureDefinitionId CannotEditElements { get; } = new FailureDefinitionId(new Guid("3b8a1f5e-6c2d-4e7a-9f10-2b4c6d8e0a12"));
        }
    }

    public partial class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) { EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection; }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public partial class View3D
    {
        /// <summary>Stand-in only: the eye position a caller sets.</summary>
        public XYZ EyePosition { get; set; } = XYZ.Zero;
        public ViewOrientation3D GetOrientation() => new ViewOrientation3D(EyePosition, UpDirection, ViewDirection.Negate());
    }

    public partial class Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>Makes a group of the elements under a new group type.</summary>
        public Group NewGroup(ICollection<ElementId> elementIds)
        {
            _document.RequireTransaction();
            var type = _document.AddElement(new GroupType { Name = "Group " + (_document.AllElements.OfType<GroupType>().Count() + 1) });
            var group = new Group { TypeId = type.Id };
            _document.AddElement(group);
            foreach (var id in elementIds)
            {
                var member = _document.GetElement(id);
                if (member == null) continue;
                member.GroupId = group.Id;
                group.MemberIds.Add(id);
            }
            return group;
        }
    }
}
