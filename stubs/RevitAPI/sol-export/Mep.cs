// Stand-in for Autodesk RevitAPI (host program, not served by any registry): MEP elements kept as
// stored data. Pipes, fittings and piping systems hold their connectors; a connector keeps its
// origin, direction, size and the connectors it is joined to. Location moves and rotations do
// their arithmetic on the element's location and connectors.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps MEP elements as plain stored data: a ConnectorManager owns an element's connectors,
    /// and a connector records its origin, a coordinate system whose BasisZ is its facing
    /// direction, its size and a two-way set of joined connectors that skips connectors of deleted
    /// elements. When the owner is in a document, connecting and disconnecting call
    /// RequireTransaction and mark both owners as modified. Moving or rotating a Location applies
    /// one transform to the location, to each connector of the owner and to an instance's
    /// placement, then marks the owner modified. A family instance copies its symbol's connector
    /// definitions, offset by its placement point.
    /// </summary>
    public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3, DomainCableTrayConduit = 4 }

    [Flags]
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 3, Reference = 4, Logical = 8, MasterSurface = 16, NodeReference = 32, AnyEnd = 129, BlankEnd = 128 }

    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }

    public partial class Connector
    {
        private readonly HashSet<Connector> _joined = new HashSet<Connector>();

        /// <summary>Stand-in only: a connector of <paramref name="manager"/>'s owner at a point, facing along <c>CoordinateSystem.BasisZ</c>.</summary>
        public Connector(ConnectorManager manager, int id, XYZ origin, XYZ direction, double radius,
            ConnectorType connectorType = ConnectorType.End, Domain domain = Domain.DomainPiping)
        {
            ConnectorManager = manager; Id = id; Origin = origin; Radius = radius;
            ConnectorType = connectorType; Domain = domain;
            CoordinateSystem = CoordinateSystemFor(origin, direction);
        }

        public ConnectorManager ConnectorManager { get; }
        public Element Owner => ConnectorManager?.Owner;
        public int Id { get; }
        public XYZ Origin { get; set; }
        public Transform CoordinateSystem { get; set; }
        public ConnectorType ConnectorType { get; set; }
        public Domain Domain { get; set; }
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
        public double Radius { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Angle { get; set; }
        public string Description { get; set; } = string.Empty;
        public bool IsValidObject => Owner?.IsValidObject ?? false;
        private MEPSystem _mepSystem;

        /// <summary>The system set for this connector, else the owner's system.</summary>
        public MEPSystem MEPSystem
        {
            get => _mepSystem ?? (Owner as MEPCurve)?.MEPSystem ?? Owner?.Document?.AllElements.OfType<MEPSystem>().FirstOrDefault(s => s.Contains(Owner));
            set => _mepSystem = value;
        }
        public bool IsConnected => Joined.Any();

        /// <summary>The connectors this one is joined to (a deleted element's connectors drop out).</summary>
        public ConnectorSet AllRefs
        {
            get { var set = new ConnectorSet(); foreach (var c in Joined) set.Insert(c); return set; }
        }

        public bool IsConnectedTo(Connector other) => other != null && Joined.Contains(other);

        private IEnumerable<Connector> Joined => _joined.Where(c => c.Owner == null || c.Owner.Document == null || c.Owner.IsValidObject);

        public void ConnectTo(Connector other)
        {
            if (other == null || other == this) throw new Exceptions.ArgumentException("The connector cannot be connected.");
            Owner?.Document?.RequireTransaction();
            _joined.Add(other); other._joined.Add(this);
            Owner?.Document?.NoteModified(Owner.Id); other.Owner?.Document?.NoteModified(other.Owner.Id);
        }

        public void DisconnectFrom(Connector other)
        {
            if (other == null || !IsConnectedTo(other)) throw new Exceptions.InvalidOperationException("The connectors are not connected.");
            Owner?.Document?.RequireTransaction();
            _joined.Remove(other); other._joined.Remove(this);
            Owner?.Document?.NoteModified(Owner.Id); other.Owner?.Document?.NoteModified(other.Owner.Id);
        }

        internal void ApplyTransform(Transform t)
        {
            Origin = t.OfPoint(Origin);
            CoordinateSystem = new Transform
            {
                Origin = t.OfPoint(CoordinateSystem.Origin),
                BasisX = t.OfVector(CoordinateSystem.BasisX),
                BasisY = t.OfVector(CoordinateSystem.BasisY),
                BasisZ = t.OfVector(CoordinateSystem.BasisZ),
            };
        }

        private static Transform CoordinateSystemFor(XYZ origin, XYZ direction)
        {
            var z = (direction ?? XYZ.BasisZ).Normalize();
            var x = (Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).CrossProduct(z).Normalize();
            return new Transform { Origin = origin, BasisX = x, BasisY = z.CrossProduct(x), BasisZ = z };
        }
    }

    public partial class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> _items = new List<Connector>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Insert(Connector connector) { if (connector != null && !_items.Contains(connector)) _items.Add(connector); }
        public bool Contains(Connector connector) => _items.Contains(connector);
        public void Clear() => _items.Clear();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        public ConnectorSetIterator ForwardIterator() => new ConnectorSetIterator(_items);
    }

    public partial class ConnectorSetIterator : IEnumerator
    {
        private readonly IEnumerator _inner;
        internal ConnectorSetIterator(IEnumerable items) { _inner = items.GetEnumerator(); }
        public object Current => _inner.Current;
        public bool MoveNext() => _inner.MoveNext();
        public void Reset() => _inner.Reset();
    }

    public partial class ConnectorManager
    {
        private readonly List<Connector> _connectors = new List<Connector>();
        public ConnectorManager(Element owner) { Owner = owner; }
        public Element Owner { get; }

        public ConnectorSet Connectors { get { var s = new ConnectorSet(); foreach (var c in _connectors) s.Insert(c); return s; } }
        public Connector Lookup(int index) => _connectors.FirstOrDefault(c => c.Id == index);

        /// <summary>Stand-in only: adds a connector to the owner (what the family definition gives in Revit).</summary>
        public Connector AddConnector(XYZ origin, XYZ direction, double radius, ConnectorType type = ConnectorType.End, Domain domain = Domain.DomainPiping)
        {
            var c = new Connector(this, _connectors.Count, origin, direction, radius, type, domain);
            _connectors.Add(c);
            return c;
        }

        internal IEnumerable<Connector> All => _connectors;
    }

    public partial class Element
    {
        private Location _location;
        public Location Location { get => _location; set { _location = value; if (value != null) value.Owner = this; } }

        /// <summary>Stand-in only: the connectors this element carries (pipe, fitting, fabrication part), or null.</summary>
        internal virtual ConnectorManager OwnConnectorManager => null;
    }

    public abstract partial class Location
    {
        internal Element Owner { get; set; }

        public bool Move(XYZ translation)
        {
            Apply(Transform.CreateTranslation(translation));
            return true;
        }

        public bool Rotate(Line axis, double angle)
        {
            var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            Apply(t);
            if (this is LocationPoint lp && Math.Abs(Math.Abs(axis.Direction.Normalize().Z) - 1) < 1e-9) lp.Rotation += angle * Math.Sign(axis.Direction.Z);
            return true;
        }

        private void Apply(Transform t)
        {
            Owner?.Document?.RequireTransaction();
            TransformSelf(t);
            var manager = Owner?.OwnConnectorManager;
            if (manager != null) foreach (var c in manager.All) c.ApplyTransform(t);
            if (Owner is Instance instance) instance.Transform = t.Multiply(instance.Transform);
            if (Owner?.Document != null) Owner.Document.NoteModified(Owner.Id);
        }

        protected abstract void TransformSelf(Transform t);
    }

    public partial class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; set; }
        public double Rotation { get; set; }
        protected override void TransformSelf(Transform t) { Point = t.OfPoint(Point); }
    }

    public partial class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
        protected override void TransformSelf(Transform t) { Curve = Curve?.CreateTransformed(t); }
    }

    public abstract partial class Curve
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public bool IsBound { get; protected set; } = true;
        public abstract Curve CreateTransformed(Transform transform);
    }

    public partial class Line : Curve
    {
        private XYZ _start;
        private XYZ _end;
        private Line() { }

        public XYZ Origin { get; private set; }
        public XYZ Direction { get; private set; }
        public override double Length => IsBound ? _start.DistanceTo(_end) : double.PositiveInfinity;
        public override XYZ GetEndPoint(int index)
        {
            if (!IsBound) throw new Exceptions.InvalidOperationException("The curve is unbound.");
            return index == 0 ? _start : index == 1 ? _end : throw new Exceptions.ArgumentOutOfRangeException("index");
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            // Only points closer than 1e-9 apart are refused here, while Revit refuses any line
            // shorter than Application.ShortCurveTolerance (about 1/32 inch), so a line this stub
            // accepts may fail in Revit.
            if (endpoint1.DistanceTo(endpoint2) < 1e-9) throw new Exceptions.ArgumentsInconsistentException("The points are too close.");
            return new Line { _start = endpoint1, _end = endpoint2, Origin = endpoint1, Direction = (endpoint2 - endpoint1).Normalize() };
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction) =>
            new Line { Origin = origin, Direction = direction.Normalize(), IsBound = false };

        public override Curve CreateTransformed(Transform transform) => IsBound
            ? CreateBound(transform.OfPoint(_start), transform.OfPoint(_end))
            : CreateUnbound(transform.OfPoint(Origin), transform.OfVector(Direction));
    }

    public partial class Instance : Element
    {
        /// <summary>Stand-in only: the placement of the instance.</summary>
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTransform() => new Transform(Transform);
        /// <summary>
        /// This returns the same as GetTransform, while in Revit the total transform also carries
        /// the true north transform for instances such as import instances.
        /// </summary>
        public Transform GetTotalTransform() => new Transform(Transform);
    }

    public partial class FamilySymbol : ElementType
    {
        private readonly List<(XYZ origin, XYZ direction, double radius, ConnectorType type)> _connectorDefinitions =
            new List<(XYZ, XYZ, double, ConnectorType)>();

        public Family Family { get; set; }
        public bool IsActive { get; private set; }
        public void Activate() { Document?.RequireTransaction(); IsActive = true; }

        /// <summary>Stand-in only: a piping connector of the family definition, relative to the instance origin.</summary>
        public void AddConnectorDefinition(XYZ origin, XYZ direction, double radius, ConnectorType type = ConnectorType.End) =>
            _connectorDefinitions.Add((origin, direction, radius, type));

        internal IEnumerable<(XYZ origin, XYZ direction, double radius, ConnectorType type)> ConnectorDefinitions => _connectorDefinitions;
    }

    public partial class Family
    {
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document?.AllElements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id) ?? Enumerable.Empty<ElementId>());
    }

    public partial class MEPModel
    {
        public MEPModel(Element owner) { ConnectorManager = new ConnectorManager(owner); }
        public ConnectorManager ConnectorManager { get; }
    }

    public partial class MechanicalFitting : MEPModel
    {
        public MechanicalFitting(Element owner) : base(owner) { }
        public PartType PartType { get; set; } = PartType.Undefined;
    }

    public enum PartType
    {
        Undefined = 0, Normal = 1, DuctMounted = 2, JunctionBox = 3, AttachesTo = 4, BreaksInto = 5, Elbow = 6, Tee = 7,
        Transition = 8, Cross = 9, Cap = 10, TapPerpendicular = 11, TapAdjustable = 12, Offset = 13, Union = 14,
        PanelBoard = 15, Transformer = 16, SwitchBoard = 17, OtherPanel = 18, EquipmentSwitch = 19, Switch = 20,
        ChannelCableTray = 21, Wye = 22, LateralTee = 23, LateralCross = 24, SpudAdjustable = 25, SpudPerpendicular = 26,
        ValueBreaksInto = 27, PipeFlange = 28, Sleeve = 29, PipeMechanicalCoupling = 30, MultiPort = 31, SpudBranch = 32,
    }

    public partial class FamilyInstance : Instance
    {
        public FamilyInstance() { }

        /// <summary>Stand-in only: an instance of <paramref name="symbol"/> at <paramref name="point"/>, with the symbol's connectors.</summary>
        public FamilyInstance(FamilySymbol symbol, XYZ point, MEPModel mepModel = null)
        {
            Symbol = symbol;
            TypeId = symbol?.Id ?? ElementId.InvalidElementId;
            Name = symbol?.Name ?? string.Empty;
            Category = symbol?.Category;
            Location = new LocationPoint(point);
            Transform = Transform.CreateTranslation(point);
            MEPModel = mepModel ?? (symbol != null && symbol.ConnectorDefinitions.Any() ? new MechanicalFitting(this) : null);
            if (MEPModel != null && symbol != null)
                foreach (var d in symbol.ConnectorDefinitions)
                    MEPModel.ConnectorManager.AddConnector(point + d.origin, d.direction, d.radius, d.type);
        }

        public FamilySymbol Symbol { get; set; }
        public MEPModel MEPModel { get; set; }
        public Element Host { get; set; }
        internal override ConnectorManager OwnConnectorManager => MEPModel?.ConnectorManager;
    }

    public partial class MEPCurve : Element
    {
        public MEPCurve() { ConnectorManager = new ConnectorManager(this); }
        public ConnectorManager ConnectorManager { get; }
        public MEPSystem MEPSystem { get; set; }
        public double Diameter { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        internal override ConnectorManager OwnConnectorManager => ConnectorManager;
    }

    public partial class MEPSystem : Element
    {
        private readonly List<Element> _members = new List<Element>();

        /// <summary>Terminals and equipment of the system (family instances that are not fittings or accessories).</summary>
        public ElementSet Elements
        {
            get { var set = new ElementSet(); foreach (var e in _members.Where(e => e is FamilyInstance fi && !(fi.MEPModel is MechanicalFitting))) set.Insert(e); return set; }
        }

        public FamilyInstance BaseEquipment { get; set; }

        /// <summary>Stand-in only: makes the element a member of this system.</summary>
        public void AddMember(Element element)
        {
            if (element == null || _members.Contains(element)) return;
            _members.Add(element);
            if (element is MEPCurve curve) curve.MEPSystem = this;
        }

        internal bool Contains(Element element) => _members.Contains(element);
        internal IEnumerable<Element> Members => _members.Where(e => e.IsValidObject);
    }

    public partial class FabricationPart : Element
    {
        public FabricationPart() { ConnectorManager = new ConnectorManager(this); }
        public ConnectorManager ConnectorManager { get; }
        internal override ConnectorManager OwnConnectorManager => ConnectorManager;
    }

    public partial class InsulationLiningBase : Element { }

    public partial class ProjectLocation : Instance
    {
        /// <summary>Stand-in only: the shared-coordinate position (east/west, north/south, elevation, angle).</summary>
        public ProjectPosition Position { get; set; } = new ProjectPosition(0, 0, 0, 0);
        /// <summary>
        /// The point is ignored and the one stored Position is returned for every point, whereas
        /// Revit gives the shared-coordinate position at the given point.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point) => Position;
    }

    public partial class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle;
        }
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Elevation { get; set; }
        public double Angle { get; set; }
    }

    public partial class Document
    {
        private ProjectLocation _activeProjectLocation;

        public ProjectLocation ActiveProjectLocation
        {
            get => _activeProjectLocation ??= AddElement(new ProjectLocation { Name = "Internal" });
            set => _activeProjectLocation = value;
        }

        private Creation.Document _create;
        public Creation.Document Create => _create ??= new Creation.Document(this);

        /// <summary>
        /// Loads a family file: the stand-in reads no .rfa content, it adds a family named after the
        /// file with one type of the same name. A missing file fails.
        /// </summary>
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            if (string.IsNullOrEmpty(filename) || !System.IO.File.Exists(filename)) return false;
            RequireTransaction();
            var name = System.IO.Path.GetFileNameWithoutExtension(filename);
            // Loading the same file again adds another family of the same name and returns true,
            // whereas Revit returns false when the family is already loaded.
            family = AddElement(new Family { Name = name });
            AddElement(new FamilySymbol { Name = name, Family = family });
            return true;
        }
    }

    public static partial class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * FeetFactor(unitTypeId);
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / FeetFactor(unitTypeId);

        private static double FeetFactor(ForgeTypeId unit)
        {
            if (unit == UnitTypeId.Millimeters) return 304.8;
            if (unit == UnitTypeId.Centimeters) return 30.48;
            if (unit == UnitTypeId.Meters) return 0.3048;
            if (unit == UnitTypeId.Inches) return 12.0;
            if (unit == UnitTypeId.Feet) return 1.0;
            if (unit == UnitTypeId.Degrees) return 180.0 / Math.PI;
            if (unit == UnitTypeId.Radians) return 1.0;
            // Only these seven units convert and any other unit throws here, whereas Revit
            // converts every valid unit.
            throw new Exceptions.ArgumentException("Unknown unit " + unit);
        }
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Inches { get; } = new ForgeTypeId("autodesk.unit.unit:inches-1.0.1");
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
        public static ForgeTypeId Radians { get; } = new ForgeTypeId("autodesk.unit.unit:radians-1.0.1");
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe : MEPCurve
    {
        /// <summary>Stand-in only: a straight pipe between two points with an end connector at each end, facing outward.</summary>
        public Pipe(XYZ start, XYZ end, double diameter)
        {
            Diameter = diameter;
            Location = new LocationCurve(Line.CreateBound(start, end));
            var dir = (end - start).Normalize();
            ConnectorManager.AddConnector(start, -dir, diameter / 2);
            ConnectorManager.AddConnector(end, dir, diameter / 2);
        }

        public PipingSystemType PipingSystemType { get; set; }
        public PipeType PipeType { get; set; }
    }

    public partial class FlexPipe : MEPCurve
    {
    }

    public partial class PipeType : ElementType
    {
    }

    public partial class PipingSystemType : ElementType
    {
    }

    public partial class PipingSystem : MEPSystem
    {
        /// <summary>Pipes, fittings, accessories and equipment of the system.</summary>
        public ElementSet PipingNetwork
        {
            get { var set = new ElementSet(); foreach (var e in Members) set.Insert(e); return set; }
        }
    }

    public partial class PipeInsulation : InsulationLiningBase
    {
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        private readonly DB.Document _document;
        internal Document(DB.Document document) { _document = document; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, DB.Structure.StructuralType structuralType)
        {
            _document.RequireTransaction();
            if (symbol == null || !symbol.IsActive) throw new Exceptions.ArgumentException("The symbol is not active.");
            // The structural type argument is ignored and the result is always a plain
            // point-placed instance, whereas Revit uses it to place structural members such as
            // beams and columns.
            return _document.AddElement(new FamilyInstance(symbol, location));
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public partial class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }
}
