// Stand-in for Autodesk RevitAPI (host program, not served by any registry): sheets, viewports,
// schedules, tags and dimensions as the assembly drawing generator and the schedule export use them.
// Everything is kept in memory as set; a viewport's outline, a schedule's rows and cells (a part
// list's or a category schedule's), the boxes of tags and placed schedules and a dimension's values
// are worked out from what the model holds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDuplicateOption { Duplicate, WithDetailing, AsDependent }
    public enum ViewportRotation { None, Clockwise, Counterclockwise }
    public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3 }
    public enum ScheduleFieldType { Instance, ElementType, Count, ViewBased, Formula, Percentage, Room, FromRoom, ToRoom, ProjectInfo, Material, MaterialQuantity, RevitLinkInstance, RevitLinkType, StructuralMaterial, Space, Analytical }
    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }
    public enum LeaderEndCondition { Attached, Free }
    public enum DimensionStyleType { Linear, Angular, Radial, ArcLength, SpotElevation, SpotCoordinate, SpotSlope, Diameter, LinearFixed, DiameterLinked, Alignment }
    public enum AssemblyDetailViewOrientation { ElevationTop, ElevationBottom, ElevationLeft, ElevationRight, ElevationFront, ElevationBack, DetailSectionA, DetailSectionB, HorizontalDetail }

    public partial class View
    {
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ();
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; } = true;
        public bool IsValidViewTemplate(ElementId templateId) => Document?.GetElement(templateId) is View template && template.IsTemplate && template.ViewType == ViewType;
        /// <summary>
        /// Only the detail level is copied in this stub, unlike Revit, which applies every
        /// parameter the template controls.
        /// </summary>
        public void ApplyViewTemplateParameters(View template) { DetailLevel = template.DetailLevel; }

        /// <summary>Elements owned by this view (annotations, viewports on a sheet) and elements whose stand-in owner is this view.</summary>
        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            Document.AllElements.Where(e => e.OwnerViewId == Id && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList();

        /// <summary>
        /// The duplicate option is ignored and the name always ends in " Copy 1", unlike Revit,
        /// which copies detailing or makes a dependent view according to the option and numbers
        /// repeated copies.
        /// </summary>
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            Document.RequireTransaction();
            var copy = (View)MemberwiseClone();
            copy.Id = ElementId.InvalidElementId;
            copy.UniqueId = Guid.NewGuid().ToString();
            copy.Name = Name + " Copy 1";
            if (copy is ViewSchedule schedule) schedule.Definition = schedule.Definition.Copy();
            Document.AddElement(copy);
            return copy.Id;
        }
    }

    public partial class View3D
    {
        public bool IsLocked { get; private set; }
        public bool CanSaveOrientation() => !IsPerspective;
        public void SaveOrientationAndLock() { IsLocked = true; }
    }

    public partial class ViewSheet
    {
        private readonly List<ElementId> _revisionIds = new List<ElementId>();
        public ViewSheet() { ViewType = ViewType.DrawingSheet; }
        public string SheetNumber { get; set; } = string.Empty;
        public bool IsPlaceholder { get; set; }
        public ICollection<ElementId> GetAdditionalRevisionIds() => _revisionIds.ToList();
        public void SetAdditionalRevisionIds(ICollection<ElementId> ids) { _revisionIds.Clear(); _revisionIds.AddRange(ids); }

        /// <summary>
        /// The title block type is ignored and the sheet number stays empty in this stub, unlike
        /// Revit, which places a title block of that type and gives the new sheet a unique number.
        /// </summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            document.RequireTransaction();
            return document.AddElement(new ViewSheet());
        }
    }

    public partial class Viewport
    {
        public ElementId SheetId { get; private set; } = ElementId.InvalidElementId;
        public ElementId ViewId { get; private set; } = ElementId.InvalidElementId;
        public XYZ BoxCenter { get; private set; } = XYZ.Zero;
        public ViewportRotation Rotation { get; set; }
        public XYZ LabelOffset { get; set; } = XYZ.Zero;
        /// <summary>Stand-in only: the size of the viewport box on the sheet, set by the caller.</summary>
        public XYZ BoxSize { get; set; } = XYZ.Zero;
        /// <summary>Without a caller's size the box is the view's crop box at the view's scale.</summary>
        public Outline GetBoxOutline()
        {
            var size = BoxSize;
            if (size.IsZeroLength() && Document?.GetElement(ViewId) is View view)
                size = new XYZ(view.CropBox.Max.X - view.CropBox.Min.X, view.CropBox.Max.Y - view.CropBox.Min.Y, 0) / view.Scale;
            return new Outline(BoxCenter - size / 2, BoxCenter + size / 2);
        }
        public void SetBoxCenter(XYZ center) { BoxCenter = center; }
        public ICollection<ElementId> GetValidTypes() => Document.AllElements.OfType<ElementType>().Where(t => t.Category?.Id.Value == (long)BuiltInCategory.OST_Viewports).Select(t => t.Id).ToList();

        /// <summary>
        /// Schedules pass this check here and a view already on a sheet never does, unlike Revit,
        /// where schedules go on sheets through ScheduleSheetInstance and legends may sit on
        /// several sheets.
        /// </summary>
        public static bool CanAddViewToSheet(Document document, ElementId sheetId, ElementId viewId) =>
            document.GetElement(sheetId) is ViewSheet && document.GetElement(viewId) is View view && !(view is ViewSheet) &&
            !document.AllElements.OfType<Viewport>().Any(v => v.ViewId == viewId);

        /// <summary>
        /// No check is made here, unlike Revit, which throws an ArgumentException when the view
        /// cannot be added to the sheet.
        /// </summary>
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            document.RequireTransaction();
            return document.AddElement(new Viewport { SheetId = viewSheetId, ViewId = viewId, BoxCenter = point, OwnerViewId = viewSheetId, Category = new Category("Viewports", BuiltInCategory.OST_Viewports) });
        }
    }

    public partial class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
    }

    public partial class ScheduleSheetInstance
    {
        public ElementId ScheduleId { get; private set; } = ElementId.InvalidElementId;
        public XYZ Point { get; set; } = XYZ.Zero;
        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            document.RequireTransaction();
            return document.AddElement(new ScheduleSheetInstance { ScheduleId = scheduleId, Point = origin, OwnerViewId = viewSheetId });
        }

        /// <summary>The table hangs right and down from its point (its top left corner): a heading row and one row
        /// per body row, 5 mm high, and 25 mm per column.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var schedule = Document?.GetElement(ScheduleId) as ViewSchedule;
            var rows = 1 + (schedule?.BodyRows(SectionType.Body).Count ?? 0);
            var columns = Math.Max(1, schedule?.VisibleFields().Count ?? 0);
            return new BoundingBoxXYZ { Min = Point - new XYZ(0, rows * 5 / 304.8, 0), Max = Point + new XYZ(columns * 25 / 304.8, 0, 0) };
        }
    }

    public partial class ViewSchedule
    {
        public ViewSchedule() { ViewType = ViewType.Schedule; }
        public ScheduleDefinition Definition { get; set; } = new ScheduleDefinition();
        /// <summary>
        /// This does nothing in this stub, because the rows and cells are worked out again from the
        /// model on every read.
        /// </summary>
        public void RefreshData() { }
        public TableData GetTableData() => new TableData(this);

        public string GetCellText(SectionType section, int row, int column)
        {
            var rows = SectionRows(section);
            return row >= 0 && row < rows.Count && column >= 0 && column < rows[row].Length ? rows[row][column] : string.Empty;
        }

        /// <summary>The cell texts of a section. A part list has only body rows, one per member of its assembly. Another
        /// schedule's header holds its title, and its body a heading row (each visible field's heading) before one row
        /// per element it shows. A cell is the element's value of the column's visible field.</summary>
        internal List<string[]> SectionRows(SectionType section)
        {
            var fields = VisibleFields();
            var rows = new List<string[]>();
            if (PartListAssembly == null)
            {
                if (section == SectionType.Header) rows.Add(new[] { Name });
                if (section == SectionType.Body) rows.Add(fields.Select(f => string.IsNullOrEmpty(f.ColumnHeading) ? f.GetName() : f.ColumnHeading).ToArray());
            }
            rows.AddRange(BodyRows(section).Select(element => fields.Select(field => CellText(element, field)).ToArray()));
            return rows;
        }

        /// <summary>The element's value of the field (its own parameter, else its type's); a number of a field with a
        /// spec is formatted with the field's format options.</summary>
        private string CellText(Element element, ScheduleField field)
        {
            var definition = (Document.GetElement(field.ParameterId) as ParameterElement)?.GetDefinition();
            Parameter Find(Element source) => source == null ? null : definition != null ? source.get_Parameter(definition)
                : source.Parameters.Cast<Parameter>().FirstOrDefault(p => p.Id == field.ParameterId);
            var parameter = Find(element) ?? Find(Document.GetElement(element.GetTypeId()));
            if (parameter?.StorageType == StorageType.Double && parameter.HasValue && SpecUtils.IsSpec(field.GetSpecTypeId()))
            {
                var options = new FormatValueOptions();
                options.SetFormatOptions(field.GetFormatOptions());
                return UnitFormatUtils.Format(Document.GetUnits(), field.GetSpecTypeId(), parameter.AsDouble(), false, options);
            }
            return parameter?.AsString() ?? parameter?.AsValueString() ?? string.Empty;
        }

        /// <summary>The elements of the body's rows: a part list's assembly members in member order, else the elements
        /// the schedule shows.</summary>
        internal List<Element> BodyRows(SectionType section) =>
            section != SectionType.Body || Document == null ? new List<Element>()
            : PartListAssembly is AssemblyInstance assembly
                ? assembly.GetMemberIds().Select(Document.GetElement).Where(e => e != null).ToList()
                : new FilteredElementCollector(Document, Id).WhereElementIsNotElementType().ToList();

        private AssemblyInstance PartListAssembly => Document?.GetElement(AssociatedAssemblyInstanceId) as AssemblyInstance;

        internal List<ScheduleField> VisibleFields() => Definition.GetFieldOrder().Select(Definition.GetField).Where(f => !f.IsHidden).ToList();
    }

    public partial class TableData : IDisposable
    {
        private readonly ViewSchedule _schedule;
        internal TableData(ViewSchedule schedule) { _schedule = schedule; }
        public TableSectionData GetSectionData(SectionType section)
        {
            var rows = _schedule.SectionRows(section);
            return new TableSectionData { NumberOfRows = rows.Count, NumberOfColumns = section == SectionType.Body ? _schedule.VisibleFields().Count : rows.Count > 0 ? 1 : 0 };
        }
        public void Dispose() { }
    }

    public partial class TableSectionData : IDisposable
    {
        public int FirstRowNumber { get; set; }
        public int FirstColumnNumber { get; set; }
        public int NumberOfRows { get; set; }
        public void Dispose() { }
    }

    public partial class ScheduleFieldId
    {
        public ScheduleFieldId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public override bool Equals(object obj) => obj is ScheduleFieldId o && o.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
    }

    public partial class ScheduleField
    {
        public ScheduleFieldId FieldId { get; internal set; }
        public ElementId ParameterId { get; set; } = ElementId.InvalidElementId;
        public ScheduleFieldType FieldType { get; set; }
        public bool IsHidden { get; set; }
        public string ColumnHeading { get; set; } = string.Empty;
        public bool IsCombinedParameterField => _combined.Count > 0;
        private readonly List<TableCellCombinedParameterData> _combined = new List<TableCellCombinedParameterData>();
        public IList<TableCellCombinedParameterData> GetCombinedParameters() => _combined.ToList();
        internal ScheduleField Copy() => (ScheduleField)MemberwiseClone();
    }

    public partial class TableCellCombinedParameterData
    {
        public ElementId ParamId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId) { FieldId = fieldId; }
        public ScheduleFieldId FieldId { get; }
    }

    public partial class ScheduleDefinition
    {
        private List<ScheduleField> _fields = new List<ScheduleField>();
        private List<ScheduleSortGroupField> _sortGroup = new List<ScheduleSortGroupField>();
        private int _nextFieldId;
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        public bool IsItemized { get; set; } = true;
        /// <summary>Stand-in only: the fields the schedule could show, as a caller or the part list's creation listed them.</summary>
        public List<SchedulableField> SchedulableFields { get; } = new List<SchedulableField>();
        public IList<SchedulableField> GetSchedulableFields() => SchedulableFields.ToList();
        public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select(f => f.FieldId).ToList();
        public ScheduleField GetField(ScheduleFieldId id) => _fields.First(f => f.FieldId.Equals(id));
        public ScheduleField AddField(SchedulableField field)
        {
            var added = new ScheduleField { FieldId = new ScheduleFieldId(_nextFieldId++), ParameterId = field.ParameterId, FieldType = field.FieldType };
            _fields.Add(added);
            return added;
        }
        public IList<ScheduleSortGroupField> GetSortGroupFields() => _sortGroup.ToList();
        public void AddSortGroupField(ScheduleSortGroupField field) { _sortGroup.Add(field); }

        /// <summary>A definition of its own with the same fields, sorting and schedulable fields (a duplicated schedule's).</summary>
        internal ScheduleDefinition Copy()
        {
            var copy = (ScheduleDefinition)MemberwiseClone();
            copy._fields = _fields.Select(f => f.Copy()).ToList();
            copy._sortGroup = _sortGroup.ToList();
            return copy;
        }
    }

    public partial class SchedulableField
    {
        public SchedulableField() { }
        public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId) { FieldType = fieldType; ParameterId = parameterId; }
        public ScheduleFieldType FieldType { get; set; }
        public ElementId ParameterId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class IndependentTag
    {
        private readonly Dictionary<Reference, XYZ> _leaderEnds = new Dictionary<Reference, XYZ>();
        public XYZ TagHeadPosition { get; set; } = XYZ.Zero;
        public bool HasLeader { get; set; }
        public LeaderEndCondition LeaderEndCondition { get; set; }
        public TagOrientation TagOrientation { get; set; }
        public Reference TaggedReference { get; private set; }
        public void SetLeaderEnd(Reference reference, XYZ point) { _leaderEnds[reference] = point; }

        /// <summary>The box a caller stored, else the head's box around its position in the view's plane, 10 mm by 5 mm
        /// on paper, so it grows with the view's scale.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (StoredBoundingBox != null) return StoredBoundingBox;
            view = view ?? Document?.GetElement(OwnerViewId) as View;
            var right = view.RightDirection * (5 / 304.8 * view.Scale);
            var up = view.UpDirection * (2.5 / 304.8 * view.Scale);
            var half = new XYZ(Math.Abs(right.X) + Math.Abs(up.X), Math.Abs(right.Y) + Math.Abs(up.Y), Math.Abs(right.Z) + Math.Abs(up.Z));
            return new BoundingBoxXYZ { Min = TagHeadPosition - half, Max = TagHeadPosition + half };
        }

        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerViewId, Reference referenceToTag, bool addLeader, TagOrientation tagOrientation, XYZ point)
        {
            document.RequireTransaction();
            return document.AddElement(new IndependentTag { TypeId = symbolId, OwnerViewId = ownerViewId, TaggedReference = referenceToTag, HasLeader = addLeader, TagOrientation = tagOrientation, TagHeadPosition = point, Category = new Category("Tags", BuiltInCategory.OST_Tags) });
        }
    }

    public partial class DimensionType
    {
        public DimensionStyleType StyleType { get; set; } = DimensionStyleType.Linear;
    }

    public partial class Dimension
    {
        public DimensionType DimensionType => Document?.GetElement(TypeId) as DimensionType;
        public ReferenceArray References { get; internal set; } = new ReferenceArray();
        public Curve Curve { get; set; }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public double? Value { get; set; }
        public DimensionSegmentArray Segments { get; } = new DimensionSegmentArray();
        public View View => Document?.GetElement(OwnerViewId) as View;
    }

    public partial class DimensionSegment
    {
        public double? Value { get; set; }
        public XYZ Origin { get; set; } = XYZ.Zero;
    }

    public partial class DimensionSegmentArray : System.Collections.IEnumerable
    {
        private readonly List<DimensionSegment> _items = new List<DimensionSegment>();
        public int Size => _items.Count;
        public void Append(DimensionSegment segment) => _items.Add(segment);
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class ReferenceArray : System.Collections.IEnumerable, IDisposable
    {
        private readonly List<Reference> _items = new List<Reference>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(Reference reference) => _items.Add(reference);
        public Reference get_Item(int index) => _items[index];
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
        public void Dispose() { }
    }

    public partial class Revision
    {
        public string Description { get; set; } = string.Empty;
        public int SequenceNumber { get; set; }
        public static IList<ElementId> GetAllRevisionIds(Document document) =>
            document.AllElements.OfType<Revision>().OrderBy(r => r.SequenceNumber).Select(r => r.Id).ToList();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>Stand-in: NewDimension measures between its references' points (their GlobalPoint) along the line:
    /// one value for two references, one segment per neighbouring pair for more.</summary>
    public partial class Document
    {
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            _document.RequireTransaction();
            var dimension = new Dimension { OwnerViewId = view.Id, Curve = line, References = references, Origin = line.Evaluate(0.5, true), TypeId = dimensionType?.Id ?? ElementId.InvalidElementId, Category = new Category("Dimensions", BuiltInCategory.OST_Dimensions) };
            var points = references.Cast<Reference>().Select(r => r.GlobalPoint).ToList();
            if (points.Count < 2 || points.Contains(null)) return _document.AddElement(dimension);
            var stations = points.Select(p => (p - line.Origin).DotProduct(line.Direction)).ToList();
            XYZ At(double station) => line.Origin + line.Direction * station;
            dimension.Origin = At((stations[0] + stations[stations.Count - 1]) / 2);
            if (stations.Count == 2) dimension.Value = Math.Abs(stations[1] - stations[0]);
            else
                for (var i = 1; i < stations.Count; i++)
                    dimension.Segments.Append(new DimensionSegment { Value = Math.Abs(stations[i] - stations[i - 1]), Origin = At((stations[i] + stations[i - 1]) / 2) });
            return _document.AddElement(dimension);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public static partial class AssemblyViewUtils
    {
        private static T Add<T>(Document document, ElementId assemblyInstanceId, T view, ElementId viewTemplateId, bool isAssigned) where T : View
        {
            document.RequireTransaction();
            if (!(document.GetElement(assemblyInstanceId) is AssemblyInstance assembly) || !assembly.AllowsAssemblyViewCreation())
                throw new Exceptions.ArgumentException("The assembly does not allow view creation.");
            view.AssociatedAssemblyInstanceId = assemblyInstanceId;
            view.Name = assembly.AssemblyTypeName + " - " + view.ViewType;
            // With isAssigned false the template is dropped altogether in this stub, unlike Revit,
            // which then applies the template's properties once without assigning it.
            if (isAssigned && viewTemplateId != null && viewTemplateId != ElementId.InvalidElementId) view.ViewTemplateId = viewTemplateId;
            return document.AddElement(view);
        }

        public static View3D Create3DOrthographic(Document document, ElementId assemblyInstanceId) => Create3DOrthographic(document, assemblyInstanceId, ElementId.InvalidElementId, false);
        public static View3D Create3DOrthographic(Document document, ElementId assemblyInstanceId, ElementId viewTemplateId, bool isAssigned) =>
            Add(document, assemblyInstanceId, new View3D(), viewTemplateId, isAssigned);

        public static ViewSection CreateDetailSection(Document document, ElementId assemblyInstanceId, AssemblyDetailViewOrientation direction) =>
            CreateDetailSection(document, assemblyInstanceId, direction, ElementId.InvalidElementId, false);

        /// <summary>The section looks at the assembly from the given side of its own axes.</summary>
        public static ViewSection CreateDetailSection(Document document, ElementId assemblyInstanceId, AssemblyDetailViewOrientation direction, ElementId viewTemplateId, bool isAssigned)
        {
            var assembly = document.GetElement(assemblyInstanceId) as AssemblyInstance;
            var t = assembly?.GetTransform() ?? Transform.Identity;
            XYZ viewDirection, up;
            switch (direction)
            {
                case AssemblyDetailViewOrientation.ElevationTop: case AssemblyDetailViewOrientation.HorizontalDetail: viewDirection = t.BasisZ; up = t.BasisY; break;
                case AssemblyDetailViewOrientation.ElevationBottom: viewDirection = -t.BasisZ; up = t.BasisY; break;
                case AssemblyDetailViewOrientation.ElevationLeft: case AssemblyDetailViewOrientation.DetailSectionB: viewDirection = -t.BasisX; up = t.BasisZ; break;
                case AssemblyDetailViewOrientation.ElevationRight: viewDirection = t.BasisX; up = t.BasisZ; break;
                case AssemblyDetailViewOrientation.ElevationBack: viewDirection = t.BasisY; up = t.BasisZ; break;
                default: viewDirection = -t.BasisY; up = t.BasisZ; break;
            }
            var section = new ViewSection { ViewDirection = viewDirection, UpDirection = up, RightDirection = up.CrossProduct(viewDirection), Origin = t.Origin };
            // Only the crop box's transform is set here, unlike Revit, which sizes the crop box to
            // fit the assembly.
            section.CropBox = new BoundingBoxXYZ { Transform = new Transform { Origin = t.Origin, BasisX = section.RightDirection, BasisY = up, BasisZ = viewDirection } };
            return Add(document, assemblyInstanceId, section, viewTemplateId, isAssigned);
        }

        public static ViewSchedule CreatePartList(Document document, ElementId assemblyInstanceId) => CreatePartList(document, assemblyInstanceId, ElementId.InvalidElementId, false);
        /// <summary>The part list can show the members' built-in instance parameters.</summary>
        public static ViewSchedule CreatePartList(Document document, ElementId assemblyInstanceId, ElementId viewTemplateId, bool isAssigned)
        {
            var schedule = Add(document, assemblyInstanceId, new ViewSchedule(), viewTemplateId, isAssigned);
            schedule.Definition.SchedulableFields.AddRange(((AssemblyInstance)document.GetElement(assemblyInstanceId)).GetMemberIds()
                .SelectMany(id => document.GetElement(id)?.Parameters.Cast<Parameter>() ?? Enumerable.Empty<Parameter>()).Select(p => p.Id)
                .Where(id => id != ElementId.InvalidElementId).Distinct().Select(id => new SchedulableField(ScheduleFieldType.Instance, id)));
            return schedule;
        }

    }
}
