// Stand-in for Autodesk RevitAPI (host program, not served by any registry): section views and
// their viewer markers, crop boxes, 3D section boxes, element moves and turns, outlines,
// assemblies and the length spec the work views use. A section is a frame (Origin,
// Right/Up/ViewDirection) with a crop rectangle in that frame; moving or turning its marker moves
// or turns the frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>Applies a move or turn made through ElementTransformUtils.</summary>
        internal virtual void ApplyTransform(Transform transform) { }
    }

    public partial class View
    {
        internal XYZ _cropMin = new XYZ(-5, -5, -10);
        internal XYZ _cropMax = new XYZ(5, 5, 0);

        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; } = true;

        /// <summary>The crop box in the view's frame: origin at Origin, axes Right, Up and ViewDirection.</summary>
        public BoundingBoxXYZ CropBox
        {
            get => new BoundingBoxXYZ
            {
                Min = _cropMin,
                Max = _cropMax,
                Transform = new Transform { Origin = Origin, BasisX = RightDirection, BasisY = UpDirection, BasisZ = ViewDirection }
            };
            set
            {
                Document?.RequireTransaction();
                _cropMin = value.Min;
                _cropMax = value.Max;
                Document?.NoteModified(Id);
            }
        }

        private ViewCropRegionShapeManager _cropRegion;
        public ViewCropRegionShapeManager GetCropRegionShapeManager() => _cropRegion ?? (_cropRegion = new ViewCropRegionShapeManager(this));
    }

    public partial class ViewCropRegionShapeManager : IDisposable
    {
        private readonly View _view;
        internal ViewCropRegionShapeManager(View view) { _view = view; }
        public bool ShapeSet { get; set; }
        public void RemoveCropRegionShape() { _view.Document?.RequireTransaction(); ShapeSet = false; }
        public void Dispose() { }
    }

    public partial class ViewSection
    {
        /// <summary>
        /// The box transform gives the section's frame (BasisX right, BasisY up, BasisZ the view
        /// direction); the cut plane lies at the box's Max.Z and the far clip offset spans to Min.Z.
        /// A viewer marker of the same name and type is added beside the view.
        /// </summary>
        public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        {
            document.RequireTransaction();
            Transform frame = sectionBox.Transform;
            var section = new ViewSection
            {
                TypeId = viewFamilyTypeId,
                RightDirection = frame.BasisX.Normalize(),
                UpDirection = frame.BasisY.Normalize(),
                ViewDirection = frame.BasisZ.Normalize(),
                Origin = frame.OfPoint(new XYZ(0, 0, sectionBox.Max.Z)),
                CropBoxActive = true
            };
            document.AddElement(section);
            section._cropMin = new XYZ(sectionBox.Min.X, sectionBox.Min.Y, sectionBox.Min.Z - sectionBox.Max.Z);
            section._cropMax = new XYZ(sectionBox.Max.X, sectionBox.Max.Y, 0);
            section.AddParameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING, StorageType.Integer).Store(1);
            section.AddParameter(BuiltInParameter.VIEWER_BOUND_OFFSET_FAR, StorageType.Double).Store(sectionBox.Max.Z - sectionBox.Min.Z);
            document.AddElement(new SectionViewer(section));
            return section;
        }
    }

    /// <summary>The viewer element of a section: carries its name and type, moving it moves the view.</summary>
    internal sealed class SectionViewer : Element
    {
        private readonly ViewSection _section;
        internal SectionViewer(ViewSection section)
        {
            _section = section;
            Category = new Category("Views", BuiltInCategory.OST_Viewers);
            TypeId = section.TypeId;
        }
        public override string Name { get => _section.Name; set => _section.Name = value; }
        internal override void ApplyTransform(Transform transform)
        {
            _section.Origin = transform.OfPoint(_section.Origin);
            _section.RightDirection = transform.OfVector(_section.RightDirection).Normalize();
            _section.UpDirection = transform.OfVector(_section.UpDirection).Normalize();
            _section.ViewDirection = transform.OfVector(_section.ViewDirection).Normalize();
            Document?.NoteModified(_section.Id);
        }
    }

    public partial class View3D
    {
        private BoundingBoxXYZ _sectionBox = new BoundingBoxXYZ();
        public BoundingBoxXYZ GetSectionBox() => new BoundingBoxXYZ { Min = _sectionBox.Min, Max = _sectionBox.Max, Transform = new Transform(_sectionBox.Transform) };
        public void SetSectionBox(BoundingBoxXYZ boundingBox)
        {
            Document?.RequireTransaction();
            _sectionBox = new BoundingBoxXYZ { Min = boundingBox.Min, Max = boundingBox.Max, Transform = new Transform(boundingBox.Transform) };
            Document?.NoteModified(Id);
        }
    }

    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            Transformed(document, elementId, Transform.CreateTranslation(translation));
        }

        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            Transformed(document, elementId, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
        }

        private static void Transformed(Document document, ElementId elementId, Transform transform)
        {
            document.RequireTransaction();
            Element element = document.GetElement(elementId) ?? throw new Exceptions.ArgumentException("The element does not exist in the document.");
            element.ApplyTransform(transform);
            document.NoteModified(elementId);
        }
    }

    public partial class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
    }

    public partial class AssemblyInstance : Element
    {
        public List<ElementId> MemberIds { get; } = new List<ElementId>();
        public ICollection<ElementId> GetMemberIds() => MemberIds.ToList();
    }

    public partial class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
    }

}

namespace Autodesk.Revit.DB
{
    public partial class ViewSheet : View
    {
        public ViewSheet() { ViewType = ViewType.DrawingSheet; }
        public string SheetNumber { get; set; } = string.Empty;
        public ICollection<ElementId> GetAllViewports() =>
            Document == null ? new List<ElementId>() : new FilteredElementCollector(Document).OfClass(typeof(Viewport)).Cast<Viewport>().Where(viewport => viewport.SheetId == Id).Select(viewport => viewport.Id).ToList();
    }

    public partial class Viewport : Element
    {
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            document.RequireTransaction();
            return document.AddElement(new Viewport { SheetId = viewSheetId, ViewId = viewId });
        }
    }
}
