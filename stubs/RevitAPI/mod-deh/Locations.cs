// Stand-in for Autodesk RevitAPI (host program, not served by any registry): element locations,
// bound lines, family instances, assemblies and groups with their members, kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Location { }

    public partial class LocationPoint : Location
    {
        public LocationPoint(XYZ point, double rotation = 0) { Point = point; Rotation = rotation; }
        public XYZ Point { get; set; }
        public double Rotation { get; set; }
    }

    public partial class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
    }

    public abstract partial class Curve
    {
        public abstract bool IsBound { get; }
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
    }

    public partial class Line : Curve
    {
        private readonly XYZ _start, _end;
        private Line(XYZ start, XYZ end) { _start = start; _end = end; }
        public static Line CreateBound(XYZ start, XYZ end) => new Line(start, end);
        public override bool IsBound => true;
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
        public override double Length => _start.DistanceTo(_end);
    }

    public partial class Element
    {
        public Location Location { get; set; }
        /// <summary>Changes whenever the element is changed in a committed transaction; a caller sets it here.</summary>
        public Guid VersionGuid { get; set; } = Guid.NewGuid();
    }

    public partial class FamilyInstance : Element
    {
        public FamilyInstance() { }
        public Transform Transform { get; set; } = Transform.Identity;
        public List<ElementId> SubComponentIds { get; } = new List<ElementId>();
        public Transform GetTransform() => Transform;
        public ICollection<ElementId> GetSubComponentIds() => SubComponentIds.ToList();
    }

    public partial class AssemblyInstance : Element
    {
        public AssemblyInstance() { }
        public List<ElementId> MemberIds { get; } = new List<ElementId>();
        public ICollection<ElementId> GetMemberIds() => MemberIds.ToList();
    }

    public partial class Group : Element
    {
        public Group() { }
        public List<ElementId> MemberIds { get; } = new List<ElementId>();
        public IList<ElementId> GetMemberIds() => MemberIds.ToList();
    }
}
